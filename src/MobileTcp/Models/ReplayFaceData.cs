/*
 * JSON payload for a face reaction to one message, naming the target message fingerprint and the
 * face. Create stores a null face name as an empty string. FromJson returns null for blank or
 * malformed input instead of throwing.
 */
using PigeonChat.Infrastructure;

namespace PigeonChat.MobileTcp.Models;

/// <summary>对方表情回应（CMD 3003，replayType=2）。</summary>
public sealed class ReplayFaceData
{
    [System.Text.Json.Serialization.JsonPropertyName("fpForMessage")]
    public string? FpForMessage { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("faceName")]
    public string? FaceName { get; set; }

    public static ReplayFaceData Create(string fpForMessage, string faceName) =>
        new()
        {
            FpForMessage = fpForMessage,
            FaceName = faceName ?? string.Empty
        };

    public string ToJson() => AppJson.Serialize(this);

    public static ReplayFaceData? FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            return AppJson.Deserialize<ReplayFaceData>(json);
        }
        catch
        {
            return null;
        }
    }
}
