/*
 * Group-chat message body with the same short JSON keys as the private body, where t carries the
 * group id and cy is the group chat type. It adds the sender nickname, a parent fingerprint and an
 * at-list of user ids. Its factories set no ValidTime, so vt is omitted when writing. Parsing
 * returns null on blank or malformed input and otherwise maps legacy forward keys through the base
 * class.
 */
using System.Text.Json.Serialization;
using PigeonChat.Infrastructure;

namespace PigeonChat.MobileTcp.Models;

/// <summary>群聊文本/媒体消息体（CMD 1021）。cy=2 群聊，发送 groupId 当作 t 字段。</summary>
public sealed class MsgBody4Group : MsgBodyRoot
{
    [JsonPropertyName("f")]
    public string? FromUserId { get; set; }

    [JsonPropertyName("t")]
    public string? ToGroupId { get; set; }

    [JsonPropertyName("m")]
    public string? Message { get; set; }

    [JsonPropertyName("s")]
    [JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? SyncMessage { get; set; }

    [JsonPropertyName("cy")]
    public int ChatType { get; set; } = MobileTcpConst.ChatTypeGroupInt; // 固定内容为2（群聊）

    [JsonPropertyName("nickName")]
    [JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? NickName { get; set; }

    [JsonPropertyName("ty")]
    public int MessageType { get; set; } = 0;

    /// <summary>
    /// Not set by the factories here; it is written only when assigned later or read from incoming
    /// JSON.
    /// </summary>
    [JsonPropertyName("parentFp")]
    [JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? ParentFingerPrint { get; set; }

    /// <summary>
    /// Written as a JSON array and omitted when null, which is what the factory stores for a
    /// missing or empty list.
    /// </summary>
    [JsonPropertyName("at")]
    [JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string[]? At { get; set; }

    [JsonPropertyName("vt")]
    [JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public long? ValidTime { get; set; }

    public static MsgBody4Group CreateText(
        string fromUserId,
        string nickName,
        string groupId,
        string plainText,
        string[]? atUserIds = null) =>
        CreatePayload(fromUserId, nickName, groupId, plainText, MobileTcpConst.MsgTypeText, atUserIds);

    /// <summary>
    /// An empty at-list is stored as null so no at key is written. For example, new string[0] gives
    /// At = null, while ["7"] is kept as given.
    /// </summary>
    public static MsgBody4Group CreatePayload(
        string fromUserId,
        string nickName,
        string groupId,
        string message,
        int messageType,
        string[]? atUserIds = null) =>
        new()
        {
            FromUserId = fromUserId,
            NickName = nickName,
            ToGroupId = groupId,
            Message = message,
            ChatType = MobileTcpConst.ChatTypeGroupInt,
            MessageType = messageType,
            At = atUserIds is { Length: > 0 } ? atUserIds : null
        };

    public string ToJson() => AppJson.Serialize(this);

    public static MsgBody4Group? FromJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            var body = AppJson.Deserialize<MsgBody4Group>(json);
            // Applies the same legacy forward-key mapping as the other bodies; failures fall to
            // the catch and yield null.
            return FinalizeParse(body);
        }
        catch
        {
            return null;
        }
    }
}
