namespace PigeonChat.MobileTcp.Models;

/// <summary>朋友圈点赞项：点赞人 UID、昵称与头像文件名。</summary>
public sealed class MomentLike
{
    /// <summary>
    /// Plain property models with no JSON attributes; mapping from the server's keys happens
    /// elsewhere.
    /// </summary>
    public string Uid { get; set; }

    public string Nickname { get; set; } = string.Empty;

    public string? AvatarFileName { get; set; }
}

public sealed class MomentComment
{
    /// <summary>
    /// ParentCommentId and ReplyTo are null for a top-level comment and set for a reply.
    /// </summary>
    public string CommentId { get; set; }

    public string FromUid { get; set; }

    public string Nickname { get; set; } = string.Empty;

    public string? ToUid { get; set; }

    public string Text { get; set; } = string.Empty;

    public string? ParentCommentId { get; set; }

    public string? ReplyTo { get; set; }

    public string? FromAvatarFileName { get; set; }

    public long CreatedAtMs { get; set; }
}

public sealed class MomentsPublishMediaItem
{
    public string ObjectKey { get; set; } = string.Empty;

    public int MediaType { get; set; }

    /// <summary>
    /// The order of media within a post.
    /// </summary>
    public int SortNo { get; set; }

    public string? OriginUrl { get; set; }

    public string? ThumbUrl { get; set; }

    public string? CoverUrl { get; set; }

    public int Width { get; set; }

    public int Height { get; set; }

    public string? Md5 { get; set; }

    public long DurationMs { get; set; }
}

/// <summary>
/// Liked and Comment are nullable because each write fills only the field that applies to it.
/// </summary>
public sealed class MomentsWriteResult
{
    public bool Success { get; set; }

    public string? Message { get; set; }

    public string? PostId { get; set; }

    public MomentItem? PublishedPost { get; set; }

    public bool? Liked { get; set; }

    public MomentComment? Comment { get; set; }
}

/// <summary>
/// Post preview fields may be empty for media posts; check HasPostMedia and PostPreviewMediaType
/// before using the thumbnail or video fields.
/// </summary>
public sealed class MomentInteractionNotification
{
    public string NotificationId { get; set; } = string.Empty;

    public string ReceiverUid { get; set; }

    public string? SenderUid { get; set; }

    public string SenderNickname { get; set; } = string.Empty;

    public string? SenderAvatarFileName { get; set; }

    public string PostId { get; set; }

    public string? CommentId { get; set; }

    public int NotificationType { get; set; }

    public int Status { get; set; }

    public long CreatedAtMs { get; set; }

    /// <summary>评论：评论正文；回复：回复内容。</summary>
    public string? PayloadContent { get; set; }

    /// <summary>回复时：被回复人昵称（Android 的 payload_reply_to_nickname）。</summary>
    public string? PayloadReplyToNickname { get; set; }

    /// <summary>本条被点赞/评论/回复的动态正文（有图动态通常为空）。</summary>
    public string? PostContent { get; set; }

    /// <summary>动态正文摘要（与 Android content_preview 一致）；图片动态可为空。</summary>
    public string? PostContentPreview { get; set; }

    /// <summary>原动态媒体预览：0 无媒体、1 图片、2 视频。</summary>
    public int PostPreviewMediaType { get; set; }

    /// <summary>动态正文首张图 <c>thumb_url</c>。</summary>
    public string? PostThumbUrl { get; set; }

    /// <summary>动态正文首段视频原片 <c>video_path</c>。</summary>
    public string? PostVideoPath { get; set; }

    /// <summary>视频动态封面 <c>video_cover_url</c>。</summary>
    public string? PostVideoCoverUrl { get; set; }

    /// <summary>原动态是否带媒体（与 Android has_post_media 一致）。</summary>
    public bool HasPostMedia { get; set; }
}

/// <summary>
/// One page of the timeline or of an author's wall. Success stays false on every failure, with
/// Message giving the reason; NextCursorPostId is null when there is no further page.
/// </summary>
public sealed class MomentsTimelinePage
{
    public bool Success { get; set; }

    public string? Message { get; set; }

    public List<MomentItem> Posts { get; set; } = new();

    public long? NextCursorPostId { get; set; }
}

/// <summary>
/// One page of interaction notifications with the unread count of the whole center.
/// </summary>
public sealed class MomentsNotificationPage
{
    public bool Success { get; set; }

    public string? Message { get; set; }

    public int UnreadCount { get; set; }

    public long? NextCursorNotificationId { get; set; }

    public List<MomentInteractionNotification> Notifications { get; set; } = new();
}
