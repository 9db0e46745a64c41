/*
 * Deletes chat messages on this client, both for local deletes and for delete commands that arrive
 * from the other side. Messages are keyed by fingerprint: in groups the parent fingerprint is
 * preferred, in friend chats the plain fingerprint is used, and group lookups accept either field.
 * ApplyLocalSoftDelete normalizes the fingerprints, soft-deletes the matching rows in the local
 * database, removes them from the UI list and then marks any quote of them as unavailable.
 * TryApplyIncomingMultiDeletions parses a command payload and sends the result down the same path,
 * with remote media deletion turned on.
 */
using System;
using System.Collections.Generic;
using PigeonChat.Models;
using PigeonChat.LocalDb;
using PigeonChat.MobileTcp.Models;

namespace PigeonChat.MobileTcp;

/// <summary>客户端删聊天消息（64）：本人删、发出方群主群删、收件方接棒。</summary>
public static class ChatMessageDeleteHelper
{
    /// <summary>指纹约定：群 <c>parent-fp/ci</c>，好友 <c>fp</c>。</summary>
    public static string ResolveDeleteFingerPrint(Message message, bool isGroup)
    {
        if (isGroup && !string.IsNullOrWhiteSpace(message.ParentFingerPrint))
            return message.ParentFingerPrint!;

        return message.FingerPrint ?? string.Empty;
    }

    /// <summary>
    /// Decides whether the delete action is offered. System notification chats and failed sends are
    /// excluded, and any chat that is not a room is allowed. In a room, the owner may delete any
    /// message and other members only their own outgoing ones.
    /// </summary>
    public static bool CanDeleteForEveryone(Message message, ChatMessageMenuContext context)
    {
        if (context.IsSystemNotificationChat)
            return false;

        // 只有「失败」的消息灰掉「删除」菜单项。
        // SendStatus: 0=未发送(发送中/等待回执) 1=已发送 2=发送失败。
        if (message.SendStatus == ChatMessageSendStatus.SendFailed)
            return false;

        if (context.ChatType != MobileTcpConst.NormalChatTypeRoom)
            return true;

        if (context.IsGroupOwner)
            return true;

        // An outgoing message with no SenderId is treated as sent by the local user.
        return ChatMessageMenuRules.IsOutgoing(message)
               && (string.IsNullOrEmpty(message.SenderId)
                   || string.Equals(message.SenderId, context.LocalUserId, StringComparison.Ordinal));
    }

    /// <summary>
    /// 按 <see cref="ResolveDeleteFingerPrint"/> 的约定反查 UI 消息。
    /// 与 <see cref="ChatMessageFaceReplyHelper.FindTargetMessage"/> 同一套匹配规则。
    /// </summary>
    public static Message? FindByDeleteFingerPrint(IList<Message> messages, string fingerPrint, bool isGroup)
    {
        // A blank fingerprint never matches. Otherwise the first match in list order is returned.
        if (string.IsNullOrWhiteSpace(fingerPrint))
            return null;

        foreach (var m in messages)
        {
            if (isGroup
                ? (string.Equals(m.ParentFingerPrint, fingerPrint, StringComparison.Ordinal)
                   || string.Equals(m.FingerPrint, fingerPrint, StringComparison.Ordinal))
                : string.Equals(m.FingerPrint, fingerPrint, StringComparison.Ordinal))
                return m;
        }

        return null;
    }

    public static void RemoveFromUi(IList<Message> messages, IReadOnlyList<string> fingerPrints, bool isGroup)
    {
        if (messages.Count == 0 || fingerPrints.Count == 0)
            return;

        // Iterates backwards so that RemoveAt does not shift indices still to be visited. The
        // inner break stops once the row is gone.
        for (var i = messages.Count - 1; i >= 0; i--)
        {
            var m = messages[i];
            foreach (var fp in fingerPrints)
            {
                var match = isGroup
                    ? string.Equals(m.ParentFingerPrint, fp, StringComparison.Ordinal)
                      || string.Equals(m.FingerPrint, fp, StringComparison.Ordinal)
                    : string.Equals(m.FingerPrint, fp, StringComparison.Ordinal);
                if (!match)
                    continue;

                messages.RemoveAt(i);
                break;
            }
        }

        // Runs over the remaining rows, so any message that quoted a deleted one shows its quote
        // as unavailable, even when the quoted message was not in the list.
        MarkQuotesUnavailableInUi(messages, fingerPrints);
    }

    public static void MarkQuotesUnavailableInUi(IList<Message> messages, IReadOnlyList<string> deletedFingerPrints)
    {
        if (messages.Count == 0 || deletedFingerPrints.Count == 0)
            return;

        foreach (var m in messages)
        {
            if (string.IsNullOrWhiteSpace(m.QuoteFp))
                continue;

            foreach (var fp in deletedFingerPrints)
            {
                if (!string.Equals(m.QuoteFp, fp, StringComparison.Ordinal))
                    continue;

                m.QuoteStatus = ChatQuoteStatus.Unavailable;
                m.NotifyQuoteFieldsChanged();
                break;
            }
        }
    }

    /// <summary>本端删除：写库 + 清 UI。返回是否完全成功。</summary>
    public static bool ApplyLocalSoftDelete(
        string accountUid,
        string sessionId,
        bool isGroup,
        IReadOnlyList<string> fingerPrints,
        IList<Message>? uiMessages,
        bool deleteRemoteS3 = false)
    {
        // Normalization happens before the emptiness check, so input that normalizes to nothing
        // returns false without touching the database or the UI.
        var normalized = MultiMessagesDelMeta.NormalizeFingerPrints(fingerPrints);
        if (string.IsNullOrWhiteSpace(sessionId) || normalized.Count == 0)
            return false;

        var dbOk = LocalDbService.TrySoftDeleteMessages(
            accountUid,
            sessionId,
            isGroup,
            normalized,
            deleteRemoteS3);

        if (uiMessages != null)
            RemoveFromUi(uiMessages, normalized, isGroup);

        MobileTcpDebugLoginService.LogStatic(
            $"chat delete applied session={sessionId}, isGroup={isGroup}, fps={string.Join(",", normalized)}, " +
            $"dbOk={dbOk}, media={deleteRemoteS3}");

        // Counts as success when the database write worked or a UI list was supplied, so a failed
        // write with an open session still returns true.
        return dbOk || uiMessages != null;
    }

    public static bool TryApplyIncomingMultiDeletions(
        string accountUid,
        string sessionId,
        bool isGroup,
        string? plainPayload,
        IList<Message>? uiMessages)
    {
        var fps = MultiMessagesDelMeta.ParseFingerPrintsFromCommandPayload(plainPayload);
        if (fps.Count == 0)
            return false;

        // Incoming deletions also request removal of remote media, whereas local callers default
        // to false.
        return ApplyLocalSoftDelete(accountUid, sessionId, isGroup, fps, uiMessages, deleteRemoteS3: true);
    }
}
