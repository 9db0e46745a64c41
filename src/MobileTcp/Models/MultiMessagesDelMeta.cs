/*
 * Builds and reads the payload for deleting several messages at once, joining fingerprints into
 * one comma-separated string under fpsForMessages. Building and parsing both pass through
 * NormalizeFingerPrints, which trims, drops blanks and duplicates, and caps the list at ten.
 * ParseFingerPrintsFromCommandPayload falls back to a single fpForMessage key when the list key is
 * missing or blank. It returns an empty list, never null, when nothing usable is found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PigeonChat.Infrastructure;

namespace PigeonChat.MobileTcp.Models;

/// <summary>多选删除（CMD 3002）扩展字段 JSON，键名 fpsForMessages，与手机 IMClientManager.multiMessagesDel 一致。</summary>
public sealed class MultiMessagesDelMeta
{
    /// <summary>
    /// Upper bound on fingerprints kept by NormalizeFingerPrints, and so by every build and parse
    /// path here.
    /// </summary>
    public const int MaxFingerPrintCount = 10;

    [System.Text.Json.Serialization.JsonPropertyName("fpsForMessages")]
    public string? FpsForMessages { get; set; }

    public static MultiMessagesDelMeta FromFingerPrints(IEnumerable<string> fingerPrints)
    {
        var list = NormalizeFingerPrints(fingerPrints);
        return new MultiMessagesDelMeta
        {
            FpsForMessages = string.Join(",", list)
        };
    }

    public string ToJson() => AppJson.Serialize(this);

    public static MultiMessagesDelMeta? FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            return AppJson.Deserialize<MultiMessagesDelMeta>(json);
        }
        catch
        {
            return null;
        }
    }

    public IReadOnlyList<string> ParseFingerPrints()
    {
        // Split already trims pieces and drops empty ones. For example, " a, ,b,a" becomes
        // ["a","b","a"], which normalization reduces to ["a","b"].
        var raw = string.IsNullOrWhiteSpace(FpsForMessages)
            ? Array.Empty<string>()
            : FpsForMessages.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return NormalizeFingerPrints(raw);
    }

    /// <summary>解析 CMD 3002 payload；兼容单条 fpForMessage。</summary>
    public static IReadOnlyList<string> ParseFingerPrintsFromCommandPayload(string? payload)
    {
        var meta = FromJson(payload);
        if (meta is not null && !string.IsNullOrWhiteSpace(meta.FpsForMessages))
        {
            return meta.ParseFingerPrints();
        }

        // Reached when the payload had no usable list key; the payload is parsed again as a
        // generic object to look for the single-fingerprint form.
        if (string.IsNullOrWhiteSpace(payload))
        {
            return Array.Empty<string>();
        }

        try
        {
            // Any parse error is swallowed below and falls through to the empty result.
            var single = AppJson.ParseObject(payload).GetString("fpForMessage");
            if (!string.IsNullOrWhiteSpace(single))
            {
                return NormalizeFingerPrints(new[] { single });
            }
        }
        catch
        {
            // ignore
        }

        return Array.Empty<string>();
    }

    /// <summary>
    /// Keeps the first occurrence of each fingerprint in input order, comparing ordinally with a
    /// scan over the at most ten kept entries. Null items are skipped. With 12 distinct inputs,
    /// only the first 10 are kept.
    /// </summary>
    public static IReadOnlyList<string> NormalizeFingerPrints(IEnumerable<string> fingerPrints)
    {
        var list = new List<string>(MaxFingerPrintCount);
        foreach (var item in fingerPrints)
        {
            var trimmed = item?.Trim();
            if (string.IsNullOrWhiteSpace(trimmed) || list.Any(x => string.Equals(x, trimmed, StringComparison.Ordinal)))
            {
                continue;
            }

            list.Add(trimmed);
            if (list.Count >= MaxFingerPrintCount)
            {
                break;
            }
        }

        return list;
    }
}
