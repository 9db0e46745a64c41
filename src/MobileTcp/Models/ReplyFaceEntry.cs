/*
 * Immutable reaction-face entry with a numeric id, a file name and a PNG path, set only at
 * initialization.
 */
namespace PigeonChat.MobileTcp.Models;

/// <summary>回应表情条目。</summary>
public sealed class ReplyFaceEntry
{
    public int FaceId { get; init; }
    public string FileName { get; init; } = string.Empty;
    public string PngPath { get; init; } = string.Empty;
}
