/*
 * Bindable friend-request row. Avatar holds a file name, while AvatarSource holds the loaded
 * image. The state fields IsReceived, Deal, UnDeal, FontStyle and IsReadOnly notify through
 * SetField, whereas Id, UserUid, Name, Msg and CreateTime are plain.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;

namespace PigeonChat.Models;

public class FriendAdd : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    public int Id { get; set; }
    /// <summary>申请人 username（对方账号）。</summary>
    public string UserUid { get; set; } = string.Empty;
    public string Name { get; set; }
    public string? Avatar { get; set; }

    private ImageSource? _avatarSource;
    public ImageSource? AvatarSource
    {
        get => _avatarSource; set => SetField(ref _avatarSource, value);
    }

    public string? Msg { get; set; }
    public string? CreateTime { get; set; }

    private string? _isReceived;
    public string? IsReceived
    {
        get => _isReceived; set => SetField(ref _isReceived, value);
    }

    private Visibility _deal;
    public Visibility Deal
    {
        get => _deal; set => SetField(ref _deal, value);
    }

    private FontStyle _fontStyle;
    public FontStyle FontStyle
    {
        get => _fontStyle; set => SetField(ref _fontStyle, value);
    }

    private Visibility _unDeal;
    public Visibility UnDeal
    {
        get => _unDeal; set => SetField(ref _unDeal, value);
    }

    private bool _isReadOnly;
    public bool IsReadOnly
    {
        get => _isReadOnly; set => SetField(ref _isReadOnly, value);
    }

    /// <summary>
    /// Uses EqualityComparer&lt;T&gt;.Default, so enums and strings compare by value and an
    /// unchanged assignment raises nothing. The property name comes from CallerMemberName, so this
    /// must be called from inside the property's own setter.
    /// </summary>
    private void SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
