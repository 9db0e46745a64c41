/*
 * Handles conversation-list actions for the logged-in account. Pinning and the read/unread flag
 * change only the local database. Deleting a conversation removes local data first, then sends a
 * type 95 delete message, optionally asking the other side to delete too. The incoming handler
 * parses such a message, works out the matching local session, and runs the same ApplyLocalDelete
 * cleanup. ApplyLocalDelete removes stored data and clears the per-session unread and guest
 * trackers.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using PigeonChat.LocalDb;
using PigeonChat.Localization;
using PigeonChat.MobileTcp.Models;

namespace PigeonChat.MobileTcp;

/// <summary>
/// 会话列表操作：置顶、已读/未读（仅本地）；删除会话（本地 + 可选 MT95）。
/// </summary>
public static class ImConversationActionService
{
    /// <summary>
    /// Returns false without writing when the id is blank or the alarm type is not friend, guest or
    /// group chat. True means the local flag was written.
    /// </summary>
    public static bool SetAlwaysTop(int alarmType, string dataId, bool alwaysTop)
    {
        var id = dataId?.Trim();
        if (string.IsNullOrEmpty(id) || !IsChatAlarmType(alarmType))
        {
            return false;
        }

        var accountUid = MobileTcpDebugLoginSettings.LoginUserId;
        LocalDbService.SetConversationAlwaysTop(accountUid, alarmType, id, alwaysTop);
        MobileTcpDebugLoginService.LogStatic(
            $"conversation always-top={(alwaysTop ? 1 : 0)} type={alarmType} id={id}");
        return true;
    }

    public static bool SetReadOrUnread(int alarmType, string dataId, bool hasRead)
    {
        var id = dataId?.Trim();
        if (string.IsNullOrEmpty(id) || !IsChatAlarmType(alarmType))
        {
            return false;
        }

        var accountUid = MobileTcpDebugLoginSettings.LoginUserId;
        // The flag is inverted relative to the argument: marking a conversation read stores 0 and
        // marking it unread stores 1.
        LocalDbService.SetConversationUnreadFlag(accountUid, alarmType, id, hasRead ? 0 : 1);
        MobileTcpDebugLoginService.LogStatic(
            $"conversation {(hasRead ? "read" : "unread")} type={alarmType} id={id}");
        return true;
    }

    /// <summary>删除会话（本地会话/消息/草稿）；includeOtherSide 为 1 时发 MT95。</summary>
    public static async Task<(bool Ok, string? ErrorMessage)> DeleteConversationAsync(
        int alarmType,
        string dataId,
        int includeOtherSide = 0,
        string? senderNickName = null,
        CancellationToken cancellationToken = default)
    {
        var id = dataId?.Trim();
        if (string.IsNullOrEmpty(id))
        {
            return (false, L10n.S("TcpErr_InvalidConversation"));
        }

        if (IsSystemDefineAlarm(alarmType))
        {
            return (false, L10n.S("Main_SystemConvCannotDelete"));
        }

        // Only friend and guest chats can ask the other side to delete. For any other type, a
        // request with 1 is reduced to 0 before the payload is built.
        if (includeOtherSide == 1 && alarmType is not (MobileTcpConst.AlarmTypeFriendChat or MobileTcpConst.AlarmTypeGuestChat))
        {
            includeOtherSide = 0;
        }

        // The local delete happens before the network send and is not rolled back. The
        // conversation is gone locally even if sending fails.
        ApplyLocalDelete(MobileTcpDebugLoginSettings.LoginUserId, alarmType, id);

        // The current UTC time in milliseconds is used as the alarm id carried in the payload.
        var alarmId = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var payload = DelConversationData.Create(id, alarmType, alarmId, includeOtherSide);

        try
        {
            await SendDelConversationAsync(alarmType, id, payload, senderNickName, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic(
                $"delete conversation send ty=95 failed type={alarmType} id={id}: {ex.Message}");
            // Ok stays true on a send failure because the local deletion already succeeded. The
            // message only reports that the notice was not delivered.
            return (true, ex.Message);
        }

        MobileTcpDebugLoginService.LogStatic(
            $"delete conversation ok type={alarmType} id={id} includeOther={includeOtherSide}");
        return (true, null);
    }

    /// <summary>收到对方/互通 MT95 后应用本地删除。</summary>
    public static bool TryHandleIncoming(
        string plainText,
        string fromUserId,
        out string sessionId,
        out int alarmType)
    {
        // These defaults are what callers see on every path except a successful local delete.
        sessionId = null!;
        alarmType = 0;

        var del = DelConversationData.FromJson(plainText);
        // False means the text was not a usable delete payload. Every other path returns true,
        // meaning the message was consumed even if nothing was deleted.
        if (del == null || string.IsNullOrWhiteSpace(del.AlarmId))
        {
            return false;
        }

        var accountUid = MobileTcpDebugLoginSettings.LoginUserId;
        // The local session id is resolved from the payload together with the sender and the
        // current account. A blank result means there is nothing to delete here.
        var resolved = del.ResolveLocalSessionId(fromUserId, accountUid);
        if (string.IsNullOrWhiteSpace(resolved))
        {
            return true;
        }

        // An incoming alarm type of 10 is treated as a group chat, so it is stored and cleaned
        // under the group chat type.
        var type = del.AlarmType == 10
            ? MobileTcpConst.AlarmTypeGroupChat
            : del.AlarmType;

        switch (type)
        {
            case MobileTcpConst.AlarmTypeFriendChat:
                ApplyLocalDelete(accountUid, type, resolved);
                break;
            case MobileTcpConst.AlarmTypeGuestChat:
                ApplyLocalDelete(accountUid, type, resolved);
                break;
            case MobileTcpConst.AlarmTypeGroupChat:
                ApplyLocalDelete(accountUid, type, resolved);
                break;
            default:
                // Unsupported types count as handled but delete nothing, and they leave sessionId
                // null and alarmType 0.
                return true;
        }

        // The out values are set only after a delete was applied, so callers can refresh just that
        // session.
        sessionId = resolved;
        alarmType = type;
        MobileTcpDebugLoginService.LogStatic(
            $"delete conversation incoming applied type={type} id={resolved}");
        return true;
    }

    private static async Task SendDelConversationAsync(
        int alarmType,
        string dataId,
        DelConversationData payload,
        string? senderNickName,
        CancellationToken cancellationToken)
    {
        var json = payload.ToJson();
        // Types other than friend, guest and group match no case, so nothing is sent and the call
        // completes normally.
        switch (alarmType)
        {
            case MobileTcpConst.AlarmTypeFriendChat:
                await ImFriendChatService.SendDelConversationAsync(dataId, json, cancellationToken)
                    .ConfigureAwait(false);
                break;
            case MobileTcpConst.AlarmTypeGuestChat:
                await ImGuestChatService.SendDelConversationAsync(
                        dataId,
                        json,
                        senderNickName,
                        cancellationToken)
                    .ConfigureAwait(false);
                break;
            case MobileTcpConst.AlarmTypeGroupChat:
                await ImGuestChatService.SendDelConversationAsync(
                        MobileTcpDebugLoginSettings.LoginUserId,
                        json,
                        senderNickName,
                        cancellationToken)
                    .ConfigureAwait(false);
                break;
        }
    }

    /// <summary>
    /// The database delete runs for every type. Tracker cleanup depends on the type, and each
    /// branch returns so only one kind of session is cleared.
    /// </summary>
    public static void ApplyLocalDelete(string accountUid, int alarmType, string dataId)
    {
        LocalDbService.DeleteConversationLocal(accountUid, alarmType, dataId);

        if (alarmType == MobileTcpConst.AlarmTypeGroupChat)
        {
            HistorySyncUnreadTracker.ClearSession(
                ImTalkType.Group,
                dataId);
            return;
        }

        if (alarmType == MobileTcpConst.AlarmTypeGuestChat)
        {
            HistorySyncUnreadTracker.ClearSession(
                HistorySyncSessionKind.Service,
                dataId);
            // Guest chats also drop their guest session tracking, which friend and group deletes
            // do not touch.
            GuestChatSessionTracker.Clear(dataId);
            return;
        }

        if (alarmType == MobileTcpConst.AlarmTypeFriendChat)
        {
            HistorySyncUnreadTracker.ClearSession(
                HistorySyncSessionKind.Friend,
                dataId);
        }
    }

    public static bool IsChatAlarmType(int alarmType)
        => alarmType == MobileTcpConst.AlarmTypeFriendChat
           || alarmType == MobileTcpConst.AlarmTypeGuestChat
           || alarmType == MobileTcpConst.AlarmTypeGroupChat;

    public static bool IsSystemDefineAlarm(int alarmType)
        => false;
}
