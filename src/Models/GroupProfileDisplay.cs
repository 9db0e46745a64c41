/*
 * Plain data holder without change notification, whose text properties are formatted through L10n
 * on each read and replaced by placeholder strings when values are blank.
 */
using System.Windows.Media;
using PigeonChat.Localization;

namespace PigeonChat.Models;

/// <summary>群详情弹窗与群名片的展示字段（服务端缺失时回退公开字段）。</summary>
public sealed class GroupProfileDisplay
{
    public string GroupId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string? Notice { get; set; }
    public string? MemberCount { get; set; }
    public string? AvatarFileName { get; set; }
    public ImageSource? Avatar { get; set; }
    public bool IsOwner { get; set; }

    public string IdLabel => L10n.F("Preview_GroupIdFormat", GroupId);

    /// <summary>
    /// MemberCount is kept as text. Null, empty or whitespace shows the Common_EmDash string
    /// instead of the count format.
    /// </summary>
    public string MemberCountText =>
        !string.IsNullOrWhiteSpace(MemberCount)
            ? L10n.F("ChatInfo_GroupMemberCountFormat", MemberCount)
            : L10n.S("Common_EmDash");

    public string NoticeText =>
        !string.IsNullOrWhiteSpace(Notice)
            ? Notice!
            : L10n.S("ChatInfo_GroupNoticeEmpty");
}
