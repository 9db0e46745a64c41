/*
 * Removes a friend relationship. It sends a type 96 delete notice over TCP, then removes the
 * relationship through HTTP, and cleans local data according to which of the two succeeded.
 * Incoming type 96 messages are turned into the peer whose local data must be removed.
 * ApplyLocalDelete is the shared cleanup for both paths: it removes friend and service
 * conversations, messages, drafts and unread state, and keeps the peer as a stranger.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using PigeonChat.Localization;
using PigeonChat.MobileTcp.Models;
using PigeonChat.Utils;

namespace PigeonChat.MobileTcp;

/// <summary>
/// 删除好友：先 MT96 通知对端删除本地会话/消息，再经 HTTP 解除服务端关系。
/// </summary>
public static class ImDeleteFriendService
{
    public static async Task<bool> DeleteAsync(
        string friendUserUid,
        CancellationToken cancellationToken = default)
    {
        var peerUid = friendUserUid?.Trim();
        if (string.IsNullOrEmpty(peerUid))
        {
            // A blank id returns false. Deleting oneself or a non-friend throws instead.
            return false;
        }

        var accountUid = MobileTcpDebugLoginSettings.LoginUserId;
        if (string.Equals(peerUid, accountUid, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(L10n.S("TcpErr_CannotDeleteSelf"));
        }

        if (!PeerRelationHelper.IsFriend(peerUid))
        {
            throw new InvalidOperationException(L10n.S("TcpErr_NotFriend"));
        }

        var delTs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var tcpOk = false;
        try
        {
            // A TCP failure is logged and does not stop the HTTP step. The tcpOk flag records the
            // outcome for the decisions that follow.
            await ImFriendChatService.SendDelFriendAsync(peerUid, peerUid, delTs, cancellationToken)
                .ConfigureAwait(false);
            tcpOk = true;
            MobileTcpDebugLoginService.LogStatic($"delete friend TCP notify ok peer={peerUid}, ts={delTs}");
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic($"delete friend TCP notify failed: {ex.Message}");
        }

        var token = MobileTcpDebugLoginSettings.LoginToken;
        if (!await ImHttpApi.DeleteFriendAsync(accountUid, peerUid, token, cancellationToken).ConfigureAwait(false))
        {
            // When HTTP fails but the peer was already told, local data is cleaned anyway so this
            // side matches what the peer will do. The call still returns false.
            if (tcpOk)
            {
                ApplyLocalDelete(accountUid, peerUid);
                MobileTcpDebugLoginService.LogStatic(
                    $"delete friend HTTP failed but TCP sent, local cleaned peer={peerUid}");
            }

            return false;
        }

        // When HTTP succeeds, local data is cleaned whether or not the TCP notice went out.
        ApplyLocalDelete(accountUid, peerUid);
        if (!tcpOk)
        {
            MobileTcpDebugLoginService.LogStatic(
                $"delete friend done locally but TCP notify failed — peer may not sync until next roster refresh. peer={peerUid}");
        }

        return true;
    }

    /// <summary>
    /// 处理收到的 MT96；删除本地并返回被删好友 uid（供 UI 刷新列表）。
    /// </summary>
    public static bool TryHandleIncoming(
        ImIncomingFriendMessage incoming,
        out string? removedPeerUid)
    {
        removedPeerUid = null;
        if (incoming.MessageType != MobileTcpConst.MsgTypeDeleteFriend)
        {
            // False means this was not a delete-friend message. True means it was consumed, even
            // when the payload could not be parsed.
            return false;
        }

        var del = DelFriendData.FromJson(incoming.PlainText);
        if (del == null || string.IsNullOrWhiteSpace(del.FriendId))
        {
            MobileTcpDebugLoginService.LogStatic("delete friend incoming parse failed.");
            return true;
        }

        var accountUid = MobileTcpDebugLoginSettings.LoginUserId;
        var removed = del.FriendId.Trim();
        var sender = incoming.FromUserId?.Trim();
        // The peer depends on who sent the message. For self S: a message from S removing P
        // (another device) gives P. A message from P removing S, or removing P itself, gives P. A
        // message from P removing Q gives an empty peer, which is ignored.
        var peerUid = (string.Equals(incoming.FromUserId, accountUid, StringComparison.Ordinal)
            ? removed
            : string.Equals(removed, accountUid, StringComparison.Ordinal)
              || string.Equals(removed, sender, StringComparison.Ordinal)
                ? sender
                : null) ?? string.Empty;

        if (string.IsNullOrWhiteSpace(peerUid) || string.Equals(peerUid, accountUid, StringComparison.Ordinal))
        {
            return true;
        }

        ApplyLocalDelete(accountUid, peerUid);
        removedPeerUid = peerUid;
        MobileTcpDebugLoginService.LogStatic($"delete friend incoming applied peer={peerUid}");
        return true;
    }

    public static void ApplyLocalDelete(string accountUid, string peerUid)
    {
        // The guest session tracker is cleared first, before the database check, so it is reset
        // even when no database is open.
        GuestChatSessionTracker.Clear(peerUid);

        if (!LocalDb.DatabaseKeyManager.IsInitialized)
        {
            return;
        }

        try
        {
            using var ctx = LocalDb.LocalDbContext.Open(accountUid);
            LocalDb.ConversationRepository.DeleteAlarm(ctx.Connection, accountUid, LocalDb.ConversationKind.FriendChat, peerUid);
            LocalDb.ConversationRepository.DeleteAlarm(ctx.Connection, accountUid, LocalDb.ConversationKind.Service, peerUid);
            LocalDb.ChatMessageRepository.DeleteFriendMessages(ctx.Connection, accountUid, peerUid);
            LocalDb.ConversationRepository.ClearEditDraft(ctx.Connection, accountUid, LocalDb.ConversationKind.FriendChat, peerUid);
            LocalDb.ConversationRepository.ClearEditDraft(ctx.Connection, accountUid, LocalDb.ConversationKind.Service, peerUid);
            // Stored conversations, messages and drafts are cleared under both the friend and the
            // service kinds. The friend record is kept as a stranger rather than removed
            // completely.
            LocalDb.FriendRepository.RemoveFriend(ctx.Connection, accountUid, peerUid, keepAsStranger: true);
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic($"delete friend local cleanup failed: {ex.Message}");
        }

        // Unread tracking is cleared for both kinds after the try, so it runs even when the
        // database cleanup failed and was only logged.
        LocalDb.HistorySyncUnreadTracker.ClearSession(
            LocalDb.HistorySyncSessionKind.Friend,
            peerUid);
        LocalDb.HistorySyncUnreadTracker.ClearSession(
            LocalDb.HistorySyncSessionKind.Service,
            peerUid);
    }
}
