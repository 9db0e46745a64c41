/*
 * Builds, parses and applies read receipts for a chat session. In this code Type 0 marks outgoing
 * messages and Type 1 incoming ones, and read-receipt messages are left out of outgoing handling.
 * For sending, the newest timestamp among incoming messages is used. A received receipt is
 * converted to milliseconds and applied to outgoing messages: those at or before the receipt time
 * are marked read, and so is the latest one if it falls within a one-day slack.
 * NormalizeOutgoingReadStatus then marks every earlier outgoing message as read.
 */
using System.Text.Json.Nodes;
using PigeonChat.Infrastructure;
using PigeonChat.Models;

namespace PigeonChat.MobileTcp;

public static class ChatReadReceiptService
{
    /// <summary>
    /// 发信本地时钟可能与已读回执时间戳存在偏差，会话中最晚一条发信在此范围内仍需标记已读。
    /// </summary>
    public const long OutgoingTimestampSlackMs = 86_400_000;

    public static string BuildReadReceiptPayload(long readTimestampMs, string beReadId, int chatType)
    {
        // Output uses the key readTimeStamp. TryParseReadReceipt accepts either readTimeStamp or
        // readTimestamp when reading.
        return AppJson.Serialize(new
        {
            readTimeStamp = readTimestampMs,
            beReadId,
            chatType
        });
    }

    public static string BuildSessionKey(string sessionId, bool isSingleChat)
    {
        // Single chats get the prefix f: and all others g:, so the same id gives distinct keys,
        // for example f:42 and g:42.
        return isSingleChat ? $"f:{sessionId}" : $"g:{sessionId}";
    }

    /// <summary>
    /// 回执时间戳取「已同步完成的最新收信消息时间」，不用会话 unread 差值推断第几条为已读。
    /// </summary>
    public static long ResolveReadTimestamp(IEnumerable<Message> messages)
    {
        // A null sequence, or one without incoming messages, gives 0.
        if (messages == null)
        {
            return 0;
        }

        var incoming = messages
            .Where(static message => message.Type == 1)
            .ToList();
        if (incoming.Count == 0)
        {
            return 0;
        }

        // Incoming messages without a positive timestamp are ignored. If none has one, the current
        // UTC time in milliseconds is returned.
        var withTimestamp = incoming.Where(static message => message.DateMs > 0).ToList();
        if (withTimestamp.Count > 0)
        {
            return withTimestamp.Max(static message => message.DateMs);
        }

        return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }

    public static long TryParseReadTimestamp(string? plainText)
    {
        return TryParseReadReceipt(plainText).ReadTimestampMs;
    }

    public static string? TryParseBeReadId(string? plainText)
    {
        return TryParseReadReceipt(plainText).BeReadId;
    }

    public static ReadReceiptPayload TryParseReadReceipt(string? plainText)
    {
        if (string.IsNullOrWhiteSpace(plainText))
        {
            return default;
        }

        try
        {
            var json = AppJson.ParseObject(plainText);
            var timestamp = json.GetLongOrNull("readTimeStamp")
                ?? json.GetLongOrNull("readTimestamp")
                ?? 0;
            // Values below 10^12 are treated as seconds and scaled, so 1,234,567,890 becomes
            // 1,234,567,890,000. Larger values are kept as milliseconds.
            if (timestamp > 0 && timestamp < 1_000_000_000_000)
            {
                timestamp *= 1000;
            }

            return new ReadReceiptPayload
            {
                ReadTimestampMs = timestamp,
                BeReadId = json.GetString("beReadId"),
                ChatType = json.GetIntOrNull("chatType")
            };
        }
        catch
        {
            // Any parse failure yields the default struct: timestamp 0, with a null id and a null
            // chat type.
            return default;
        }
    }

    /// <summary>
    /// 对方已读回执语义：截至 readTimestampMs 的发信都已阅读，本条发信为会话中最晚一条时可同窗口判定。
    /// </summary>
    public static bool ShouldMarkOutgoingRead(
        Message message,
        long readTimestampMs,
        Message? lastOutgoing)
    {
        // Incoming messages, receipt messages and messages already marked read by the peer are
        // never changed here.
        if (message.Type != 0)
        {
            return false;
        }

        if (message.MsgType == MobileTcpConst.ChatMsgTypeReadReceipt)
        {
            return false;
        }

        if (message.ReadStatus == ChatMessageReadStatus.ReadByPeer)
        {
            return false;
        }

        // A message without a timestamp is marked read outright, as is any message sent at or
        // before the receipt time.
        if (message.DateMs <= 0 || message.DateMs <= readTimestampMs)
        {
            return true;
        }

        // Only the latest outgoing message gets the slack. It is marked if it is at most
        // 86,400,000 ms after the receipt time; for example, a receipt at 1,000 and a send at
        // 5,000 qualify. Other late messages are then caught by normalization.
        if (lastOutgoing != null
            && ReferenceEquals(message, lastOutgoing)
            && message.DateMs - readTimestampMs <= OutgoingTimestampSlackMs)
        {
            return true;
        }

        return false;
    }

    public static Message? FindLastOutgoingMessage(IEnumerable<Message> messages)
    {
        Message? last = null;
        foreach (var message in messages)
        {
            if (message.Type != 0 || message.MsgType == MobileTcpConst.ChatMsgTypeReadReceipt)
            {
                continue;
            }

            // Ties on DateMs go to the larger RowId, so exactly one message is chosen as latest.
            if (last == null
                || message.DateMs > last.DateMs
                || (message.DateMs == last.DateMs && message.RowId > last.RowId))
            {
                last = message;
            }
        }

        return last;
    }

    public static void ApplyOutgoingReadReceipt(IList<Message> messages, long readTimestampMs)
    {
        // The latest message is found once before the loop, so ShouldMarkOutgoingRead compares
        // each message by reference against the same object.
        var lastOutgoing = FindLastOutgoingMessage(messages);

        foreach (var message in messages)
        {
            if (ShouldMarkOutgoingRead(message, readTimestampMs, lastOutgoing))
            {
                message.ReadStatus = ChatMessageReadStatus.ReadByPeer;
            }
        }

        // Normalization runs after the marking pass so that older outgoing messages below the
        // newest read one also become read.
        NormalizeOutgoingReadStatus(messages);
    }

    /// <summary>
    /// 以已读发信中最晚的时间为界，此前未标已读的自己发出消息一律标为已读。
    /// </summary>
    public static void NormalizeOutgoingReadStatus(IEnumerable<Message> messages)
    {
        long maxReadDate = 0;
        foreach (var message in messages)
        {
            if (!IsOutgoingReadable(message) || message.ReadStatus != ChatMessageReadStatus.ReadByPeer)
            {
                continue;
            }

            if (message.DateMs > maxReadDate)
            {
                maxReadDate = message.DateMs;
            }
        }

        // If no read outgoing message has a positive timestamp, there is nothing to propagate.
        if (maxReadDate <= 0)
        {
            return;
        }

        foreach (var message in messages)
        {
            if (!IsOutgoingReadable(message) || message.ReadStatus == ChatMessageReadStatus.ReadByPeer)
            {
                continue;
            }

            // Messages without a positive timestamp are left unchanged in this pass.
            if (message.DateMs > 0 && message.DateMs <= maxReadDate)
            {
                message.ReadStatus = ChatMessageReadStatus.ReadByPeer;
            }
        }
    }

    private static bool IsOutgoingReadable(Message message)
    {
        return message.Type == 0 && message.MsgType != MobileTcpConst.ChatMsgTypeReadReceipt;
    }

    /// <summary>对方已读本机发出的消息（他人 UID = 回执发送者）。</summary>
    public static bool IsPeerReadReceipt(int messageType, string? accountUid, string? senderId)
    {
        // A peer receipt needs a non-blank sender that differs from the account. A self receipt
        // needs a sender equal to the account, which also holds when both are null.
        return messageType == MobileTcpConst.ChatMsgTypeReadReceipt
               && !string.IsNullOrWhiteSpace(senderId)
               && !string.Equals(accountUid, senderId, StringComparison.Ordinal);
    }

    /// <summary>本机其他设备同步的已读状态（发送者 = 本机 UID）。</summary>
    public static bool IsSelfReadReceipt(int messageType, string? accountUid, string? senderId)
    {
        return messageType == MobileTcpConst.ChatMsgTypeReadReceipt
               && string.Equals(accountUid, senderId, StringComparison.Ordinal);
    }

    /// <summary>
    /// A default instance means no receipt was parsed, with ReadTimestampMs equal to 0.
    /// </summary>
    public readonly struct ReadReceiptPayload
    {
        public long ReadTimestampMs { get; init; }

        public string? BeReadId { get; init; }

        public int? ChatType { get; init; }
    }
}
