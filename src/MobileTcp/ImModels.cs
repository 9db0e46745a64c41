/*
 * Data holders with init-only properties: received one-to-one and group messages, and the results
 * of preparing an outgoing image or short video.
 */
using PigeonChat.MobileTcp.Models;

namespace PigeonChat.MobileTcp;

/// <summary>
/// Fixed once built. The string properties with defaults are never null unless explicitly set so,
/// while SenderNickName, QuoteMeta and ForwardMeta have no default and may be null.
/// </summary>
public sealed class ImIncomingFriendMessage
{
    public string FingerPrint { get; init; } = string.Empty;
    public int MessageType { get; init; }
    public string FromUserId { get; init; } = string.Empty;
    public string ToUserId { get; init; } = string.Empty;
    public string PlainText { get; init; } = string.Empty;
    public long ServerTimestamp { get; init; }
    public bool IsSelfMultiDeviceSync { get; init; }
    public int ChatType { get; init; }
    public string SenderNickName { get; init; }
    public QuoteMeta QuoteMeta { get; init; }
    public ForwardMeta ForwardMeta { get; init; }
    public long? ValidTime { get; init; }
}

/// <summary>
/// Group counterpart of the friend message. It adds group, parent and protocol fingerprints and a
/// sender display name. AtUserIds has no default and may be null.
/// </summary>
public sealed class ImIncomingGroupMessage
{
    public string FingerPrint { get; init; } = string.Empty;
    public string ProtocolFingerPrint { get; init; } = string.Empty;
    public string ParentFingerPrint { get; init; } = string.Empty;
    public int MessageType { get; init; }
    public string FromUserId { get; init; } = string.Empty;
    public string GroupId { get; init; } = string.Empty;
    public string SenderDisplayName { get; init; } = string.Empty;
    public string PlainText { get; init; } = string.Empty;
    public long ServerTimestamp { get; init; }
    public bool IsSelfMultiDeviceSync { get; init; }
    public QuoteMeta QuoteMeta { get; init; }
    public ForwardMeta ForwardMeta { get; init; }
    public long? ValidTime { get; init; }
    public string[] AtUserIds { get; init; }
}

/// <summary>
/// Returned by ImImageService.PrepareOutgoingAsync. LocalCachePath is the sealed cache file,
/// LocalFileName its MD5-plus-extension name, and Width and Height the pixel size after orientation
/// and any downscale.
/// </summary>
public sealed class PreparedOutgoingImage
{
    public string LocalCachePath { get; init; } = string.Empty;
    public string LocalFileName { get; init; } = string.Empty;
    public int Width { get; init; }
    public int Height { get; init; }
}

/// <summary>
/// A short video ready to send: the sealed copy in the video cache, named
/// "&lt;fingerprint&gt;_&lt;durationMs&gt;_&lt;md5&gt;.mp4", and its cached thumb. ThumbLocalPath is null when
/// no thumb could be made.
/// </summary>
public sealed class PreparedOutgoingShortVideo
{
    public string LocalVideoPath { get; init; } = string.Empty;
    public string DurationMd5FileName { get; init; } = string.Empty;
    public string FileMd5 { get; init; } = string.Empty;
    public long FileLength { get; init; }
    public long DurationMs { get; init; }
    public int VideoWidth { get; init; }
    public int VideoHeight { get; init; }
    public string? ThumbLocalPath { get; init; }
    public string ThumbLocalName { get; init; } = string.Empty;
}
