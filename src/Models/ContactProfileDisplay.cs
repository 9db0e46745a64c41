/*
 * Gathers what the contact profile popup shows and derives its labels and flags, with localized
 * fallbacks for an empty remark or signature.
 */
using System.Windows.Media;
using PigeonChat.Localization;

namespace PigeonChat.Models;

/// <summary>联系人资料弹窗展示数据。</summary>
public sealed class ContactProfileDisplay
{
    public string UserId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string? Nickname { get; set; }
    public string? Remark { get; set; }
    public string? Sign { get; set; }
    public string? AddSource { get; set; }
    public string? AddTime { get; set; }
    public ImageSource? Avatar { get; set; }
    public bool IsSelf { get; set; }
    public bool IsFriend { get; set; } = true;
    public bool IsBlocked { get; set; }
    public bool ShowChatActions { get; set; } = true;
    /// <summary>
    /// A profile that is neither the user's own nor a friend's counts as a guest, and that changes
    /// SectionTitle.
    /// </summary>
    public bool IsGuest => !IsSelf && !IsFriend;

    /// <summary>
    /// Voice and video actions need chat actions enabled, a friend, not self and not blocked. A
    /// blocked friend can still keep the other chat actions.
    /// </summary>
    public bool ShowVoipActions => ShowChatActions && IsFriend && !IsSelf && !IsBlocked;
    /// <summary>
    /// The default text is looked up once, when the object is created, not each time the property
    /// is read.
    /// </summary>
    public string FriendPermission { get; set; } = L10n.S("Profile_PermissionChatOnly");

    /// <summary>
    /// The class raises no change notifications, so derived texts reflect the values as they stand
    /// when they are read.
    /// </summary>
    public string IdLabel => L10n.F("Profile_IdFormat", UserId);
    public string SectionTitle => IsGuest ? L10n.S("Profile_SectionGuest") : L10n.S("Profile_SectionFriend");
    public string RemarkText => !string.IsNullOrWhiteSpace(Remark) ? Remark! : L10n.S("Profile_AddRemark");
    public bool HasRemark => !string.IsNullOrWhiteSpace(Remark);
    public string SignText => !string.IsNullOrWhiteSpace(Sign) ? Sign! : L10n.S("Profile_EmptySign");
}
