using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PigeonChat.MobileTcp.Models;

/// <summary>
/// 朋友圈单条动态：作者、正文、媒体、位置、点赞与评论，以及本地发布中的占位状态。
/// Parsed from the server by ImMomentsParser and stored as is in the first-page cache.
/// </summary>
public sealed class MomentItem
{
    /// <summary>
    /// The server post id; a local placeholder carries "local-…" until publishing returns the id.
    /// </summary>
    public string Id { get; set; } = string.Empty;

    public string UserId { get; set; } = string.Empty;

    public string Nickname { get; set; } = string.Empty;

    public string? AvatarFileName { get; set; }

    public string Content { get; set; } = string.Empty;

    public long CreateTimeMs { get; set; }

    /// <summary>
    /// Image URLs, or local file paths for a post published from this machine.
    /// </summary>
    public List<string> ImagePaths { get; set; } = new();

    /// <summary>
    /// Size of the image when the post has exactly one; 0 when unknown.
    /// </summary>
    public int ImageWidth { get; set; }

    public int ImageHeight { get; set; }

    public string? VideoPath { get; set; }

    public string? VideoCoverUrl { get; set; }

    public int VideoWidth { get; set; }

    public int VideoHeight { get; set; }

    public string? LocationName { get; set; }

    /// <summary>
    /// Server visibility (ImMomentsConst.Visibility*), 1 = public.
    /// </summary>
    public int VisibilityType { get; set; } = ImMomentsConst.VisibilityPublic;

    public List<string> MentionUserIds { get; set; } = new();

    public List<string> MentionNicknames { get; set; } = new();

    public List<MomentLike> Likes { get; set; } = new();

    public List<string> LikeNames { get; set; } = new();

    public bool Liked { get; set; }

    public List<MomentComment> Comments { get; set; } = new();

    /// <summary>
    /// True for a placeholder that exists only on this machine (not yet published).
    /// </summary>
    public bool IsLocal { get; set; }

    /// <summary>
    /// ImMomentsConst.PublishState*: 0 none, 1 publishing, 2 failed.
    /// </summary>
    public int PublishState { get; set; }

    /// <summary>
    /// Upload progress of a publishing post in percent; -1 once it is no longer uploading.
    /// </summary>
    public float PublishUploadPercent { get; set; }

    [JsonIgnore]
    public bool HasImages => ImagePaths is { Count: > 0 };

    [JsonIgnore]
    public bool HasVideo => !string.IsNullOrWhiteSpace(VideoPath);

    [JsonIgnore]
    public bool HasLocation => !string.IsNullOrWhiteSpace(LocationName);
}
