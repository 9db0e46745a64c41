/*
 * Defines the extraInfo payloads for peer actions: auto-clear timer settings, conversation
 * deletion, friend deletion, message edits and face replies. Each serializable payload pairs a
 * Create factory or constructor with ToJson, and FromJson returns null for blank input or for any
 * deserialization exception. DelConversationData also maps an incoming deletion to the local
 * session it affects, using the sender and local uids.
 */
using System.Text.Json.Serialization;
using PigeonChat.Infrastructure;

namespace PigeonChat.MobileTcp.Models;

/// <summary>自动清除消息 extraInfo。</summary>
public sealed class AutoClearMessageData
{
    [JsonPropertyName("autoClearMessageTime")]
    public int AutoClearMessageTime { get; set; }

    /// <summary>停止计时器 extraInfo 中的系统提示正文。</summary>
    [JsonPropertyName("notificationContent")]
    public string? NotificationContent { get; set; }

    public static AutoClearMessageData? FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            return AppJson.Deserialize<AutoClearMessageData>(json);
        }
        catch
        {
            return null;
        }
    }
}

public sealed class DelConversationData
{
    [JsonPropertyName("alarmId")]
    public string? AlarmId { get; set; }

    [JsonPropertyName("alarmType")]
    public int AlarmType { get; set; }

    /// <summary>对方可见消息截止时间，毫秒。</summary>
    [JsonPropertyName("delTimeStamp")]
    public long DelTimeStamp { get; set; }

    /// <summary>1=私聊同时删除本端与对方会话（本端为对方 uid）。</summary>
    [JsonPropertyName("includeOtherSide")]
    public int IncludeOtherSide { get; set; }

    /// <summary>
    /// includeOtherSide defaults to 0, so the two-sided behaviour in ResolveLocalSessionId applies
    /// only when a caller passes 1.
    /// </summary>
    public static DelConversationData Create(string alarmId, int alarmType, long delTimeStampMs, int includeOtherSide = 0) =>
        new()
        {
            AlarmId = alarmId,
            AlarmType = alarmType,
            DelTimeStamp = delTimeStampMs,
            IncludeOtherSide = includeOtherSide
        };

    /// <summary>解析远端删除会话的本地 SessionId（私聊对方删我时为 fromUid）。</summary>
    public string? ResolveLocalSessionId(string? senderUid, string? localUid)
    {
        // An AlarmType of 10 is handled like MobileTcpConst.AlarmTypeGroupChat, and that type and
        // every other type that is neither friend nor guest chat return AlarmId unchanged.
        switch (AlarmType is 10 ? MobileTcpConst.AlarmTypeGroupChat : AlarmType)
        {
            case MobileTcpConst.AlarmTypeFriendChat:
            case MobileTcpConst.AlarmTypeGuestChat:
                // With IncludeOtherSide set to 1, a sender that differs from the local user keys
                // the session by the sender: a friend type with sender "u2" and local "u1" gives
                // "u2". If either uid is empty or they match, AlarmId is used.
                if (IncludeOtherSide == 1)
                {
                    if (!string.IsNullOrEmpty(senderUid) && !string.IsNullOrEmpty(localUid) &&
                        !string.Equals(senderUid, localUid, StringComparison.Ordinal))
                    {
                        return senderUid;
                    }

                    return AlarmId;
                }

                // Without IncludeOtherSide, only a deletion whose sender equals the local uid maps
                // to AlarmId. A different sender, or an empty uid, returns null.
                if (!string.IsNullOrEmpty(senderUid) && !string.IsNullOrEmpty(localUid) &&
                    string.Equals(senderUid, localUid, StringComparison.Ordinal))
                {
                    return AlarmId;
                }

                return null;
            default:
                return AlarmId;
        }
    }

    public string ToJson() => AppJson.Serialize(this);

    public static DelConversationData? FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            return AppJson.Deserialize<DelConversationData>(json);
        }
        catch
        {
            return null;
        }
    }
}

public sealed class DelFriendData
{
    [JsonPropertyName("friendId")]
    public string? FriendId { get; set; }

    [JsonPropertyName("delTimeStamp")]
    public long DelTimeStamp { get; set; }

    public static DelFriendData Create(string friendId, long delTimeStampMs) =>
        new() { FriendId = friendId, DelTimeStamp = delTimeStampMs };

    public string ToJson() => AppJson.Serialize(this);

    public static DelFriendData? FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            return AppJson.Deserialize<DelFriendData>(json);
        }
        catch
        {
            return null;
        }
    }
}

public sealed class EditMessageData
{
    [JsonPropertyName("editedContent")]
    public string? EditedContent { get; set; }

    [JsonPropertyName("nickName")]
    public string? NickName { get; set; }

    [JsonPropertyName("uid")]
    public string? Uid { get; set; }

    [JsonPropertyName("fpForMessage")]
    public string? FpForMessage { get; set; }

    public static EditMessageData Create(
        string? editedContent,
        string? nickName,
        string? uid,
        string? fpForMessage) =>
        new()
        {
            EditedContent = editedContent,
            NickName = nickName,
            Uid = uid,
            FpForMessage = fpForMessage
        };

    public string ToJson() => AppJson.Serialize(this);

    public static EditMessageData? FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            return AppJson.Deserialize<EditMessageData>(json);
        }
        catch
        {
            return null;
        }
    }
}

public sealed class FaceReplyRecord
{
    [JsonPropertyName("timestamp")]
    public long Timestamp { get; set; }

    [JsonPropertyName("faceName")]
    public string FaceName { get; set; } = string.Empty;

    /// <summary>
    /// The parameterless constructor serves the JSON deserializer. The other constructor keeps
    /// FaceName non-null by mapping null to empty.
    /// </summary>
    public FaceReplyRecord()
    {
    }

    public FaceReplyRecord(long timestamp, string faceName)
    {
        Timestamp = timestamp;
        FaceName = faceName ?? string.Empty;
    }
}
