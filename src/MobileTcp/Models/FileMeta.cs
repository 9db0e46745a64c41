/*
 * Models the file, video and voice metadata JSON in a message's extraInfo and derives display
 * values from it. Every resolver accepts either that JSON or a bare file name or path: FromJson
 * returns null for anything not starting with '{', and the caller then falls back to the raw text.
 * Duration comes from the JSON field when it is positive, and otherwise from a number embedded in
 * the file name. Sizes, durations and server path segments are then formatted for display.
 */
using System.Text.Json.Serialization;
using PigeonChat.Infrastructure;

namespace PigeonChat.MobileTcp.Models;

/// <summary>文件消息体 extraInfo。</summary>
public sealed class FileMeta
{
    [JsonPropertyName("fileName")]
    public string? FileName { get; set; }

    [JsonPropertyName("fileMd5")]
    public string? FileMd5 { get; set; }

    [JsonPropertyName("fileLength")]
    public long FileLength { get; set; }

    [JsonPropertyName("filePath")]
    public string? FilePath { get; set; }

    [JsonPropertyName("videoWidth")]
    public int VideoWidth { get; set; }

    [JsonPropertyName("videoHeight")]
    public int VideoHeight { get; set; }

    [JsonPropertyName("duration")]
    public long DurationMs { get; set; }

    public string ToJson() => AppJson.Serialize(this);

    public static FileMeta? FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        var text = json.Trim();
        if (!text.StartsWith("{", StringComparison.Ordinal))
        {
            return null;
        }

        try
        {
            return AppJson.Deserialize<FileMeta>(text);
        }
        catch
        {
            return null;
        }
    }

    public static bool TryParse(string? json, out FileMeta? meta)
    {
        var parsed = FromJson(json);
        // Success also requires a non-blank FileName, so JSON without one counts as a failure and
        // meta is set to an empty instance.
        if (parsed is not null && !string.IsNullOrWhiteSpace(parsed.FileName))
        {
            meta = parsed;
            return true;
        }

        meta = new FileMeta();
        return false;
    }

    public static string? ResolveFileName(string? msgContent)
    {
        if (string.IsNullOrWhiteSpace(msgContent))
        {
            return null;
        }

        var meta = FromJson(msgContent);
        if (meta is not null && !string.IsNullOrWhiteSpace(meta.FileName))
        {
            return meta.FileName.Trim();
        }

        // Non-JSON content comes back trimmed as the name; JSON without a file name also lands
        // here and returns its own trimmed JSON text.
        return msgContent.Trim();
    }

    /// <summary>JSON 中 <c>duration</c> 优先；否则从文件名解析。</summary>
    public static long ResolveDurationMs(string? msgContent)
    {
        if (string.IsNullOrWhiteSpace(msgContent))
        {
            return 0;
        }

        var meta = FromJson(msgContent);
        if (meta is not null)
        {
            if (meta.DurationMs > 0)
            {
                return meta.DurationMs;
            }

            // A JSON body with a non-positive duration falls back to parsing its FileName, not the
            // whole JSON text.
            return ResolveDurationMsFromFileName(meta.FileName);
        }

        return ResolveDurationMsFromFileName(msgContent);
    }

    public static long ResolveDurationMsFromFileName(string? videoFileName)
    {
        if (string.IsNullOrWhiteSpace(videoFileName) || !videoFileName.Contains('_'))
        {
            return 0;
        }

        var fileName = videoFileName;
        // Only the segment after the last '/' is parsed; a trailing slash leaves the whole string
        // in place.
        var slash = videoFileName.LastIndexOf('/');
        if (slash >= 0 && slash < videoFileName.Length - 1)
        {
            fileName = videoFileName[(slash + 1)..];
        }

        string? durationSec = null;
        var parts = fileName.Split('_');
        // For "a/12_voice.amr" the first segment "12" is parsed as 12. A first segment of 32 or
        // more characters containing '-' is skipped, so "<36-char id>_15_x.mp4" parses "15". A
        // non-numeric segment yields 0.
        if (parts.Length >= 2 && parts[0].Length >= 32 && parts[0].Contains('-'))
        {
            durationSec = parts[1];
        }
        else if (parts.Length >= 1)
        {
            durationSec = parts[0];
        }

        if (string.IsNullOrEmpty(durationSec))
        {
            return 0;
        }

        return long.TryParse(durationSec, out var value) ? value : 0;
    }

    public static string FormatDurationText(long durationMs)
    {
        // Adding 500 rounds to the nearest second, and Max keeps at least one second. So 1499 ms
        // gives "0:00:01", 0 also gives "0:00:01", and 3725000 ms gives "1:02:05".
        var totalSec = (int)Math.Max(1, (durationMs + 500) / 1000);
        var hours = totalSec / 3600;
        var minutes = (totalSec % 3600) / 60;
        var seconds = totalSec % 60;
        return $"{hours}:{minutes:D2}:{seconds:D2}";
    }

    /// <summary>
    /// This returns null for non-JSON content or a missing md5.
    /// </summary>
    public static string? ResolveFileMd5(string? msgContent) =>
        FromJson(msgContent)?.FileMd5?.Trim();

    public static string? GetLocalFileNameFromPathSegment(string? pathSegment)
    {
        if (string.IsNullOrWhiteSpace(pathSegment))
        {
            return null;
        }

        var slash = pathSegment.LastIndexOf('/');
        // Returns the text after the last '/', which is empty for a trailing slash;
        // GetDisplayFileNameFromPathSegment then falls back to the trimmed segment.
        return slash >= 0 ? pathSegment[(slash + 1)..] : pathSegment;
    }

    /// <summary>用于聊天列表/搜索预览；服务端路径含 <c>uuid_原名</c> 时显示原名。</summary>
    public static string? GetDisplayFileNameFromPathSegment(string? pathSegment)
    {
        if (string.IsNullOrWhiteSpace(pathSegment))
        {
            return null;
        }

        var raw = GetLocalFileNameFromPathSegment(pathSegment);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return pathSegment.Trim();
        }

        // A 36-character prefix followed by '_' at index 36 is stripped, so "<36
        // chars>_report.pdf" becomes "report.pdf". Names of 37 characters or fewer are returned
        // whole.
        if (raw.Length > 37 && raw[36] == '_')
        {
            return raw[37..];
        }

        return raw;
    }

    public static string FormatFileSize(long bytes, int scale = 2)
    {
        if (bytes < 0)
        {
            bytes = 0;
        }

        // Thresholds step by 1024, and negative sizes count as 0. For example, 1023 gives "1023B"
        // and 1536 with the default scale gives "1.50KB".
        if (bytes < 1024)
        {
            return $"{bytes}B";
        }

        if (bytes < 1024 * 1024)
        {
            return $"{FormatSizeValue(bytes / 1024.0, scale)}KB";
        }

        if (bytes < 1024.0 * 1024 * 1024)
        {
            return $"{FormatSizeValue(bytes / (1024.0 * 1024), scale)}MB";
        }

        return $"{FormatSizeValue(bytes / (1024.0 * 1024 * 1024), scale)}GB";
    }

    private static string FormatSizeValue(double value, int scale)
    {
        // Scale is limited to 0–4 decimals. ToString uses the current culture, so the decimal
        // separator follows it.
        scale = Math.Clamp(scale, 0, 4);
        return value.ToString($"F{scale}");
    }
}
