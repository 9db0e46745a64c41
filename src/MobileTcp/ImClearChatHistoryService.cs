/*
 * Clears one-to-one and group chat history, either in the local database only or by first sending
 * a type 93 clear message through the friend, guest or group chat service. The local delete runs
 * only after that send succeeds. The Apply methods handle a clear that arrives from the other
 * side. They delete the stored messages and, when a server timestamp is given, refresh the
 * conversation preview time. Every entry point trims its id, returns early on a blank one and
 * scopes work to the logged-in account's uid.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using PigeonChat.Infrastructure;
using PigeonChat.LocalDb;
using PigeonChat.Localization;
using PigeonChat.Utils;

namespace PigeonChat.MobileTcp;

/// <summary>
/// 单聊清空聊天记录（type=93）。
/// </summary>
public static class ImClearChatHistoryService
{
    /// <summary>仅清空本地聊天记录（保留会话列表）。</summary>
    public static int ClearLocal(string peerUid)
    {
        // Trimming first means an id of only spaces counts as blank, and the method deletes
        // nothing and returns 0.
        var peer = peerUid?.Trim();
        if (string.IsNullOrEmpty(peer))
        {
            return 0;
        }

        var accountUid = MobileTcpDebugLoginSettings.LoginUserId;
        // Only message rows for this peer are removed. The method returns the count the database
        // reports, so the caller can tell whether anything was cleared.
        var deleted = LocalDbService.DeleteFriendConversationMessages(accountUid, peer);
        MobileTcpDebugLoginService.LogStatic(
            $"clear chat history local peer={peer}, deleted={deleted}");
        return deleted;
    }

    /// <summary>清空本地群聊消息（保留群会话条目）。</summary>
    public static int ClearLocalGroup(string groupId)
    {
        // The guard and return value work the same as in ClearLocal, but they apply to the group
        // message table.
        var gid = groupId?.Trim();
        if (string.IsNullOrEmpty(gid))
        {
            return 0;
        }

        var accountUid = MobileTcpDebugLoginSettings.LoginUserId;
        var deleted = LocalDbService.DeleteGroupConversationMessages(accountUid, gid);
        MobileTcpDebugLoginService.LogStatic(
            $"clear group chat history local gid={gid}, deleted={deleted}");
        return deleted;
    }

    /// <summary>
    /// 双方清空（MT93 tp=1），成功后清空本地。
    /// </summary>
    public static async Task<(bool Ok, string? ErrorMessage)> ClearForBothAsync(
        string peerUid,
        string? peerDisplayName = null,
        string? senderNickName = null,
        CancellationToken cancellationToken = default)
    {
        var peer = peerUid?.Trim();
        if (string.IsNullOrEmpty(peer))
        {
            // Input failures come back as a localized message rather than an exception, so the UI
            // can show the tuple's text directly.
            return (false, L10n.S("TcpErr_InvalidContact"));
        }

        var self = MobileTcpDebugLoginSettings.LoginUserId;
        // The comparison is ordinal and case-sensitive, so only an exact match with the logged-in
        // uid is refused.
        if (string.Equals(peer, self, StringComparison.Ordinal))
        {
            return (false, L10n.S("TcpErr_CannotClearSelf"));
        }

        // The payload is just the trimmed peer id serialized as JSON.
        var payload = AppJson.Serialize(peer);

        try
        {
            // The friend relation picks the channel: friends go through the friend chat service,
            // and everyone else goes through the guest service, which also takes the sender's
            // nickname.
            if (PeerRelationHelper.IsFriend(peer))
            {
                await ImFriendChatService.SendClearMessageAsync(peer, payload, cancellationToken)
                    .ConfigureAwait(false);
            }
            else
            {
                await ImGuestChatService.SendClearMessageAsync(
                        peer,
                        payload,
                        senderNickName,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic(
                $"clear chat history send ty=93 failed peer={peer}: {ex.Message}");
            // If the send throws, nothing local has been deleted yet, so both sides still hold the
            // history. The raw exception text is returned as the error.
            return (false, ex.Message);
        }

        // Local history is cleared only after a successful send, and its delete count is not used.
        ClearLocal(peer);
        MobileTcpDebugLoginService.LogStatic(
            $"clear chat history both ok peer={peer}, name={peerDisplayName ?? peer}");
        return (true, null);
    }

    /// <summary>群主一键清空（MT93），成员各自处理。</summary>
    public static async Task<(bool Ok, string? ErrorMessage)> ClearGroupForEveryoneAsync(
        string groupId,
        string senderDisplayName,
        CancellationToken cancellationToken = default)
    {
        var gid = groupId?.Trim();
        if (string.IsNullOrEmpty(gid))
        {
            return (false, L10n.S("TcpErr_InvalidGroup"));
        }

        var self = MobileTcpDebugLoginSettings.LoginUserId;
        // The owner check needs an open local database. If the database key is not initialized,
        // this block is skipped and the send goes ahead without it.
        if (DatabaseKeyManager.IsInitialized)
        {
            using var ctx = LocalDbContext.Open(self);
            if (!GroupRepository.IsGroupOwner(ctx.Connection, self, gid))
            {
                return (false, L10n.S("AutoClear_NoPermission"));
            }
        }

        var payload = AppJson.Serialize(gid);
        try
        {
            await ImGroupChatService.SendClearMessageAsync(
                    gid,
                    payload,
                    senderDisplayName,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic(
                $"clear group chat history send ty=93 failed gid={gid}: {ex.Message}");
            return (false, ex.Message);
        }

        // This runs only after the group message was sent. As with the one-to-one clear, a send
        // failure leaves local messages in place.
        ClearLocalGroup(gid);
        MobileTcpDebugLoginService.LogStatic($"clear group chat history everyone ok gid={gid}");
        return (true, null);
    }

    /// <summary>收到群聊（或接受者）type=93 清空通知。</summary>
    public static int ApplyIncomingGroupClear(string groupId, long serverTimestampMs)
    {
        var gid = groupId?.Trim();
        if (string.IsNullOrEmpty(gid))
        {
            return 0;
        }

        var accountUid = MobileTcpDebugLoginSettings.LoginUserId;
        // 清空通知未带群聊名称，勿重建会话标题；仅清消息并刷新预览时间。
        var deleted = LocalDbService.DeleteGroupConversationMessages(accountUid, gid);

        // A timestamp of 0 or less skips the preview refresh, but the messages are still deleted.
        if (serverTimestampMs > 0 && DatabaseKeyManager.IsInitialized)
        {
            try
            {
                using var ctx = LocalDbContext.Open(accountUid);
                // The server time becomes the conversation's last-active time. Passing a null
                // group name leaves the stored title alone.
                ConversationRepository.RefreshGroupChatLatestPreview(
                    ctx.Connection,
                    accountUid,
                    gid,
                    groupName: null,
                    lastActiveAtMs: serverTimestampMs);
            }
            catch (Exception ex)
            {
                // A failed refresh is only logged. The delete has already happened, and the count
                // is still returned.
                MobileTcpDebugLoginService.LogStatic(
                    $"incoming group clear preview refresh failed gid={gid}: {ex.Message}");
            }
        }

        MobileTcpDebugLoginService.LogStatic(
            $"incoming group clear gid={gid}, sm={serverTimestampMs}, deleted={deleted}");
        return deleted;
    }

    /// <summary>收到单聊 type=93 清空通知（对方发起的「清空双方」）。</summary>
    public static int ApplyIncomingFriendClear(string peerUid, long serverTimestampMs)
    {
        var peer = peerUid?.Trim();
        if (string.IsNullOrEmpty(peer))
        {
            return 0;
        }

        var accountUid = MobileTcpDebugLoginSettings.LoginUserId;
        // Unlike the outgoing clear, this call has no friend check or self check. Any non-blank
        // peer id sent by the notification has its messages deleted.
        var deleted = LocalDbService.DeleteFriendConversationMessages(accountUid, peer);

        if (serverTimestampMs > 0 && DatabaseKeyManager.IsInitialized)
        {
            try
            {
                using var ctx = LocalDbContext.Open(accountUid);
                // The name is null for the same reason as in the group case: the notice carries no
                // display name, so only the preview time moves.
                ConversationRepository.RefreshSingleChatLatestPreview(
                    ctx.Connection,
                    accountUid,
                    peer,
                    name: null,
                    lastActiveAtMs: serverTimestampMs);
            }
            catch (Exception ex)
            {
                MobileTcpDebugLoginService.LogStatic(
                    $"incoming friend clear preview refresh failed peer={peer}: {ex.Message}");
            }
        }

        MobileTcpDebugLoginService.LogStatic(
            $"incoming friend clear peer={peer}, sm={serverTimestampMs}, deleted={deleted}");
        return deleted;
    }
}
