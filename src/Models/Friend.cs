/*
 * Bindable friend-list row. Only StatusColor, Avatar and MsgNum raise PropertyChanged, each
 * skipping unchanged values. Name, Sign, UserUid, ShowCategory and CategoryLetter are plain
 * properties, so a bound view reads them when binding happens and does not see later edits.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace PigeonChat.Models;

public class Friend : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    public int Id { get; set; }
    /// <summary>好友 username（对方账号），用于私信落库主键。</summary>
    public string UserUid { get; set; } = string.Empty;
    public string Name { get; set; }
    public string Sign { get; set; }
    /// <summary>
    /// Starts as gray. The comparison is by reference, so any new brush instance notifies even if
    /// it has the same color.
    /// </summary>
    private Brush? _statusColor = Brushes.Gray;
    public Brush? StatusColor
    {
        get => _statusColor;
        set
        {
            if (ReferenceEquals(_statusColor, value))
                return;

            _statusColor = value;
            OnPropertyChanged();
        }
    }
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
    /// <summary>本地会话缓存中的消息数量，用于加权排序。</summary>
    private int _msgNum;
    public int MsgNum
    {
        get => _msgNum;
        set
        {
            if (_msgNum == value)
                return;

            // Equal counts return early, so repeated updates with the same number raise nothing.
            _msgNum = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// 该好友是否为所属分类的第一个会话。
    /// 用于在 ListView 中分类首项上方插入分类标题栏。
    /// </summary>
    public bool ShowCategory { get; set; }

    /// <summary>分类字母或分类名，用于渲染分类标题栏。</summary>
    public string CategoryLetter { get; set; } = string.Empty;

    /// <summary>
    /// CallerMemberName supplies the property name for the setters above.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
