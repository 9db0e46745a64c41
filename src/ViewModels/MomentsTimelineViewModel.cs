/*
 * Drives a social feed ("moments") timeline window: it keeps an observable list of feed items,
 * pages them in from ImMomentsService with a post-id cursor, and seeds the first screen from a
 * per-account local cache. InitializeAsync shows the header avatar, the cached first page and any
 * changes staged in MomentsTimelineSyncBridge, then reloads from the server and fetches the unread
 * count at the same time. Likes apply to the UI first and are rolled back if the server call
 * fails. Publishing inserts a placeholder item at the top, uploads media, and then either rebinds
 * the placeholder to the published post or removes it. Dialogs and confirmations need an owner
 * window set through AttachOwner.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PigeonChat.LocalDb;
using PigeonChat.Localization;
using PigeonChat.MobileTcp;
using PigeonChat.MobileTcp.Models;
using PigeonChat.Services;
using PigeonChat.Utils;
using PigeonChat.Views;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace PigeonChat.ViewModels;

public sealed partial class MomentsTimelineViewModel : ObservableObject
{
    /// <summary>
    /// Feed rows in display order; newest first after a reload, with pages appended at the end and
    /// publishing placeholders inserted at index 0.
    /// </summary>
    public ObservableCollection<MomentFeedItemViewModel> Items { get; } = new();

    [ObservableProperty]
    private bool isLoading;

    /// <summary>
    /// Changing this also raises a change for CanPublish, which is just its negation.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanPublish))]
    private bool isPublishing;

    [ObservableProperty]
    private string statusText = string.Empty;

    [ObservableProperty]
    private bool showEmptyHint;

    [ObservableProperty]
    private string commentDraft = string.Empty;

    /// <summary>
    /// The post that the comment bar and SubmitCommentAsync act on; like and reply actions also set
    /// it.
    /// </summary>
    [ObservableProperty]
    private MomentFeedItemViewModel? selectedItem;

    /// <summary>
    /// Also raises changes for HasUnreadNotifications and UnreadChipText, so the chip updates
    /// together with the count.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUnreadNotifications))]
    [NotifyPropertyChangedFor(nameof(UnreadChipText))]
    private int unreadCount;

    [ObservableProperty]
    private string unreadPreviewName = string.Empty;

    [ObservableProperty]
    private ImageSource? headerAvatar;

    [ObservableProperty]
    private ImageSource? headerCover;

    [ObservableProperty]
    private ImageSource? unreadPreviewAvatar;

    [ObservableProperty]
    private bool isCommentBarVisible;

    public bool CanPublish => !IsPublishing;
    
    /// <summary>
    /// Passing a reply target also clears StatusText; without one, any earlier reply target on the
    /// item is dropped, so the bar comments on the post itself.
    /// </summary>
    public void ShowCommentBar(MomentFeedItemViewModel item, MomentComment? replyTo = null)
    {
        SelectedItem = item;
        if (replyTo != null)
        {
            item.SetReplyTarget(replyTo);
            StatusText = string.Empty;
        }
        else
        {
            item.ClearReplyTarget();
        }

        IsCommentBarVisible = true;
    }

    /// <summary>
    /// Clears the draft and the selected item's reply target, but leaves SelectedItem set.
    /// </summary>
    public void HideCommentBar()
    {
        IsCommentBarVisible = false;
        CommentDraft = string.Empty;
        SelectedItem?.ClearReplyTarget();
    }
    
    public bool HasUnreadNotifications => UnreadCount > 0;

    public string UnreadChipText =>
        UnreadCount > 0 ? L10n.F("Moments_UnreadFormat", UnreadCount) : string.Empty;

    /// <summary>
    /// The account id and token are read from the login settings on each access, so they follow
    /// whichever login is current.
    /// </summary>
    public string AccountUid => MobileTcpDebugLoginSettings.LoginUserId;
    public string Token => MobileTcpDebugLoginSettings.LoginToken;
    public string MyNickname { get; set; } = string.Empty;
    /// <summary>
    /// Width in device-independent units passed to each item's ApplyContentWidth; 360 until
    /// UpdateFeedContentWidth is called.
    /// </summary>
    public double FeedContentWidth { get; set; } = 360;

    /// <summary>已加载的头像，用于朋友圈标题栏优先展示。</summary>
    public ImageSource? HeaderAvatarSeed { get; set; }
    public string? MyAvatarFileName { get; set; }
    public string HeaderTitle =>
        !string.IsNullOrWhiteSpace(MyNickname) ? MyNickname : L10n.S("Moments_Title");

    /// <summary>
    /// Paging state: _hasMore and _nextCursor come from the last loaded page, and _loadCts cancels
    /// a load still running when a new one starts.
    /// </summary>
    private bool _hasMore = true;
    private long? _nextCursor;
    private CancellationTokenSource? _loadCts;
    private System.Windows.Window? _owner;

    public void AttachOwner(System.Windows.Window owner) => _owner = owner;

    public void UpdateFeedContentWidth(double windowContentWidth)
    {
        // The panel is clamped to 280..400, then 70 is subtracted for padding and avatar space.
        // For example, 500 gives a panel of 400 and width 330, and 200 gives a panel of 280 and
        // width 210.
        var panelWidth = Math.Min(400, Math.Max(280, windowContentWidth));
        var width = Math.Max(100, panelWidth - 12 - 12 - 36 - 10);
        // Changes of less than one unit are ignored, so resize events do not re-layout every item.
        if (Math.Abs(FeedContentWidth - width) < 1)
        {
            return;
        }

        FeedContentWidth = width;
        foreach (var item in Items)
        {
            item.ApplyContentWidth(FeedContentWidth);
        }
    }

    /// <summary>
    /// The cache and sync bridge are applied before any network call, so the list shows content at
    /// once; the server reload then replaces it.
    /// </summary>
    public async Task InitializeAsync()
    {
        LoadHeaderAvatar();
        ApplyCachedFirstPage();
        ConsumeSyncBridge();
        await Task.WhenAll(
            ReloadAsync(),
            RefreshUnreadAsync());
    }

    /// <summary>
    /// Used when the window comes back to the foreground: it applies staged changes and refreshes
    /// only the unread chip, not the feed.
    /// </summary>
    public async Task OnActivatedAsync()
    {
        ConsumeSyncBridge();
        await RefreshUnreadAsync();
    }

    /// <summary>
    /// 朋友圈打开时的准备：绑定宿主窗口与当前账号昵称；列表仍为空时先铺上本地缓存的首屏，
    /// 再应用其他页面暂存的增量修改。A blank owner id means no one is logged in, and nothing is
    /// prepared.
    /// </summary>
    public Task PrepareMomentsOnOpenAsync(System.Windows.Window? owner, string ownerId, string? myNickname)
    {
        if (owner != null)
        {
            AttachOwner(owner);
        }

        if (string.IsNullOrWhiteSpace(ownerId))
        {
            return Task.CompletedTask;
        }

        if (string.IsNullOrWhiteSpace(MyNickname) && !string.IsNullOrWhiteSpace(myNickname))
        {
            MyNickname = myNickname;
        }

        // The cache is only laid down on an empty list, so a feed that is already showing is not
        // overwritten by older cached data.
        if (Items.Count == 0)
        {
            ApplyCachedFirstPage();
        }

        ConsumeSyncBridge();
        return Task.CompletedTask;
    }

    /// <summary>
    /// 打开朋友圈时拉取最新一页与未读数；首屏加载仍在进行时不再重复请求。
    /// </summary>
    public async Task FetchLatestOnOpenAsync()
    {
        if (IsLoading)
        {
            return;
        }

        await ReloadAsync();
    }

    public void ConsumeSyncBridge()
    {
        // Consume returns the pending changes; if nothing is staged, the list stays as it is.
        var sync = MomentsTimelineSyncBridge.Consume();
        if (sync.IsEmpty)
        {
            return;
        }

        // Deletions run before updates. Ids are matched by ordinal string compare, and ids that
        // are not in the list are skipped.
        foreach (var deletedId in sync.DeletedPostIds)
        {
            var item = Items.FirstOrDefault(i =>
                string.Equals(i.Id, deletedId, StringComparison.Ordinal));
            if (item != null)
            {
                Items.Remove(item);
            }
        }

        foreach (var updated in sync.UpdatedPosts)
        {
            // Friend remarks are applied to the incoming post before rebinding, so the updated row
            // shows remark names the same way freshly loaded rows do.
            MomentsDisplayNameHelper.ApplyFriendRemarks(updated);
            var item = Items.FirstOrDefault(i =>
                string.Equals(i.Id, updated.Id, StringComparison.Ordinal));
            if (item != null)
            {
                item.Rebind(updated);
                // The width is applied again after Rebind so the rebound content is laid out at
                // the current feed width.
                item.ApplyContentWidth(FeedContentWidth);
            }
        }
    }

    /// <summary>Shows the set own nickname at once, and with reloadAvatar the set header avatar too.</summary>
    public void RefreshHeader(bool reloadAvatar)
    {
        OnPropertyChanged(nameof(HeaderTitle));
        if (reloadAvatar)
        {
            LoadHeaderAvatar();
        }
    }

    private void LoadHeaderAvatar()
    {
        // A preloaded seed is shown at once, before any asynchronous load.
        if (HeaderAvatarSeed != null)
        {
            ApplyHeaderAvatar(HeaderAvatarSeed);
        }

        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null)
        {
            return;
        }

        // With no avatar file name to load, the seed already shown is kept and no load is started.
        if (string.IsNullOrWhiteSpace(MyAvatarFileName) && HeaderAvatarSeed != null)
        {
            return;
        }

        // The helper reports the loaded image through ApplyHeaderAvatar, which also refreshes the
        // blurred cover.
        ImAvatarUiHelper.StartLoadUserAvatar(ApplyHeaderAvatar, AccountUid, MyAvatarFileName, MyNickname, dispatcher);
    }

    private void ApplyHeaderAvatar(ImageSource? avatar)
    {
        HeaderAvatar = avatar;
        RefreshHeaderCover(avatar);
    }

    /// <summary>
    /// Incremented on every cover request; a blur whose captured generation no longer matches is
    /// discarded, so only the latest avatar sets the cover.
    /// </summary>
    private int _headerCoverGeneration;

    private void RefreshHeaderCover(ImageSource? avatar)
    {
        // The generation is taken before the null check, so clearing the avatar also invalidates
        // any blur still in progress.
        var generation = Interlocked.Increment(ref _headerCoverGeneration);
        var dispatcher = Application.Current?.Dispatcher;
        if (avatar == null || dispatcher == null)
        {
            HeaderCover = null;
            return;
        }

        // Until the blur is ready, the plain avatar serves as the cover, but only if no cover is
        // shown yet.
        HeaderCover ??= avatar;

        // The 800x280 blur runs on the thread pool. The generation is checked once after blurring
        // and again on the dispatcher, because a newer avatar can arrive in between.
        _ = Task.Run(() =>
        {
            var cover = MomentsAvatarCoverHelper.CreateBlurredCover(avatar, 800, 280);
            if (generation != _headerCoverGeneration)
            {
                return;
            }

            dispatcher.BeginInvoke(() =>
            {
                if (generation != _headerCoverGeneration)
                {
                    return;
                }

                // If the blur helper returns null, the unblurred avatar stays as the cover.
                HeaderCover = cover ?? avatar;
            });
        });
    }

    [RelayCommand]
    private async Task ReloadAsync()
    {
        // The first page is loaded before the unread count is refreshed.
        await LoadPageAsync(firstPage: true);
        await RefreshUnreadAsync();
    }

    [RelayCommand(CanExecute = nameof(CanLoadMore))]
    private async Task LoadMoreAsync()
    {
        // Checked again here as well as through CanExecute, so a direct call during a load or
        // after the last page does nothing.
        if (!_hasMore || IsLoading)
        {
            return;
        }

        await LoadPageAsync(firstPage: false);
    }

    /// <summary>
    /// LoadPageAsync calls NotifyCanExecuteChanged in its finally block, so the command's state
    /// follows IsLoading and _hasMore.
    /// </summary>
    private bool CanLoadMore() => _hasMore && !IsLoading;

    [RelayCommand]
    private async Task OpenPublishAsync()
    {
        if (_owner == null || IsPublishing)
        {
            return;
        }

        // Opened modally; publishing only starts if the dialog returns true with a request.
        var win = new MomentsPublishWindow { Owner = _owner };

        if (win.ShowDialog() != true || win.Result == null)
        {
            return;
        }

        await PublishRequestAsync(win.Result);
    }

    [RelayCommand]
    private void OpenNotifications()
    {
        if (_owner == null)
        {
            return;
        }

        var win = new MomentsNotificationsWindow { Owner = _owner };
        // The notifications window is modeless; the unread chip is refreshed after it closes,
        // since notifications may have been read there.
        win.Closed += async (_, _) => await RefreshUnreadAsync();
        win.Show();
    }

    [RelayCommand]
    private void OpenMyProfile()
    {
        OpenUserProfile(AccountUid, MyNickname, MyAvatarFileName);
    }

    [RelayCommand]
    private void OpenAuthorProfile(MomentFeedItemViewModel? item)
    {
        if (item == null)
        {
            return;
        }

        OpenUserProfile(item.Source.UserId, item.Nickname, item.Source.AvatarFileName);
    }

    [RelayCommand]
    private async Task ToggleLikeAsync(MomentFeedItemViewModel? item)
    {
        if (item == null || !item.CanInteract)
        {
            return;
        }

        // Posts whose ids are not positive numbers, such as local placeholders, cannot be liked.
        if (!long.TryParse(item.Id, out var postId) || postId <= 0)
        {
            return;
        }

        SelectedItem = item;
        var wasLiked = item.Liked;
        var optimistic = !wasLiked;
        // The UI is flipped before the request. On failure the old state is restored; if the
        // server reports a different final state, that state wins.
        ApplyLikeUi(item, optimistic);

        var result = optimistic
            ? await ImMomentsService.LikeAsync(AccountUid, postId, Token)
            : await ImMomentsService.UnlikeAsync(AccountUid, postId, Token);

        if (!result.Success)
        {
            ApplyLikeUi(item, wasLiked);
            StatusText = result.Message ?? L10n.S("Common_OperationFailed");
            return;
        }

        if (result.Liked.HasValue && result.Liked.Value != optimistic)
        {
            ApplyLikeUi(item, result.Liked.Value);
        }
    }

    [RelayCommand]
    private async Task SubmitCommentAsync()
    {
        var item = SelectedItem;
        // A missing selection or a non-numeric post id both end here with the same status message.
        if (item == null || !long.TryParse(item.Id, out var postId) || postId <= 0)
        {
            StatusText = L10n.S("Moments_SelectPostFirst");
            return;
        }

        // The draft is trimmed, so whitespace-only input counts as empty.
        var text = CommentDraft?.Trim() ?? string.Empty;
        if (string.IsNullOrEmpty(text))
        {
            StatusText = L10n.S("Moments_CommentEmpty");
            return;
        }

        // When a reply target is set, its comment id and author uid go to the server as the parent
        // comment and recipient.
        var reply = item.ReplyTarget;
        var result = await ImMomentsService.CommentAsync(
            AccountUid,
            postId,
            text,
            reply?.CommentId,
            reply?.FromUid,
            Token);
        if (!result.Success)
        {
            StatusText = result.Message ?? L10n.S("Moments_CommentFailed");
            return;
        }

        // If the server returns no comment object, a local one is built from the draft and reply
        // target so the new comment shows without a reload.
        var comment = result.Comment ?? new MomentComment
        {
            Nickname = string.IsNullOrWhiteSpace(MyNickname) ? AccountUid : MyNickname,
            Text = text,
            FromUid = AccountUid,
            ReplyTo = reply?.Nickname,
            ParentCommentId = reply?.CommentId,
            ToUid = reply?.FromUid
        };
        item.Source.Comments.Add(comment);
        item.ClearReplyTarget();
        item.RefreshInteractionText();
        CommentDraft = string.Empty;
        HideCommentBar();
        StatusText = L10n.S("Moments_CommentSuccess");
    }

    [RelayCommand]
    private async Task DeletePostAsync(MomentFeedItemViewModel? item)
    {
        if (item == null || !item.IsMine)
        {
            return;
        }

        // Confirmation is only asked when an owner window exists; without one, deletion goes ahead
        // with no prompt.
        if (_owner != null
            && MessageBox.Show(
                _owner,
                L10n.S("Moments_DeletePostConfirm"),
                L10n.S("Moments_Title"),
                MessageBoxButton.OKCancel,
                MessageBoxImage.Warning) != MessageBoxResult.OK)
        {
            return;
        }

        // A non-numeric id, such as a "local-" placeholder id, has no server copy, so the row is
        // only removed locally.
        if (!long.TryParse(item.Id, out var postId) || postId <= 0)
        {
            Items.Remove(item);
            return;
        }

        var result = await ImMomentsService.DeletePostAsync(AccountUid, postId, Token);
        if (!result.Success)
        {
            StatusText = result.Message ?? L10n.S("Moments_DeleteFailed");
            return;
        }

        Items.Remove(item);
        StatusText = L10n.S("Moments_Deleted");
    }

    [RelayCommand]
    private async Task DeleteCommentAsync(MomentCommentActionArgs? args)
    {
        if (args?.Item == null || args.Comment == null)
        {
            return;
        }

        // Acting on someone else's comment does not delete it: it sets that comment as the reply
        // target and shows the reply prompt.
        if (!string.Equals(args.Comment.FromUid, AccountUid, StringComparison.Ordinal))
        {
            args.Item.SetReplyTarget(args.Comment);
            SelectedItem = args.Item;
            StatusText = L10n.F("Moments_ReplyFormat", args.Comment.Nickname);
            return;
        }

        if (!long.TryParse(args.Comment.CommentId, out var commentId) || commentId <= 0)
        {
            return;
        }

        if (_owner != null
            && MessageBox.Show(
                _owner,
                L10n.S("Moments_DeleteCommentConfirm"),
                L10n.S("Moments_Title"),
                MessageBoxButton.OKCancel,
                MessageBoxImage.Warning) != MessageBoxResult.OK)
        {
            return;
        }

        var result = await ImMomentsService.DeleteCommentAsync(AccountUid, commentId, Token);
        if (!result.Success)
        {
            StatusText = result.Message ?? L10n.S("Moments_DeleteFailed");
            return;
        }

        // Every comment with a matching id is removed from the post's comment list, then the
        // counts text is rebuilt.
        args.Item.Source.Comments.RemoveAll(c =>
            string.Equals(c.CommentId, args.Comment.CommentId, StringComparison.Ordinal));
        args.Item.RefreshInteractionText();
        StatusText = L10n.S("Moments_CommentDeleted");
    }

    [RelayCommand]
    private void BeginReply(MomentCommentActionArgs? args)
    {
        if (args?.Item == null || args.Comment == null)
        {
            return;
        }

        // Acting on one's own comment goes to the delete flow (with its confirmation) instead of
        // replying. The task is not awaited.
        if (string.Equals(args.Comment.FromUid, AccountUid, StringComparison.Ordinal))
        {
            _ = DeleteCommentAsync(args);
            return;
        }

        args.Item.SetReplyTarget(args.Comment);
        SelectedItem = args.Item;
        ShowCommentBar(args.Item, args.Comment);
    }

    private void OpenUserProfile(string uid, string? name, string? avatarFileName = null)
    {
        if (_owner == null || string.IsNullOrWhiteSpace(uid))
        {
            return;
        }

        var win = new MomentsUserProfileWindow(uid, name, avatarFileName) { Owner = _owner };
        // When the profile window closes, the feed picks up edits or deletions that were staged
        // through the sync bridge while it was open.
        win.Closed += (_, _) => ConsumeSyncBridge();
        win.Show();
    }

    private async Task PublishRequestAsync(MomentsPublishRequest request)
    {
        // IsPublishing is reset in finally, so CanPublish becomes true again on success, failure
        // or exception.
        IsPublishing = true;
        StatusText = L10n.S("Moments_Publishing");

        // The "local-" id cannot parse as a post id, so like, comment and delete all treat the
        // placeholder as local until the server id replaces it.
        var localId = "local-" + Guid.NewGuid().ToString("N");
        var placeholder = BuildLocalPublishingItem(localId, request);
        var placeholderVm = CreateFeedItem(placeholder);
        Items.Insert(0, placeholderVm);

        try
        {
            IReadOnlyList<MomentsPublishMediaItem>? media = null;
            // Progress<T> runs its callback on the context where it was created, so the status
            // text and placeholder percentage update on that thread while uploading.
            var uploadProgress = new Progress<float>(p =>
            {
                StatusText = L10n.F("Moments_UploadPercent", p);
                placeholder.PublishUploadPercent = p;
                placeholderVm.NotifyPublishProgress();
            });

            // Images take priority: when both images and a video are set, only the images are
            // uploaded.
            if (request.ImagePaths is { Count: > 0 })
            {
                media = await ImMomentsMediaService.UploadImagesAsync(
                    AccountUid,
                    request.ImagePaths,
                    uploadProgress);
            }
            else if (!string.IsNullOrWhiteSpace(request.VideoPath))
            {
                var video = await ImMomentsMediaService.UploadVideoAsync(
                    AccountUid,
                    request.VideoPath,
                    uploadProgress);
                media = [video];
            }

            var visibility = ImMomentsConst.MapPublishVisibilityUiToServer(request.VisibilityUiType);
            IReadOnlyList<int>? privateUids = null;
            IReadOnlyList<int>? excludeUids = null;
            // SelectedUids is sent as the allow list for partial visibility or as the exclude list
            // for exclude visibility; for other visibility types neither list is sent.
            if (visibility == ImMomentsConst.VisibilityPartial)
            {
                privateUids = request.SelectedUids;
            }
            else if (visibility == ImMomentsConst.VisibilityExclude)
            {
                excludeUids = request.SelectedUids;
            }

            // A fresh attachment id is created on each publish call.
            var attachmentId = Guid.NewGuid().ToString("N");
            var result = await ImMomentsService.PublishAsync(
                AccountUid,
                attachmentId,
                request.Content,
                media,
                visibility,
                privateUids,
                excludeUids,
                request.MentionUids,
                request.HideLocation ? null : request.LocationName,
                request.HideLocation ? null : request.LocationLat,
                request.HideLocation ? null : request.LocationLng,
                Token);

            if (!result.Success)
            {
                // On a failure reported by the server, the placeholder is removed and the message
                // is shown both in the status bar and in an alert.
                Items.Remove(placeholderVm);
                StatusText = result.Message ?? L10n.S("Moments_PublishFailed");
                if (_owner != null)
                {
                    new AlertWindow(0) { Owner = _owner }
                        .ShowDialog(StatusText, L10n.S("Moments_Title"));
                }

                return;
            }

            // The placeholder item itself is turned into the published post and rebound, rather
            // than replaced, so its row stays in place at the top.
            ApplyPublishedLocalItem(placeholder, request, media, result.PostId, result.PublishedPost);
            MomentsDisplayNameHelper.ApplyFriendRemarks(placeholder);
            placeholderVm.Rebind(placeholder);
            // For one's own post the preloaded header avatar replaces the avatar that Rebind may
            // have loaded.
            if (HeaderAvatarSeed != null
                && string.Equals(placeholder.UserId, AccountUid, StringComparison.Ordinal))
            {
                placeholderVm.Avatar = HeaderAvatarSeed;
            }

            placeholderVm.ApplyContentWidth(FeedContentWidth);
            // The cache is rewritten from the current list so that the new post is present on the
            // next open.
            SaveTimelineCacheFromItems();
            StatusText = L10n.S("Moments_PublishSuccess");
            await RefreshUnreadAsync();
        }
        catch (Exception ex)
        {
            // Any exception, including upload errors, removes the placeholder and is logged with
            // its full details.
            Items.Remove(placeholderVm);
            StatusText = L10n.F("Moments_PublishFailedFormat", ex.Message);
            MobileTcpDebugLoginService.LogStatic("moments publish error: " + ex);
            if (_owner != null)
            {
                new AlertWindow(0) { Owner = _owner }
                    .ShowDialog(StatusText, L10n.S("Moments_Title"));
            }
        }
        finally
        {
            IsPublishing = false;
        }
    }

    /// <summary>
    /// Builds the placeholder shown while uploading, using local file paths for media and the
    /// current time as its creation time.
    /// </summary>
    private MomentItem BuildLocalPublishingItem(string localId, MomentsPublishRequest request)
    {
        var item = new MomentItem
        {
            Id = localId,
            UserId = AccountUid,
            Nickname = string.IsNullOrWhiteSpace(MyNickname) ? AccountUid : MyNickname,
            AvatarFileName = MyAvatarFileName,
            Content = request.Content?.Trim() ?? string.Empty,
            CreateTimeMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            LocationName = request.HideLocation ? null : request.LocationName,
            VisibilityType = ImMomentsConst.MapPublishVisibilityUiToServer(request.VisibilityUiType),
            IsLocal = true,
            PublishState = ImMomentsConst.PublishStatePublishing,
            PublishUploadPercent = 0,
            Liked = false
        };

        if (request.ImagePaths is { Count: > 0 })
        {
            item.ImagePaths = new List<string>(request.ImagePaths);
        }
        else if (!string.IsNullOrWhiteSpace(request.VideoPath))
        {
            item.VideoPath = request.VideoPath;
        }

        if (request.MentionUids is { Count: > 0 })
        {
            // Mention uids are stored as invariant-culture strings. Nicknames are copied only when
            // there are mention uids.
            item.MentionUserIds = request.MentionUids
                .Select(u => u.ToString(System.Globalization.CultureInfo.InvariantCulture))
                .ToList();
            if (request.MentionNicknames is { Count: > 0 })
            {
                item.MentionNicknames = new List<string>(request.MentionNicknames);
            }
        }

        return item;
    }

    /// <summary>
    /// Turns the placeholder into the published post: server values overwrite local ones only when
    /// they are present.
    /// </summary>
    private static void ApplyPublishedLocalItem(
        MomentItem item,
        MomentsPublishRequest request,
        IReadOnlyList<MomentsPublishMediaItem>? media,
        string? postId,
        MomentItem? publishedPost)
    {
        if (!string.IsNullOrWhiteSpace(postId))
        {
            item.Id = postId;
        }

        // A post id inside publishedPost takes precedence over the separate postId value.
        if (publishedPost != null)
        {
            if (!string.IsNullOrWhiteSpace(publishedPost.Id))
            {
                item.Id = publishedPost.Id;
            }

            if (!string.IsNullOrWhiteSpace(publishedPost.Nickname))
            {
                item.Nickname = publishedPost.Nickname;
            }

            if (!string.IsNullOrWhiteSpace(publishedPost.AvatarFileName))
            {
                item.AvatarFileName = publishedPost.AvatarFileName;
            }

            if (publishedPost.CreateTimeMs > 0)
            {
                item.CreateTimeMs = publishedPost.CreateTimeMs;
            }
        }

        item.IsLocal = false;
        item.PublishState = ImMomentsConst.PublishStateNone;
        // -1 is written once publishing has finished, in place of an upload percentage.
        item.PublishUploadPercent = -1;
        if (media is null || media.Count == 0)
        {
            return;
        }

        var uploadedUrls = new List<string>();
        foreach (var m in media)
        {
            // A video item ends processing: the local video path is kept if the file still exists,
            // otherwise the uploaded origin url is used, and image paths are cleared.
            if (m.MediaType == ImMomentsConst.MediaTypeVideo)
            {
                if (string.IsNullOrWhiteSpace(item.VideoPath) || !File.Exists(item.VideoPath))
                {
                    item.VideoPath = m.OriginUrl;
                }

                if (!string.IsNullOrWhiteSpace(m.CoverUrl))
                {
                    // Cover urls not starting with "http" (case-insensitive) are treated as
                    // relative and expanded with BuildMediaUrl.
                    item.VideoCoverUrl = m.CoverUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                        ? m.CoverUrl
                        : ImMomentsParser.BuildMediaUrl(m.CoverUrl, ImMomentsConst.MediaTypeVideo);
                }

                item.ImagePaths.Clear();
                return;
            }

            if (!string.IsNullOrWhiteSpace(m.OriginUrl))
            {
                uploadedUrls.Add(m.OriginUrl);
            }
        }

        // Local image files are preferred when every one of them still exists; if any is missing,
        // the uploaded urls are used instead.
        if (request.ImagePaths is { Count: > 0 }
            && request.ImagePaths.All(File.Exists))
        {
            item.ImagePaths = new List<string>(request.ImagePaths);
            return;
        }

        if (uploadedUrls.Count > 0)
        {
            item.ImagePaths = uploadedUrls;
        }
    }

    /// <summary>
    /// Requests a single notification: this is enough for the unread total plus one sender for the
    /// chip's name and avatar.
    /// </summary>
    private async Task RefreshUnreadAsync()
    {
        try
        {
            var result = await ImMomentsService.LoadNotificationsAsync(
                AccountUid,
                cursorNotificationId: null,
                token: Token,
                limit: 1);
            if (!result.Success)
            {
                return;
            }

            // A failed result leaves the previous count and preview as they were; only a
            // successful one updates them.
            UnreadCount = result.UnreadCount;
            var preview = result.Notifications.FirstOrDefault();
            UnreadPreviewName = preview?.SenderNickname ?? string.Empty;
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher != null && preview != null)
            {
                // A missing sender uid is passed as "0".
                ImAvatarUiHelper.StartLoadUserAvatar(
                    v => UnreadPreviewAvatar = v,
                    preview.SenderUid ?? "0",
                    preview.SenderAvatarFileName,
                    preview.SenderNickname,
                    dispatcher);
            }
        }
        catch (Exception ex)
        {
            // Errors are only logged; the chip keeps its last values.
            MobileTcpDebugLoginService.LogStatic("moments unread error: " + ex.Message);
        }
    }

    private async Task LoadPageAsync(bool firstPage)
    {
        // Any load still running is cancelled, so a newer reload or next-page request replaces an
        // older one.
        _loadCts?.Cancel();
        _loadCts = new CancellationTokenSource();
        var ct = _loadCts.Token;

        IsLoading = true;
        if (firstPage)
        {
            StatusText = L10n.S("Common_Loading");
        }

        try
        {
            // The first page starts with no cursor; later pages continue from the cursor returned
            // by the previous page.
            var cursor = firstPage ? null : _nextCursor;
            var page = await ImMomentsService.LoadTimelineAsync(
                AccountUid, cursor, Token, limit: ImMomentsConst.DefaultTimelineLimit, cancellationToken: ct);

            // A load that was cancelled while awaiting returns here without touching the list or
            // status text.
            if (ct.IsCancellationRequested)
            {
                return;
            }

            if (!page.Success)
            {
                StatusText = page.Message ?? L10n.S("Common_LoadFailed");
                if (firstPage)
                {
                    ShowEmptyHint = Items.Count == 0;
                }

                return;
            }

            // A successful first page clears the list but keeps publishing placeholders, so a post
            // still uploading does not disappear on refresh.
            if (firstPage)
            {
                var publishing = Items.Where(i => i.IsPublishing).ToList();
                Items.Clear();
                foreach (var p in publishing)
                {
                    Items.Add(p);
                }

                // Only the server's first page is written to the cache, together with its next
                // cursor.
                MomentsTimelineFirstPageCache.Save(AccountUid, page.Posts, page.NextCursorPostId);
            }

            // Posts whose ids are already in the list, including kept placeholders, are skipped,
            // so overlapping pages do not produce duplicate rows.
            var existingIds = new HashSet<string>(Items.Select(i => i.Id), StringComparer.Ordinal);
            foreach (var post in page.Posts)
            {
                if (existingIds.Contains(post.Id))
                {
                    continue;
                }

                existingIds.Add(post.Id);
                Items.Add(CreateFeedItem(post));
            }

            _nextCursor = page.NextCursorPostId;
            // Paging stops when a page is shorter than the limit or the server returns no positive
            // cursor.
            _hasMore = page.Posts.Count >= ImMomentsConst.DefaultTimelineLimit && page.NextCursorPostId is > 0;
            StatusText = string.Empty;
            ShowEmptyHint = Items.Count == 0;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            StatusText = L10n.F("Moments_LoadFailedFormat", ex.Message);
            MobileTcpDebugLoginService.LogStatic("moments timeline error: " + ex);
            if (firstPage)
            {
                ShowEmptyHint = Items.Count == 0;
            }
        }
        finally
        {
            IsLoading = false;
            LoadMoreCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Every row is created here, so every row gets the same self-author fill, width and avatar
    /// handling.
    /// </summary>
    private MomentFeedItemViewModel CreateFeedItem(MomentItem post)
    {
        EnsureSelfAuthorMeta(post);
        var vm = new MomentFeedItemViewModel(post, AccountUid);
        vm.ApplyContentWidth(FeedContentWidth);
        vm.LoadAvatar();
        if (HeaderAvatarSeed != null
            && string.Equals(post.UserId, AccountUid, StringComparison.Ordinal))
        {
            // The seed is set after LoadAvatar has started, so one's own posts show the header
            // avatar.
            vm.Avatar = HeaderAvatarSeed;
        }

        return vm;
    }

    /// <summary>自己的帖子缺少头像文件名或昵称时，用当前用户信息补齐。</summary>
    private void EnsureSelfAuthorMeta(MomentItem post)
    {
        if (!string.Equals(post.UserId, AccountUid, StringComparison.Ordinal))
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(post.AvatarFileName) && !string.IsNullOrWhiteSpace(MyAvatarFileName))
        {
            post.AvatarFileName = MyAvatarFileName;
        }

        if (string.IsNullOrWhiteSpace(post.Nickname) && !string.IsNullOrWhiteSpace(MyNickname))
        {
            post.Nickname = MyNickname;
        }
    }

    private void SaveTimelineCacheFromItems()
    {
        // Placeholders that are still publishing are left out. The whole current list is saved,
        // not just the first page.
        var posts = Items.Where(i => !i.IsPublishing).Select(i => i.Source).ToList();
        MomentsTimelineFirstPageCache.Save(AccountUid, posts, _nextCursor);
    }

    private void ApplyCachedFirstPage()
    {
        var cached = MomentsTimelineFirstPageCache.Load(AccountUid);
        // If no cache exists or it has no items, the list is left as it is.
        if (cached is not { HasItems: true })
        {
            return;
        }

        Items.Clear();
        foreach (var post in cached.Items)
        {
            MomentsDisplayNameHelper.ApplyFriendRemarks(post);
            Items.Add(CreateFeedItem(post));
        }

        // The cursor comes from the cache, while _hasMore stays unchanged, so Load More may be
        // available before the server reload runs.
        _nextCursor = cached.NextCursorPostId;
        StatusText = L10n.S("Moments_CachedRefreshing");
        ShowEmptyHint = Items.Count == 0;
        LoadMoreCommand.NotifyCanExecuteChanged();
    }

    private void ApplyLikeUi(MomentFeedItemViewModel item, bool liked)
    {
        // The nickname recorded as the liker falls back to the account id when no nickname is set.
        var my = string.IsNullOrWhiteSpace(MyNickname) ? AccountUid : MyNickname;
        ImMomentsService.ApplyLikedState(item.Source, liked, my, AccountUid, null);
        item.RefreshInteractionText();
    }
}
