/*
 * Bindable group-list row in which only Avatar raises PropertyChanged, compared by reference.
 * ShowCategory and CategoryLetter are plain values used for category headers.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace PigeonChat.Models;

public class Group : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    public int Id { get; set; }
    public string GroupUid { get; set; } = string.Empty;
    public string Name { get; set; }
    public string Describe { get; set; }
    private ImageSource? _avatar;
    public ImageSource? Avatar
    {
        get => _avatar;
        set
        {
            if (ReferenceEquals(_avatar, value))
                return;

            _avatar = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// 该群是否为所属分类的第一个群。
    /// 用于在 ListView 中分类首项上方插入分类标题栏。
    /// </summary>
    public bool ShowCategory { get; set; }

    /// <summary>
    /// Plain text for the header above a category's first group; it raises no change notification.
    /// </summary>
    public string CategoryLetter { get; set; } = string.Empty;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
