/*
 * Temporary-session message body, the guest counterpart of the private body, using the guest chat
 * type and an optional sender nickname. CreatePayload sets a ValidTime about 100 years past the
 * server clock. FromJson returns null on blank or unparsable JSON and otherwise runs the base
 * class legacy forward mapping.
 */
using System.Text.Json.Serialization;
using PigeonChat.Infrastructure;

namespace PigeonChat.MobileTcp.Models;

/// <summary>临时会话消息体（CMD 1025）。</summary>
public sealed class MsgBody4Guest : MsgBodyRoot
{
    [JsonPropertyName("f")]
    public string? FromUserId { get; set; }

    [JsonPropertyName("t")]
    public string? ToUserId { get; set; }

    [JsonPropertyName("m")]
    public string? Message { get; set; }

    [JsonPropertyName("s")]
    [JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? SyncMessage { get; set; }

    [JsonPropertyName("cy")]
    public int ChatType { get; set; } = MobileTcpConst.ChatTypeGuestInt;

    [JsonPropertyName("nickName")]
    [JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? NickName { get; set; }

    [JsonPropertyName("ty")]
    public int MessageType { get; set; } = 0;

    [JsonPropertyName("vt")]
    [JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public long? ValidTime { get; set; }

    /// <summary>
    /// There is no text-only shortcut here, so callers always pass the message type explicitly.
    /// </summary>
    public static MsgBody4Guest CreatePayload(
        string fromUserId,
        string nickName,
        string toUserId,
        string message,
        int messageType)
    {
        // Uses the same 3,153,600,000,000 ms (100 × 365 days) offset as the private body, computed
        // in long arithmetic.
        var nowMs = ServerClock.NowMs();
        return new MsgBody4Guest
        {
            FromUserId = fromUserId,
            NickName = nickName,
            ToUserId = toUserId,
            Message = message,
            ChatType = MobileTcpConst.ChatTypeGuestInt,
            MessageType = messageType,
            ValidTime = nowMs + (24L * 60 * 60 * 1000 * 365 * 100)
        };
    }

    public string ToJson() => AppJson.Serialize(this);

    public static MsgBody4Guest? FromJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            var body = AppJson.Deserialize<MsgBody4Guest>(json);
            // Legacy forward keys are folded in before returning; exceptions give null.
            return FinalizeParse(body);
        }
        catch
        {
            return null;
        }
    }
}
