/*
 * Private-chat message body that is serialized to and from compact JSON with one- or two-letter
 * keys. The factories fill in sender, recipient, payload and type, and set an expiry far in the
 * future from the server clock. FromJson returns null on blank or unparsable input. Otherwise the
 * base class maps legacy forward keys before the body is returned.
 */
using System.Text.Json.Serialization;
using PigeonChat.Infrastructure;

namespace PigeonChat.MobileTcp.Models;

/// <summary>1v1 私聊文本消息体（CMD 1020 / RES 2020）。</summary>
public sealed class MsgBody4Friend : MsgBodyRoot
{
    [JsonPropertyName("f")]
    public string? FromUserId { get; set; }

    [JsonPropertyName("t")]
    public string? ToUserId { get; set; }

    [JsonPropertyName("m")]
    public string? Message { get; set; }

    /// <summary>
    /// Left out of the output when null, so bodies built by the factories carry no s key unless it
    /// is set afterward.
    /// </summary>
    [JsonPropertyName("s")]
    [JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? SyncMessage { get; set; }

    [JsonPropertyName("cy")]
    public int ChatType { get; set; } = MobileTcpConst.ChatTypeFriendInt;

    [JsonPropertyName("ty")]
    public int MessageType { get; set; } = 0;

    [JsonPropertyName("vt")]
    [JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public long? ValidTime { get; set; }

    /// <summary>
    /// Text messages use the text message type; every other kind goes through CreatePayload with
    /// its own type.
    /// </summary>
    public static MsgBody4Friend CreateText(string fromUserId, string toUserId, string plainText) =>
        CreatePayload(fromUserId, toUserId, plainText, MobileTcpConst.MsgTypeText);

    public static MsgBody4Friend CreatePayload(
        string fromUserId,
        string toUserId,
        string message,
        int messageType)
    {
        // The offset is 24·60·60·1000·365·100 = 3,153,600,000,000 ms, which is 100 years of 365
        // days. The 24L makes the whole product long so it does not overflow int.
        var nowMs = ServerClock.NowMs();
        return new MsgBody4Friend
        {
            FromUserId = fromUserId,
            ToUserId = toUserId,
            Message = message,
            ChatType = MobileTcpConst.ChatTypeFriendInt,
            MessageType = messageType,
            ValidTime = nowMs + (24L * 60 * 60 * 1000 * 365 * 100)
        };
    }

    public string ToJson() => AppJson.Serialize(this);

    public static MsgBody4Friend? FromJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        // Any exception during parsing or legacy mapping is turned into null instead of reaching
        // the caller.
        try
        {
            var body = AppJson.Deserialize<MsgBody4Friend>(json);
            // FinalizeParse copies camelCase forward keys captured in ExtensionData onto the
            // snake_case forward properties, then clears ExtensionData.
            return FinalizeParse(body);
        }
        catch
        {
            return null;
        }
    }
}
