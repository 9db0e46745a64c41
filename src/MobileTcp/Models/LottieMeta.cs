/*
 * Carries a Lottie sticker name and display name as JSON. FromEntry builds one for sending and
 * ToJson writes it. FromJson returns null for blank or unparseable text. TryParse reports success
 * only when LottieName is set, and otherwise hands back an empty instance.
 */
using System.Text.Json.Serialization;
using PigeonChat.Infrastructure;

namespace PigeonChat.MobileTcp.Models;

/// <summary>IM Lottie 贴图消息（<c>I7::</c> 体）附言 JSON，与 Android <c>LottieModel</c> 键一致。</summary>
public sealed class LottieMeta
{
    [JsonPropertyName("lottieDisplayName")]
    public string? LottieDisplayName { get; set; }

    [JsonPropertyName("lottieName")]
    public string? LottieName { get; set; }

    public static LottieMeta FromEntry(string? name, string? displayName)
    {
        return new LottieMeta
        {
            LottieName = name,
            LottieDisplayName = displayName,
        };
    }

    public string ToJson()
    {
        return AppJson.Serialize(this);
    }

    public static LottieMeta? FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            return AppJson.Deserialize<LottieMeta>(json);
        }
        catch
        {
            return null;
        }
    }

    public static bool TryParse(string? json, out LottieMeta meta)
    {
        var parsed = FromJson(json);
        // The display name is optional, but a sticker without LottieName is treated as unparsed.
        if (parsed != null && !string.IsNullOrWhiteSpace(parsed.LottieName))
        {
            meta = parsed;
            return true;
        }

        meta = new LottieMeta();
        return false;
    }
}
