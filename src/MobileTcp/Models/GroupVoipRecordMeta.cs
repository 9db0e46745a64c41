/*
 * Describes a group voice call record (who acted and a record type) as JSON and turns it into a
 * localized preview line. FromJson only accepts text that starts with a brace after trimming.
 * TryParse wraps it with a non-null fallback instance. FormatDisplayText picks the actor's name
 * and maps the record type to a localized string.
 */
using PigeonChat.Infrastructure;
using PigeonChat.Localization;
using System.Text.Json.Serialization;

namespace PigeonChat.MobileTcp.Models;

/// <summary>
/// Android 群语音结束提示类型（<c>PublicData.GroupVoipRecordType</c>）。
/// </summary>
public sealed class GroupVoipRecordMeta
{
    /// <summary>
    /// Record type codes. Values 4 to 9 have no constant, and any value not listed falls back to
    /// the call-ended text.
    /// </summary>
    public const int RecordTypeStarted = 0;
    public const int RecordTypeNoResponse = 1;
    public const int RecordTypeRejected = 2;
    public const int RecordTypeBusy = 3;
    public const int RecordTypeEnded = 10;

    [JsonPropertyName("recordNickname")]
    public string? RecordNickname { get; set; }

    [JsonPropertyName("recordUserId")]
    public string? RecordUserId { get; set; }

    [JsonPropertyName("recordType")]
    public int RecordType { get; set; }

    public string ToJson()
    {
        return AppJson.Serialize(this);
    }

    public static GroupVoipRecordMeta? FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        var trimmed = json.Trim();
        // Rejects plain text early, so non-JSON bodies return null without reaching the
        // deserializer.
        if (!trimmed.StartsWith('{'))
        {
            return null;
        }

        try
        {
            return AppJson.Deserialize<GroupVoipRecordMeta>(trimmed);
        }
        catch
        {
            return null;
        }
    }

    public static bool TryParse(string? json, out GroupVoipRecordMeta meta)
    {
        var parsed = FromJson(json);
        if (parsed != null)
        {
            meta = parsed;
            return true;
        }

        // On failure meta is a fresh empty instance, never null, so callers can read it but must
        // check the return value.
        meta = new GroupVoipRecordMeta();
        return false;
    }

    public static string FormatDisplayText(string? json, string? localUserId)
    {
        return FormatDisplayText(FromJson(json), localUserId);
    }

    public static string FormatDisplayText(GroupVoipRecordMeta? meta, string? localUserId)
    {
        if (meta == null)
        {
            // A missing or unparseable record still produces the generic call-ended text rather
            // than an empty string.
            return L10n.S("Preview_GroupCallEnded");
        }

        // The local user's own id shows the localized "me" string; otherwise the nickname is used,
        // then the raw user id. Example: localUserId "u1" with RecordUserId "u1" gives the "me"
        // text, while RecordUserId "u2" with a blank nickname gives "u2". A blank localUserId
        // never matches.
        var actor = !string.IsNullOrWhiteSpace(localUserId) &&
                    string.Equals(meta.RecordUserId, localUserId, System.StringComparison.Ordinal)
            ? L10n.S("Main_Me")
            : string.IsNullOrWhiteSpace(meta.RecordNickname)
                ? meta.RecordUserId
                : meta.RecordNickname;
        if (string.IsNullOrWhiteSpace(actor))
        {
            // Used when both nickname and id are blank, so the formatted text always has an actor.
            actor = L10n.S("AutoClear_PeerFallback");
        }

        return meta.RecordType switch
        {
            RecordTypeStarted => L10n.F("Preview_GroupCallStarted", actor),
            RecordTypeNoResponse => L10n.F("Preview_GroupCallMissed", actor),
            RecordTypeRejected => L10n.F("Preview_GroupCallRejected", actor),
            RecordTypeBusy => L10n.F("Preview_GroupCallBusy", actor),
            RecordTypeEnded => L10n.S("Preview_GroupCallEnded"),
            _ => L10n.S("Preview_GroupCallEnded"),
        };
    }
}
