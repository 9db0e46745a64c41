/*
 * Wraps one MomentItem as a bindable row in the moments feed. It exposes the item's fields and
 * derives like, comment, mention and reply state from them, along with image, video and
 * text-collapse layout values. The constructor and Rebind both go through RefreshInteractionText,
 * which rebuilds the comment rows and raises change notifications for properties computed from
 * Source. Rebind also re-raises the identity and text properties and reloads the avatar. Layout
 * values stay at their defaults until ApplyContentWidth is called with the available width.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PigeonChat.Localization;
using PigeonChat.MobileTcp;
using PigeonChat.MobileTcp.Models;

namespace PigeonChat.ViewModels;

/// <summary>朋友圈单条动态 ViewModel。</summary>
public sealed partial class MomentFeedItemViewModel : ObservableObject
{
    /// <summary>
    /// Account of the current user, never null after construction. It decides IsMine and the
    /// mention-me hint, and is handed to each comment row.
    /// </summary>
    private readonly string _accountUid;

    [ObservableProperty]
    private ImageSource? avatar;

    [ObservableProperty]
    private bool liked;

    [ObservableProperty]
    private string likeNamesText = string.Empty;

    [ObservableProperty]
    private bool hasLikes;

    [ObservableProperty]
    private bool hasComments;

    [ObservableProperty]
    private bool hasInteractionArea;

    [ObservableProperty]
    private bool hasLikeCommentDivider;

    [ObservableProperty]
    private string likeButtonText = L10n.S("Moments_Like");

    [ObservableProperty]
    private string replyHint = L10n.S("Moments_CommentHint");

    [ObservableProperty]
    private double imageCellSize = 100;

    [ObservableProperty]
    private double imageCellWidth = 100;

    [ObservableProperty]
    private double imageCellHeight = 100;

    [ObservableProperty]
    private double imageGridWidth = 100;

    [ObservableProperty]
    private int imageGridColumns = 3;

    [ObservableProperty]
    private double videoDisplayWidth = 180;

    [ObservableProperty]
    private double videoDisplayHeight = 100;

    [ObservableProperty]
    private string mentionHint = string.Empty;

    [ObservableProperty]
    private bool hasMentionHint;

    [ObservableProperty]
    private bool needsExpandToggle;

    [ObservableProperty]
    private bool isContentExpanded;

    /// <summary>
    /// 100000 serves as an effectively unlimited height; 110 is the collapsed height used when long
    /// text is folded.
    /// </summary>
    [ObservableProperty]
    private double contentMaxHeight = 100000;

    public MomentFeedItemViewModel(MomentItem source, string accountUid)
    {
        Source = source;
        _accountUid = accountUid ?? string.Empty;
        Comments = new System.Collections.ObjectModel.ObservableCollection<MomentCommentRowViewModel>();
        // The avatar is not loaded here, unlike in Rebind, so the owner has to call LoadAvatar
        // after construction.
        RefreshInteractionText();
    }

    public MomentItem Source { get; private set; }

    public void Rebind(MomentItem source)
    {
        // Unlike the constructor, Rebind rejects a null source before any notification is raised.
        Source = source ?? throw new ArgumentNullException(nameof(source));
        RefreshInteractionText();
        NotifyPublishProgress();
        OnPropertyChanged(nameof(Id));
        OnPropertyChanged(nameof(UserId));
        OnPropertyChanged(nameof(Nickname));
        OnPropertyChanged(nameof(Content));
        OnPropertyChanged(nameof(TimeText));
        OnPropertyChanged(nameof(LocationText));
        OnPropertyChanged(nameof(HasLocation));
        OnPropertyChanged(nameof(VideoCoverUrl));
        LoadAvatar();
    }

    public void NotifyPublishProgress()
    {
        OnPropertyChanged(nameof(IsPublishing));
        OnPropertyChanged(nameof(PublishStatusText));
        OnPropertyChanged(nameof(CanInteract));
    }

    public bool IsPublishing => Source.PublishState == ImMomentsConst.PublishStatePublishing;

    /// <summary>服务端 ID 已生效且非上传中，可点赞评论。</summary>
    public bool CanInteract =>
        !IsPublishing &&
        long.TryParse(Id, out var sid) &&
        sid > 0;

    public string PublishStatusText
    {
        get
        {
            if (!IsPublishing)
                return string.Empty;

            // Only a percentage from 0 up to but not including 100 is shown as a number; 100, a
            // negative value or no value falls through to the plain ellipsis text.
            if (Source.PublishUploadPercent is >= 0 and < 100f)
                return L10n.F("Moments_PublishingPercent", Source.PublishUploadPercent);

            return L10n.S("Moments_PublishingEllipsis");
        }
    }

    public System.Collections.ObjectModel.ObservableCollection<MomentCommentRowViewModel> Comments { get; }

    public string Id => Source.Id;

    public string UserId => Source.UserId;

    /// <summary>
    /// Falls back to the user id when the nickname is blank.
    /// </summary>
    public string Nickname =>
        string.IsNullOrWhiteSpace(Source.Nickname) ? Source.UserId : Source.Nickname;

    public string Content => Source.Content ?? string.Empty;

    public string TimeText => FormatTime(Source.CreateTimeMs);

    public string LocationText => Source.LocationName ?? string.Empty;

    public bool HasLocation => Source.HasLocation;

    public bool HasImages => Source.HasImages;

    public bool HasVideo => Source.HasVideo;

    public bool HasContent => !string.IsNullOrWhiteSpace(Source.Content);

    public IReadOnlyList<string> ImagePaths => Source.ImagePaths;

    public string? VideoCoverUrl
    {
        get
        {
            var raw = Source.VideoCoverUrl?.Trim();
            if (string.IsNullOrWhiteSpace(raw))
                return null;

            // Absolute http(s) URLs and paths of existing local files are used as they are. Any
            // other value is treated as a server media name and turned into a video media URL.
            if (raw.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                raw.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
                File.Exists(raw))
                return raw;

            return ImMomentsParser.BuildMediaUrl(raw, ImMomentsConst.MediaTypeVideo);
        }
    }

    public bool IsMine =>
        string.Equals(Source.UserId, _accountUid, StringComparison.Ordinal);

    public bool ShowVisibilityIcon =>
        Source.VisibilityType is >= ImMomentsConst.VisibilityPrivate and <= ImMomentsConst.VisibilityExclude;

    public MomentComment? ReplyTarget { get; private set; }

    public string ExpandToggleText =>
        IsContentExpanded ? L10n.S("Moments_Collapse") : L10n.S("Moments_Expand");

    public void LoadAvatar()
    {
        var dispatcher = Application.Current?.Dispatcher;
        // Without a current WPF Application there is no dispatcher, and the avatar is left unset.
        if (dispatcher == null)
            return;

        ImAvatarUiHelper.StartLoadUserAvatar(
            v => Avatar = v,
            Source.UserId,
            Source.AvatarFileName,
            Nickname,
            dispatcher);
    }

    public void ApplyContentWidth(double contentWidth)
    {
        var imageCount = Source.ImagePaths?.Count ?? 0;
        if (imageCount > 0)
        {
            // Column count depends only on the number of images.
            ImageGridColumns = MomentsImageGridLayoutHelper.GetSpanCount(imageCount);

            if (imageCount == 1)
            {
                // A single image keeps its own aspect ratio when both dimensions are positive.
                // Otherwise a fallback size is used, and ImageCellSize takes the larger side.
                var iw = Source.ImageWidth;
                var ih = Source.ImageHeight;
                var size = iw > 0 && ih > 0
                    ? MomentsImageGridLayoutHelper.ComputeMediaDisplaySize(contentWidth, iw, ih)
                    : MomentsImageGridLayoutHelper.FallbackSingleImageSize(contentWidth);
                ImageCellWidth = size.Width;
                ImageCellHeight = size.Height;
                ImageCellSize = Math.Max(size.Width, size.Height);
                ImageGridWidth = size.Width;
            }
            else
            {
                // Multi-image cells are never smaller than 40, whatever width the helper returns.
                var cell = Math.Max(40, MomentsImageGridLayoutHelper.GetMultiCellSize(contentWidth));
                ImageCellSize = cell;
                ImageCellWidth = cell;
                ImageCellHeight = cell;
                ImageGridWidth = MomentsImageGridLayoutHelper.GetWrapPanelGridWidth(cell, imageCount);
            }
        }

        if (HasVideo)
        {
            var size = MomentsImageGridLayoutHelper.ComputeMediaDisplaySize(
                contentWidth,
                Source.VideoWidth,
                Source.VideoHeight);
            VideoDisplayWidth = size.Width;
            VideoDisplayHeight = size.Height;
        }

        // Text folding is re-evaluated on every width change, because the line wrapping depends on
        // the width.
        UpdateExpandToggle(contentWidth);
    }

    [RelayCommand]
    private void ToggleContentExpand()
    {
        // Ignored when the text fits, so IsContentExpanded cannot flip on short content.
        if (!NeedsExpandToggle)
            return;

        IsContentExpanded = !IsContentExpanded;
    }

    private void UpdateExpandToggle(double contentWidth)
    {
        // With no text or no usable width, the toggle is hidden and the height is unlimited;
        // IsContentExpanded is left as it is.
        if (!HasContent || contentWidth <= 0)
        {
            NeedsExpandToggle = false;
            ContentMaxHeight = 100000;
            return;
        }

        NeedsExpandToggle = MomentsTextExpandHelper.NeedsExpand(Content, contentWidth);
        if (!NeedsExpandToggle)
        {
            ContentMaxHeight = 100000;
            // Resetting to collapsed means that if a later, narrower width needs the toggle, the
            // text starts folded.
            IsContentExpanded = false;
            return;
        }

        ContentMaxHeight = IsContentExpanded ? 100000 : 110;
    }

    /// <summary>
    /// Generated hook run whenever IsContentExpanded changes. It keeps ContentMaxHeight in step and
    /// refreshes the toggle label.
    /// </summary>
    partial void OnIsContentExpandedChanged(bool value)
    {
        ContentMaxHeight = value || !NeedsExpandToggle ? 100000 : 110;
        OnPropertyChanged(nameof(ExpandToggleText));
    }

    public void SetReplyTarget(MomentComment comment)
    {
        ReplyTarget = comment;
        // The comment input hint becomes "@" followed by the target's nickname until
        // ClearReplyTarget restores the default hint.
        ReplyHint = "@" + comment.Nickname;
    }

    public void ClearReplyTarget()
    {
        ReplyTarget = null;
        ReplyHint = L10n.S("Moments_CommentHint");
    }

    public void RefreshInteractionText()
    {
        Liked = Source.Liked;
        LikeButtonText = Source.Liked
            ? L10n.S("Moments_Unlike")
            : L10n.S("Moments_Like");

        // Names are joined with the Chinese enumeration comma, for example "A、B".
        LikeNamesText = Source.LikeNames.Count == 0
            ? string.Empty
            : string.Join("、", Source.LikeNames);

        // Likes without resolved names still count, so the like area can appear with an empty name
        // line.
        HasLikes = Source.LikeNames.Count > 0 || Source.Likes.Count > 0;
        HasComments = Source.Comments.Count > 0;
        HasInteractionArea = HasLikes || HasComments;
        HasLikeCommentDivider = HasLikes && HasComments;

        // Rows are rebuilt from scratch on every refresh, and each new row starts its own avatar
        // load.
        Comments.Clear();
        foreach (var c in Source.Comments)
        {
            var row = new MomentCommentRowViewModel(this, c, _accountUid);
            row.LoadAvatar();
            Comments.Add(row);
        }

        RefreshMentionHint();
        // These properties read Source directly, so they are re-announced in case Rebind swapped
        // the item.
        OnPropertyChanged(nameof(HasImages));
        OnPropertyChanged(nameof(HasVideo));
        OnPropertyChanged(nameof(HasContent));
        OnPropertyChanged(nameof(ImagePaths));
        OnPropertyChanged(nameof(IsMine));
        OnPropertyChanged(nameof(ShowVisibilityIcon));
    }

    private void RefreshMentionHint()
    {
        // On the user's own post, the people it mentions are listed. On someone else's post, a
        // mention-me hint appears only when the current account id is among the mentioned ids; an
        // empty account id never matches.
        if (IsMine && Source.MentionNicknames.Count > 0)
        {
            HasMentionHint = true;
            MentionHint = L10n.S("Moments_MentionPrefix") + string.Join("、", Source.MentionNicknames);
            return;
        }

        if (!IsMine && !string.IsNullOrWhiteSpace(_accountUid) &&
            Source.MentionUserIds.Contains(_accountUid))
        {
            HasMentionHint = true;
            MentionHint = L10n.S("Moments_MentionMe");
            return;
        }

        HasMentionHint = false;
        MentionHint = string.Empty;
    }

    public static string FormatRelativeTime(long ms)
    {
        // Non-positive timestamps produce an empty string. A timestamp in the future gives a
        // negative difference and falls into the under-a-minute bucket.
        if (ms <= 0)
            return string.Empty;

        var dt = DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime;
        var diff = DateTime.Now - dt;
        // Worked cases: 90 minutes old has TotalHours 1.5, which gives "hours ago" with 1. 30
        // hours old gives "yesterday". 3.5 days old gives "days ago" with 3. 8 days old gives
        // month and day.
        if (diff.TotalMinutes < 1)
            return L10n.S("Moments_MinuteAgo");
        if (diff.TotalHours < 1)
            return L10n.F("Moments_MinutesAgo", (int)diff.TotalMinutes);
        if (diff.TotalDays < 1)
            return L10n.F("Moments_HoursAgo", (int)diff.TotalHours);
        if (diff.TotalDays < 2)
            return L10n.S("Moments_Yesterday");
        if (diff.TotalDays < 7)
            return L10n.F("Moments_DaysAgo", (int)diff.TotalDays);
        // Older items show only month and day, without the year.
        return dt.ToString("MM-dd");
    }

    private static string FormatTime(long ms) => FormatRelativeTime(ms);
}
