/*
 * JSON record of a finished voice or video call, giving the call type, the outcome and the talk
 * time in seconds, plus its conversion into localized text. Parsing accepts only object-shaped
 * JSON and returns null otherwise. TryParse wraps this and hands back a default instance on
 * failure. The bubble text names only the outcome, while the preview text puts the voice or video
 * title first and uses a different no-answer string.
 */
using System.Text.Json.Serialization;
using PigeonChat.Infrastructure;

namespace PigeonChat.MobileTcp.Models;

/// <summary>通话记录语音/视频消息体 JSON（1020，与手机语音视频记录一致）。</summary>
public sealed class VoipRecordMeta
{
    /// <summary>voipType：0 语音，1 视频（与 MobileFlutter CallAisle.voip_type 一致）。</summary>
    public const int VoipTypeVoice = 0;

    public const int VoipTypeVideo = 1;

    /// <summary>recordType：0 主叫取消，1 被叫拒绝，2 无人应答，3 通话时长（秒写入 duration）。</summary>
    public const int RecordTypeRequestCancel = 0;

    public const int RecordTypeRequestReject = 1;

    public const int RecordTypeCallingTimeout = 2;

    public const int RecordTypeChattingDuration = 3;

    /// <summary>
    /// Because of these defaults, a parsed object that lacks the keys reads as a video call with a
    /// talk duration of 0 seconds.
    /// </summary>
    [JsonPropertyName("voipType")]
    public int VoipType { get; set; } = VoipTypeVideo;

    [JsonPropertyName("recordType")]
    public int RecordType { get; set; } = RecordTypeChattingDuration;

    [JsonPropertyName("duration")]
    public int Duration { get; set; }

    public string ToJson() => AppJson.Serialize(this);

    public static VoipRecordMeta? FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        var trimmed = json.Trim();
        if (!trimmed.StartsWith('{'))
        {
            return null;
        }

        try
        {
            return AppJson.Deserialize<VoipRecordMeta>(trimmed);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// On false, meta is a new default instance (video call, duration record, 0 seconds), never
    /// null, so callers can read it without a null check.
    /// </summary>
    public static bool TryParse(string? json, out VoipRecordMeta meta)
    {
        var parsed = FromJson(json);
        if (parsed is not null)
        {
            meta = parsed;
            return true;
        }

        meta = new VoipRecordMeta();
        return false;
    }

    /// <summary>气泡正文（与 MobileFlutter VoipBody.getViewText 一致）。</summary>
    public static string FormatBubbleText(VoipRecordMeta? meta)
    {
        if (meta is null)
        {
            return Localization.L10n.S("Preview_Call");
        }

        // Record types outside 0 to 3 fall back to the generic call text.
        return meta.RecordType switch
        {
            RecordTypeRequestCancel => Localization.L10n.S("Preview_CallCancelled"),
            RecordTypeRequestReject => Localization.L10n.S("Preview_CallRejected"),
            RecordTypeCallingTimeout => Localization.L10n.S("Preview_CallNoAnswer"),
            RecordTypeChattingDuration => Localization.L10n.F("Preview_CallDurationFormat", FormatMmSs(meta.Duration)),
            _ => Localization.L10n.S("Preview_Call")
        };
    }

    /// <summary>会话预览纯文本（与 MobileFlutter LastMessageTypeUtils.voip 一致）。</summary>
    public static string FormatPreviewText(VoipRecordMeta? meta)
    {
        if (meta is null)
        {
            return Localization.L10n.S("Preview_Call");
        }

        // Any VoipType other than 1 counts as voice.
        var title = meta.VoipType == VoipTypeVideo ? Localization.L10n.S("Preview_CallVideo") : Localization.L10n.S("Preview_CallVoice");
        var suffix = meta.RecordType switch
        {
            RecordTypeRequestCancel => Localization.L10n.S("Preview_CallCancelled"),
            RecordTypeRequestReject => Localization.L10n.S("Preview_CallRejected"),
            RecordTypeCallingTimeout => Localization.L10n.S("Preview_CallNoAnswerAlt"),
            RecordTypeChattingDuration => FormatMmSs(meta.Duration),
            _ => string.Empty
        };

        // Unknown record types give an empty suffix and just the title; otherwise title and suffix
        // are joined with a space.
        return string.IsNullOrEmpty(suffix) ? title : $"{title} {suffix}";
    }

    /// <summary>
    /// Minutes are neither padded nor capped, so 65 gives "1:05" and 3725 gives "62:05". Zero or a
    /// negative value gives "00:00".
    /// </summary>
    public static string FormatMmSs(int durationSec)
    {
        if (durationSec <= 0)
        {
            return "00:00";
        }

        var minutes = durationSec / 60;
        var seconds = durationSec % 60;
        return $"{minutes}:{seconds:D2}";
    }
}
