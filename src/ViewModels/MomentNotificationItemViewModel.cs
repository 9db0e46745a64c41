/*
 * Turns a moments interaction notification into fixed display strings for one list row, all
 * computed in the constructor.
 */
using System;
using PigeonChat.Localization;
using PigeonChat.MobileTcp;
using PigeonChat.MobileTcp.Models;

namespace PigeonChat.ViewModels;

public sealed class MomentNotificationItemViewModel
{
    public MomentNotificationItemViewModel(MomentInteractionNotification source)
    {
        NotificationId = source.NotificationId;
        PostId = source.PostId;
        SenderName = string.IsNullOrWhiteSpace(source.SenderNickname)
            ? source.SenderUid ?? ""
            : source.SenderNickname;
        // An unknown notification type gets the generic "interacted" text instead of failing.
        ActionText = source.NotificationType switch
        {
            ImMomentsConst.NotificationTypeLike => L10n.S("Moments_ActionLiked"),
            ImMomentsConst.NotificationTypeComment => L10n.S("Moments_ActionCommented"),
            ImMomentsConst.NotificationTypeReply => L10n.S("Moments_ActionReplied"),
            ImMomentsConst.NotificationTypeMention => L10n.S("Moments_ActionMentioned"),
            _ => L10n.S("Moments_ActionInteracted"),
        };
        // Takes the first non-null of payload, preview and full post text. An empty string counts
        // as present and ends the chain.
        BodyText = source.PayloadContent
            ?? source.PostContentPreview
            ?? source.PostContent
            ?? string.Empty;
        PreviewUrl = source.PostThumbUrl;
        TimeText = FormatTime(source.CreatedAtMs);
    }

    public string NotificationId { get; }

    public string PostId { get; }

    public string SenderName { get; }

    public string ActionText { get; }

    public string BodyText { get; }

    public string? PreviewUrl { get; }

    public string TimeText { get; }

    /// <summary>
    /// A non-positive time shows nothing. Other times become local month-day and hour:minute with
    /// no year.
    /// </summary>
    private static string FormatTime(long ms)
    {
        if (ms <= 0)
            return string.Empty;
        var dt = DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime;
        return dt.ToString("MM-dd HH:mm");
    }
}
