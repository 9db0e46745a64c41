/*
 * Backs one tile in the chat info group-member grid, which is either a real member or the add or
 * remove action tile, as set by Kind. Identity fields are fixed at construction. Only Avatar can
 * change later, and it raises PropertyChanged so a bound image refreshes when the avatar arrives
 * after the tile is already shown.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;

namespace PigeonChat.Models;

/// <summary>聊天信息 - 群成员卡片。</summary>
public sealed class ChatInfoGroupMemberItem : INotifyPropertyChanged
{
    private ImageSource? _avatar;

    public ChatInfoGroupMemberItem(string userId, string displayName, string? avatarFileName,
        ChatInfoGroupMemberKind kind = ChatInfoGroupMemberKind.Member)
    {
        UserId = userId;
        DisplayName = displayName;
        AvatarFileName = avatarFileName;
        Kind = kind;
    }

    /// <summary>
    /// Action tiles use a fixed UserId, an empty name and no avatar file, so no avatar has to be
    /// loaded for them.
    /// </summary>
    public static ChatInfoGroupMemberItem CreateAdd() =>
        new("__add__", string.Empty, null, ChatInfoGroupMemberKind.Add);

    public static ChatInfoGroupMemberItem CreateRemove() =>
        new("__remove__", string.Empty, null, ChatInfoGroupMemberKind.Remove);

    public ChatInfoGroupMemberKind Kind { get; }

    public bool IsMember => Kind == ChatInfoGroupMemberKind.Member;
    public bool IsAdd => Kind == ChatInfoGroupMemberKind.Add;
    public bool IsRemove => Kind == ChatInfoGroupMemberKind.Remove;

    /// <summary>
    /// For the three kinds, exactly one of these visibilities is Visible, so the view shows one
    /// layout per tile.
    /// </summary>
    public Visibility MemberVisibility => IsMember ? Visibility.Visible : Visibility.Collapsed;
    public Visibility AddVisibility => IsAdd ? Visibility.Visible : Visibility.Collapsed;
    public Visibility RemoveVisibility => IsRemove ? Visibility.Visible : Visibility.Collapsed;

    public string UserId { get; }
    public string DisplayName { get; }
    public string? AvatarFileName { get; }

    public ImageSource? Avatar
    {
        get => _avatar;
        set
        {
            // Assigning the same instance again does nothing and raises no event.
            if (ReferenceEquals(_avatar, value))
                return;

            _avatar = value;
            OnPropertyChanged(nameof(Avatar));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
