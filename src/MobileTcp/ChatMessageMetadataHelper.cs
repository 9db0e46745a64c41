/*
 * Stamps a message's type, send status and read status, which are always overwritten and default
 * to BeReceived and NotRead. Fingerprint and sender are written only when given non-blank values,
 * so existing values stay otherwise.
 */
using PigeonChat.Models;
using PigeonChat.MobileTcp.Models;

namespace PigeonChat.MobileTcp;

/// <summary>
/// 补齐 IMMessage 非 UI 元数据（msgType / typeu / fp）
/// </summary>
public static class ChatMessageMetadataHelper
{
    public static void Apply(
        Message message,
        int msgType,
        string fingerPrint = null,
        string senderId = null,
        int sendStatus = ChatMessageSendStatus.BeReceived,
        int readStatus = ChatMessageReadStatus.NotRead)
    {
        message.MsgType = msgType;
        if (!string.IsNullOrWhiteSpace(fingerPrint))
            message.FingerPrint = fingerPrint;
        if (!string.IsNullOrWhiteSpace(senderId))
            message.SenderId = senderId;
        message.SendStatus = sendStatus;
        message.ReadStatus = readStatus;
    }
}
