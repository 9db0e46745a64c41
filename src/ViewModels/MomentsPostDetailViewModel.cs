/*
 * Backs the detail window for one moments post: it wraps the post in a MomentFeedItemViewModel,
 * reloads it from the server, and runs like, comment, delete and reply commands through
 * ImMomentsService. Each successful change edits Item.Source in place, refreshes the interaction
 * text and pushes the post to MomentsTimelineSyncBridge so the main feed matches. The window
 * should call AttachOwner before commands run. Without an owner, delete confirmations are skipped,
 * widths are not updated on reload and the author profile cannot open. A successful delete sets
 * _deleted, which stops FlushSyncOnClose from pushing the removed post back.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PigeonChat.Localization;
using PigeonChat.MobileTcp;
using PigeonChat.MobileTcp.Models;

namespace PigeonChat.ViewModels;

public sealed partial class MomentsPostDetailViewModel : ObservableObject
{
    /// <summary>
    /// Window that hosts this view model; it is the dialog owner, supplies the width on reload and
    /// is closed after the post is deleted.
    /// </summary>
    private System.Windows.Window? _owner;

    /// <summary>帖子已删除等不应写回列表。</summary>
    private bool _deleted;

    [ObservableProperty]
    private MomentFeedItemViewModel item;

    [ObservableProperty]
    private string statusText = string.Empty;

    [ObservableProperty]
    private string commentDraft = string.Empty;

    [ObservableProperty]
    private bool isCommentBarVisible;

    [ObservableProperty]
    private bool isLoading;

    public MomentsPostDetailViewModel(MomentItem source, string? myNickname = null)
    {
        // Identity and token are read once from the login settings and reused for every service
        // call this instance makes.
        AccountUid = MobileTcpDebugLoginSettings.LoginUserId;
        Token = MobileTcpDebugLoginSettings.LoginToken;
        // Falls back to the user id when no nickname is given, so optimistic likes and locally
        // built comments still carry a name.
        MyNickname = string.IsNullOrWhiteSpace(myNickname) ? AccountUid : myNickname;
        Item = new MomentFeedItemViewModel(source, AccountUid);
        Item.LoadAvatar();
        // A fixed width lets the item lay out before the window reports its real size;
        // UpdateContentWidth replaces it later.
        const double provisionalWordWidth = 360;
        Item.ApplyContentWidth(provisionalWordWidth);
    }

    public string AccountUid { get; }
    public string Token { get; }
    public string MyNickname { get; }

    public void AttachOwner(System.Windows.Window owner)
    {
        _owner = owner;
    }

    public void UpdateContentWidth(double windowContentWidth)
    {
        // Subtracts two 16px margins, the 44px avatar column and a 10px gap, with 120 as a floor;
        // e.g. a 500 wide window gives 500-86=414, while 150 gives 120.
        var contentWidth = Math.Max(120, windowContentWidth - 16 - 16 - 44 - 10);
        Item.ApplyContentWidth(contentWidth);
    }

    public async Task ReloadFromServerAsync()
    {
        // Posts without a positive numeric id have no server copy, so there is nothing to reload.
        if (!long.TryParse(Item.Id, out var idNum) || idNum <= 0) return;
        IsLoading = true;
        StatusText = L10n.S("Common_Loading");
        try
        {
            var post = await ImMomentsService.LoadPostDetailAsync(AccountUid, idNum, Token);
            if (post == null)
                StatusText = L10n.S("Moments_PostGone");
            else
            {
                // The item is replaced rather than updated, so its avatar and width must be
                // applied again; the owner width minus 24, at least 200, is passed in as the
                // window width.
                Item = new MomentFeedItemViewModel(post, AccountUid);
                Item.LoadAvatar();
                if (_owner is not null)
                    UpdateContentWidth(Math.Max(200, _owner.ActualWidth - 24));
                StatusText = string.Empty;
            }
        }
        finally
        {
            IsLoading = false;
        }
    }

    public void ShowCommentBar(MomentComment? replyTo = null)
    {
        // A null replyTo means a comment on the post itself, so any earlier reply target is
        // cleared.
        if (replyTo is not null)
            Item.SetReplyTarget(replyTo);
        else
            Item.ClearReplyTarget();
        IsCommentBarVisible = true;
    }

    /// <summary>关闭/关掉窗口时把当前 likes/comments 推给主动态页，避免返回列表丢更新。</summary>
    public void FlushSyncOnClose()
    {
        if (_deleted) return;
        MomentsTimelineSyncBridge.PushUpdated(Item.Source);
    }

    public void HideCommentBar()
    {
        IsCommentBarVisible = false;
        Item.ClearReplyTarget();
    }

    [RelayCommand]
    private async Task ToggleLikeAsync()
    {
        if (!long.TryParse(Item.Id, out var idNum) || idNum <= 0) return;

        // The UI flips before the request so the tap feels instant, and wasLiked is kept to roll
        // back on failure.
        var wasLiked = Item.Liked;
        var optimistic = !wasLiked;
        ApplyLikeUi(optimistic);

        var result = optimistic
            ? await ImMomentsService.LikeAsync(AccountUid, idNum, Token)
            : await ImMomentsService.UnlikeAsync(AccountUid, idNum, Token);

        if (!result.Success)
        {
            ApplyLikeUi(wasLiked);
            StatusText = result.Message ?? L10n.S("Common_OperationFailed");
            return;
        }

        // When the server reports a definite state that differs from the guess, the server's value
        // wins; a missing Liked keeps the optimistic state.
        if (result.Liked.HasValue && result.Liked.Value != optimistic)
            ApplyLikeUi(result.Liked.Value);

        MomentsTimelineSyncBridge.PushUpdated(Item.Source);
    }

    [RelayCommand]
    private async Task SubmitCommentAsync()
    {
        if (!long.TryParse(Item.Id, out var idNum) || idNum <= 0)
        {
            StatusText = L10n.S("Moments_InvalidPost");
            return;
        }

        // Whitespace-only drafts count as empty and are rejected before any request.
        var text = CommentDraft?.Trim() ?? string.Empty;
        if (string.IsNullOrEmpty(text))
        {
            StatusText = L10n.S("Moments_CommentEmpty");
            return;
        }

        // The reply target's comment id and author uid go to the server as parent and recipient;
        // both are null for a top-level comment.
        var reply = Item.ReplyTarget;
        var result = await ImMomentsService.CommentAsync(
            AccountUid, idNum, text,
            reply?.CommentId, reply?.FromUid,
            Token);

        if (!result.Success)
        {
            StatusText = result.Message ?? L10n.S("Moments_CommentFailed");
            return;
        }

        // If the server returns no comment object, a local one is built from the draft and reply
        // target with the current UTC time in milliseconds, so the list still shows the new
        // comment.
        var opt = result.Comment ?? new MomentComment
        {
            Nickname = MyNickname,
            Text = text,
            FromUid = AccountUid,
            ReplyTo = reply?.Nickname,
            ParentCommentId = reply?.CommentId,
            ToUid = reply?.FromUid,
            CreatedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
        Item.Source.Comments.Add(opt);
        Item.ClearReplyTarget();
        Item.RefreshInteractionText();
        MomentsTimelineSyncBridge.PushUpdated(Item.Source);
        CommentDraft = string.Empty;
        // HideCommentBar also clears the reply target, so the next comment starts as top-level.
        HideCommentBar();
        StatusText = L10n.S("Moments_CommentSuccess");
    }

    [RelayCommand]
    private async Task DeletePostAsync()
    {
        if (!Item.IsMine)
            return;

        // Confirmation is asked only when an owner exists; with no owner the delete goes ahead
        // without a prompt.
        if (_owner is not null &&
            System.Windows.MessageBox.Show(_owner,
                L10n.S("Moments_DeletePostConfirm"),
                L10n.S("Moments_Title"),
                System.Windows.MessageBoxButton.OKCancel,
                System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.OK)
            return;

        // A post without a positive numeric id is removed from the feed and the window closed
        // without calling the server.
        if (!long.TryParse(Item.Id, out var idNum) || idNum <= 0)
        {
            MomentsTimelineSyncBridge.PushDeleted(Item.Id);
            // Set before closing so FlushSyncOnClose, run when the window closes, does not push
            // the deleted post back into the feed.
            _deleted = true;
            _owner?.Close();
            return;
        }

        var result = await ImMomentsService.DeletePostAsync(AccountUid, idNum, Token);
        if (!result.Success)
        {
            StatusText = result.Message ?? L10n.S("Moments_DeleteFailed");
            return;
        }

        MomentsTimelineSyncBridge.PushDeleted(Item.Id);
        _deleted = true;
        _owner?.Close();
    }

    [RelayCommand]
    private void BeginReply(MomentCommentRowViewModel? row)
    {
        if (row is null) return;
        // Tapping one's own comment offers deletion instead of a reply; the task is not awaited
        // because this command is synchronous.
        if (row.IsMine)
        {
            _ = DeleteCommentAsync(row);
            return;
        }

        ShowCommentBar(row.Comment);
    }

    [RelayCommand]
    private async Task DeleteCommentAsync(MomentCommentRowViewModel? row)
    {
        if (row is null || !row.IsMine) return;
        // Comments without a positive numeric id are left alone, since the server call needs that
        // number.
        if (!long.TryParse(row.Comment.CommentId, out var commentIdNum) || commentIdNum <= 0)
            return;

        if (_owner is not null &&
            System.Windows.MessageBox.Show(_owner,
                L10n.S("Moments_DeleteCommentConfirm"),
                L10n.S("Moments_Title"),
                System.Windows.MessageBoxButton.OKCancel,
                System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.OK)
            return;

        var result = await ImMomentsService.DeleteCommentAsync(AccountUid, commentIdNum, Token);
        if (!result.Success)
        {
            StatusText = result.Message ?? L10n.S("Moments_DeleteFailed");
            return;
        }

        // Every local comment with the same id, compared ordinally, is removed from the source.
        Item.Source.Comments.RemoveAll(c =>
            string.Equals(c.CommentId, row.Comment.CommentId, StringComparison.Ordinal));
        Item.RefreshInteractionText();
        MomentsTimelineSyncBridge.PushUpdated(Item.Source);
        StatusText = L10n.S("Moments_CommentDeleted");
    }

    [RelayCommand]
    private void OpenAuthorProfile()
    {
        // Needs an owner to parent the profile window and a user id to show.
        if (_owner is null || string.IsNullOrWhiteSpace(Item.UserId)) return;
        new Views.MomentsUserProfileWindow(
            Item.UserId,
            Item.Nickname,
            Item.Source.AvatarFileName)
        { Owner = _owner }.Show();
    }

    private void ApplyLikeUi(bool liked)
    {
        // ApplyLikedState updates the source's like state under this user's nickname and uid; the
        // text refresh makes the change visible.
        ImMomentsService.ApplyLikedState(Item.Source, liked, MyNickname, AccountUid);
        Item.RefreshInteractionText();
    }

    /// <summary>
    /// Loads the post first and returns null when the server gives none, so callers can skip
    /// opening the window.
    /// </summary>
    public static async Task<MomentsPostDetailViewModel?> CreateFromPostIdAsync(long postId, string? myNickname = null)
    {
        var token = MobileTcpDebugLoginSettings.LoginToken;
        var user = MobileTcpDebugLoginSettings.LoginUserId;
        var post = await ImMomentsService.LoadPostDetailAsync(user, postId, token);
        return post is null ? null : new MomentsPostDetailViewModel(post, myNickname);
    }
}
