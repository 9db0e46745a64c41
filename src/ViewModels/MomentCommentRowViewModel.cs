/*
 * Wraps one moment comment as a display row. Every text field is computed once in the constructor
 * from the comment and the viewer's uid, and only the avatar changes afterwards.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PigeonChat.Localization;
using PigeonChat.MobileTcp;
using PigeonChat.MobileTcp.Models;
using System;
using System.Windows;
using System.Windows.Media;

namespace PigeonChat.ViewModels;

public sealed partial class MomentCommentRowViewModel : ObservableObject
{
    /// <summary>
    /// The toolkit's source generator turns this field into an observable Avatar property, which
    /// LoadAvatar sets when the image arrives.
    /// </summary>
    [ObservableProperty]
    private ImageSource? avatar;

    public MomentCommentRowViewModel(
        MomentFeedItemViewModel owner,
        MomentComment comment,
        string accountUid)
    {
        Owner = owner;
        Comment = comment;
        // Uids compare ignoring case. A blank nickname falls back to the sender uid, or to an
        // empty string when that is null.
        IsMine = string.Equals(comment.FromUid, accountUid, StringComparison.OrdinalIgnoreCase);
        Nickname = string.IsNullOrWhiteSpace(comment.Nickname) ? comment.FromUid ?? "" : comment.Nickname;
        HasReplyTo = !string.IsNullOrWhiteSpace(comment.ReplyTo);
        ReplyToPart = HasReplyTo ? "@" + comment.ReplyTo : string.Empty;
        BodyText = comment.Text ?? string.Empty;
        TimeText = MomentFeedItemViewModel.FormatRelativeTime(comment.CreatedAtMs);
        DisplayBody = HasReplyTo
            ? L10n.F("Moments_ReplyBodyFormat", comment.ReplyTo, BodyText)
            : BodyText;
    }

    public MomentFeedItemViewModel Owner { get; }

    public MomentComment Comment { get; }

    public bool IsMine { get; }

    public string Nickname { get; }

    public bool HasReplyTo { get; }

    public string ReplyToPart { get; }

    public string BodyText { get; }

    public string DisplayBody { get; }

    public string TimeText { get; }

    /// <summary>
    /// A new args object pairing the comment with its feed item is built on every read.
    /// </summary>
    public MomentCommentActionArgs ActionArgs => new()
    {
        Item = Owner,
        Comment = Comment,
    };

    public void LoadAvatar()
    {
        // Without a running Application there is no dispatcher to deliver the image on, so nothing
        // is loaded.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null)
            return;
        ImAvatarUiHelper.StartLoadUserAvatar(
            v => Avatar = v,
            Comment.FromUid,
            Comment.FromAvatarFileName,
            Nickname,
            dispatcher);
    }
}
