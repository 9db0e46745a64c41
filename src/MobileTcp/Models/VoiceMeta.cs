/*
 * Reads and writes voice-message metadata. The stored content is either a JSON object with file
 * name, duration in milliseconds and file length, or a bare file name. Each Resolve method parses
 * the content through the private FromJson and falls back either to the raw text or to a duration
 * encoded in the file name. ResolveDurationSecForUi builds on ResolveDurationMs and never returns
 * less than one second.
 */
using System;
using System.Text.Json.Serialization;
using PigeonChat.Infrastructure;

namespace PigeonChat.MobileTcp.Models;

/// <summary>语音附件 JSON 元数据（与手机端 msg_content 一致）。</summary>
public sealed class VoiceMeta
{
    [JsonPropertyName("fileName")]
    public string? FileName { get; set; }

    [JsonPropertyName("duration")]
    public long DurationMs { get; set; }

    [JsonPropertyName("fileLength")]
    public long FileLength { get; set; }

    public string ToJson() =>
        AppJson.Serialize(this);

    public static VoiceMeta Create(string fileName, long durationMs, long fileLength) =>
        new() { FileName = fileName, DurationMs = durationMs, FileLength = fileLength };

    private static VoiceMeta? FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        // 与手机端 PreWorkHelper.getPlayVoice 一致：仅 JSON 对象走 JSONObject 分支
        var trimmed = json.Trim();
        // Anything not starting with { is treated as a bare file name, so skipping the parse here
        // is the normal path, not an error.
        if (!trimmed.StartsWith("{", StringComparison.Ordinal))
        {
            return null;
        }

        try
        {
            return AppJson.Deserialize<VoiceMeta>(trimmed);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>解析 msg_content：手机端 2002 历史为「JSON 对象或裸文件名字符串」。</summary>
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

        // Fallback: the whole trimmed content is the file name, including when the JSON parsed but
        // had a blank fileName.
        return msgContent.Trim();
    }

    public static long ResolveDurationMs(string? msgContent)
    {
        var meta = FromJson(msgContent);
        if (meta is not null && meta.DurationMs > 0)
        {
            return meta.DurationMs;
        }

        // Durations in file names resolve to whole seconds. For example, "1500_x.amr" gives 1 s,
        // which becomes 1000 ms.
        var fromName = GetDurationFromVoiceFileName(ResolveFileName(msgContent));
        return fromName > 0 ? fromName * 1000L : 0;
    }

    public static int ResolveDurationSecForUi(string? msgContent)
    {
        var durationMs = ResolveDurationMs(msgContent);
        if (durationMs > 0)
        {
            // Rounds up to whole seconds: 1001 ms gives 2 s and 500 ms gives 1 s.
            return Math.Max(1, (int)Math.Ceiling(durationMs / 1000.0));
        }

        // Reached only when ResolveDurationMs found no positive duration, including from the file
        // name, so the one-second floor applies.
        var fromNameSec = GetDurationFromVoiceFileName(ResolveFileName(msgContent));
        return Math.Max(1, fromNameSec);
    }

    /// <summary>
    /// Bare file names and non-positive lengths both give 0.
    /// </summary>
    public static long ResolveFileLength(string? msgContent)
    {
        var meta = FromJson(msgContent);
        return meta is null || meta.FileLength <= 0 ? 0 : meta.FileLength;
    }

    /// <summary>与手机端 PreWorkHelper.getDurationFromVoiceFileName 一致。</summary>
    public static int GetDurationFromVoiceFileName(string? voiceFileName)
    {
        if (string.IsNullOrWhiteSpace(voiceFileName))
        {
            return 0;
        }

        // A name without an underscore carries no duration.
        if (!voiceFileName.Contains('_'))
        {
            return 0;
        }

        var baseName = voiceFileName;
        // Strips any directory part with either slash; a trailing slash leaves the name unchanged.
        var slash = voiceFileName.LastIndexOfAny(['/', '\\']);
        if (slash >= 0 && slash < voiceFileName.Length - 1)
        {
            baseName = voiceFileName.Substring(slash + 1);
        }

        var parts = baseName.Split('_');
        string? durationStr = null;
        // There are two name layouts. If the first segment has 32 or more characters and contains
        // a hyphen, the duration is the second segment, so "<id>_4200_x" gives 4200. Otherwise the
        // first segment is read as the duration.
        if (parts.Length >= 2 && parts[0].Length >= 32 && parts[0].Contains('-', StringComparison.Ordinal))
        {
            durationStr = parts[1];
        }
        else if (parts.Length >= 1)
        {
            durationStr = parts[0];
        }

        if (!string.IsNullOrWhiteSpace(durationStr) && long.TryParse(durationStr, out var durationMs))
        {
            // The segment is in milliseconds and integer division truncates, so 4200 gives 4 s and
            // 999 gives 0 s. A non-numeric segment gives 0.
            return (int)(durationMs / 1000);
        }

        return 0;
    }
}
