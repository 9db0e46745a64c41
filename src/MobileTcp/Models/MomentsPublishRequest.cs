/*
 * Mutable request for publishing a moments post: text content, optional image paths or a video
 * path, a visibility type with selected user ids, mentions, and an optional location.
 */
using System.Collections.Generic;

namespace PigeonChat.MobileTcp.Models;

/// <summary>SDK 8103 发布朋友圈请求（图片 / 视频 / 文字）。</summary>
public sealed class MomentsPublishRequest
{
    public string Content { get; set; } = string.Empty;
    public List<string>? ImagePaths { get; set; }
    public string? VideoPath { get; set; }
    public int VisibilityUiType { get; set; }
    public List<int>? SelectedUids { get; set; }
    public List<int>? MentionUids { get; set; }
    public List<string>? MentionNicknames { get; set; }
    public string? LocationName { get; set; }
    /// <summary>
    /// Latitude and longitude are nullable on their own, and nothing here checks that both or
    /// neither are set.
    /// </summary>
    public double? LocationLat { get; set; }
    public double? LocationLng { get; set; }
    public bool HideLocation { get; set; }
}
