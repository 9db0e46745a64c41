/*
 * Applies a message edit by overwriting the stored row in place, for edits made here and for edits
 * received as a command payload. ApplyLocalEdit writes to the friend or group table and updates
 * the matching UI message when a session list is given. It then rebuilds the conversation preview
 * from the new text, prefixed with the sender label in groups. TryApplyIncomingEdit parses the
 * payload and rejects it when the target fingerprint or the new text is blank, then takes the same
 * path.
 */
using System;
using System.Collections.Generic;
using PigeonChat.LocalDb;
using PigeonChat.Models;

namespace PigeonChat.MobileTcp;

/// <summary>消息编辑本地应用：覆盖原行。</summary>
public static class ChatMessageEditHelper
{
    /// <summary>
    /// Matches on FingerPrint only, unlike the delete and face-reply lookups, which also accept
    /// ParentFingerPrint for groups.
    /// </summary>
    public static Message? FindByFingerPrint(IList<Message> messages, string fingerPrint)
    {
        if (string.IsNullOrWhiteSpace(fingerPrint))
            return null;

        foreach (var m in messages)
        {
            if (string.Equals(m.FingerPrint, fingerPrint, StringComparison.Ordinal))
                return m;
        }

        return null;
    }

    /// <summary>仅更新 UI 对象（库已写入）。</summary>
    public static bool ApplyToUiMessage(Message message, string editedContent)
    {
        message.Content = editedContent;
        message.IsEdited = true;
        // Resets the message type to 0 and reapplies the payload with that type, so the bubble is
        // rebuilt from the edited content. The method always returns true.
        message.MsgType = 0;
        ChatMessageUiHelper.ApplyPayload(message, 0, editedContent, false);
        return true;
    }

    /// <param name="accountUid">数据库账号键（传 <see cref="ChatMessageMenuContext.DatabaseOwnerId"/>）。</param>
    /// <param name="uiMessages">为 null 时不更新当前会话 UI。</param>
    public static bool ApplyLocalEdit(
        string accountUid,
        string sessionId,
        bool isGroup,
        int alarmType,
        string fingerPrint,
        string editedContent,
        IList<Message>? uiMessages,
        string? groupSenderLabel = null)
    {
        if (string.IsNullOrWhiteSpace(sessionId) || string.IsNullOrWhiteSpace(fingerPrint))
            return false;

        var dbOk = isGroup
            ? LocalDbService.TryEditGroupMessage(accountUid, sessionId, fingerPrint, editedContent)
            : LocalDbService.TryEditFriendMessage(accountUid, sessionId, fingerPrint, editedContent);

        if (uiMessages != null)
        {
            var ui = FindByFingerPrint(uiMessages, fingerPrint);
            if (ui != null)
                ApplyToUiMessage(ui, editedContent);
        }

        var preview = isGroup && !string.IsNullOrWhiteSpace(groupSenderLabel)
            ? $"{groupSenderLabel}: {ImMessagePreviewHelper.BuildPreview(editedContent, 0)}"
            : ImMessagePreviewHelper.BuildPreview(editedContent, 0);

        // The preview is updated even when the database edit failed.
        LocalDbService.TryUpdateConversationPreviewForEdit(alarmType, sessionId, fingerPrint, preview, isGroup);

        MobileTcpDebugLoginService.LogStatic(
            $"chat edit applied session={sessionId}, isGroup={isGroup}, fp={fingerPrint}, dbOk={dbOk}");

        // Same success rule as the delete path: a supplied UI list counts as success even if the
        // database write failed.
        return dbOk || uiMessages != null;
    }

    public static bool TryApplyIncomingEdit(
        string accountUid,
        string sessionId,
        bool isGroup,
        int alarmType,
        string? plainPayload,
        IList<Message>? uiMessages,
        string? groupSenderLabel = null)
    {
        var payload = Models.EditMessageData.FromJson(plainPayload);
        if (payload is null || string.IsNullOrWhiteSpace(payload.FpForMessage)
            || string.IsNullOrWhiteSpace(payload.EditedContent))
        {
            return false;
        }

        return ApplyLocalEdit(
            accountUid,
            sessionId,
            isGroup,
            alarmType,
            payload.FpForMessage,
            payload.EditedContent,
            uiMessages,
            groupSenderLabel);
    }

    /// <summary>
    /// Chooses the friend or group table by isGroup.
    /// </summary>
    public static bool MessageExists(string accountUid, string sessionId, bool isGroup, string fingerPrint)
    {
        if (!isGroup)
            return LocalDbService.FriendMessageExists(accountUid, sessionId, fingerPrint);

        return LocalDbService.GroupMessageExists(accountUid, sessionId, fingerPrint);
    }
}
