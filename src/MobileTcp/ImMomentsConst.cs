/*
 * Holds the fixed codes for the moments feature: request action ids, size and count limits, media
 * and visibility codes, notification kinds, storage prefixes and local publish states.
 * MapPublishVisibilityUiToServer is the only logic. It converts the desktop publish dialog's own
 * 0-based choice codes into the server's visibility codes, which use different numbers.
 */
namespace PigeonChat.MobileTcp;

/// <summary>IM 朋友圈（1009）常量。</summary>
public static class ImMomentsConst
{
    public const int ProcessorMoments = 1009;

    /// <summary>
    /// Action ids go into the actionId field of the envelope built by ImMomentsHttpApi.PostAsync.
    /// The numbering has gaps, so new ids must match the server's values rather than the next free
    /// integer.
    /// </summary>
    public const int ActionPublish = 0;
    public const int ActionDeletePost = 2;
    public const int ActionPostDetail = 5;
    public const int ActionTimeline = 7;
    public const int ActionUserWall = 8;
    public const int ActionLike = 9;
    public const int ActionUnlike = 22;
    public const int ActionComment = 23;
    public const int ActionDeleteComment = 24;
    public const int ActionPrivacyRelation = 25;
    public const int ActionInteractionNotifications = 26;
    public const int ActionMarkNotificationsRead = 27;

    public const int DefaultTimelineLimit = 20;
    public const int DefaultNotificationLimit = 30;
    public const int MaxImageCount = 9;
    public const int MaxCommentLength = 2000;
    public const int MaxRemindCount = 10;
    /// <summary>
    /// Video duration bounds are in milliseconds: 1,000 to 60,000 is 1 to 60 seconds.
    /// </summary>
    public const long MaxVideoDurationMs = 60_000;
    public const long MinVideoDurationMs = 1_000;

    public const int MediaTypeImage = 1;
    public const int MediaTypeVideo = 2;

    public const int VisibilityPublic = 1;
    public const int VisibilityFriends = 2;
    public const int VisibilityPrivate = 3;
    public const int VisibilityPartial = 4;
    public const int VisibilityExclude = 5;

    /// <summary>桌面发布弹窗：公开。</summary>
    public const int PublishVisibilityUiPublic = 0;

    /// <summary>桌面发布弹窗：私密。</summary>
    public const int PublishVisibilityUiPrivate = 1;

    /// <summary>桌面发布弹窗：指定可见。</summary>
    public const int PublishVisibilityUiPartial = 2;

    /// <summary>桌面发布弹窗：不给谁看。</summary>
    public const int PublishVisibilityUiExclude = 3;

    /// <summary>将桌面发布弹窗可见性转为服务端可见性参数。</summary>
    public static int MapPublishVisibilityUiToServer(int uiType)
    {
        // UI codes 1, 2 and 3 map to server codes 3, 4 and 5. UI code 0, and any unknown value,
        // falls through to public (1). No UI choice produces the friends visibility (2).
        return uiType switch
        {
            PublishVisibilityUiPrivate => VisibilityPrivate,
            PublishVisibilityUiPartial => VisibilityPartial,
            PublishVisibilityUiExclude => VisibilityExclude,
            _ => VisibilityPublic
        };
    }

    /// <summary>
    /// Notification type codes, plus the status value that marks a notification as unread.
    /// </summary>
    public const int NotificationTypeLike = 1;
    public const int NotificationTypeComment = 2;
    public const int NotificationTypeReply = 3;
    public const int NotificationTypeMention = 4;
    public const int NotificationStatusUnread = 1;

    public const string S3PrefixPicture = "MomentsPicture";
    public const string S3PrefixVideo = "MomentsVideo";
    public const string SourceDevicePc = "Windows";

    /// <summary>
    /// Local publish progress states; 0 means no publish is in progress.
    /// </summary>
    public const int PublishStateNone = 0;
    public const int PublishStatePublishing = 1;
    public const int PublishStateFailedSource = 2;
}
