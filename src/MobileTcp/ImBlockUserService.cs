/*
 * Blocks or unblocks a peer by calling the server first and changing local data only after it
 * succeeds. SetBlockedAsync checks the peer, rejects the logged-in account itself, and passes
 * success to ApplyLocalBlock, which updates the friend row and, on a block, removes drafts,
 * history and alarms for friend and service chats before resetting in-memory session state and
 * mute.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using PigeonChat.LocalDb;
using PigeonChat.Localization;
using PigeonChat.Utils;

namespace PigeonChat.MobileTcp
{
    /// <summary>
    /// 拉黑/解除拉黑：先调用 HTTP 接口，成功后再更新本地好友表与会话数据。
    /// </summary>
    public static class ImBlockUserService
    {
        /// <summary>
        /// Returns false for a blank peer or when the server reports failure; blocking one's own
        /// account throws with a localized message instead.
        /// </summary>
        public static async Task<bool> SetBlockedAsync(string peerUid, bool blocked, CancellationToken cancellationToken = default)
        {
            string peer = peerUid?.Trim();
            if (string.IsNullOrEmpty(peer))
            {
                return false;
            }

            string accountUid = MobileTcpDebugLoginSettings.LoginUserId;
            if (string.Equals(peer, accountUid, StringComparison.Ordinal))
            {
                throw new InvalidOperationException(L10n.S("TcpErr_CannotBlockSelf"));
            }

            string token = MobileTcpDebugLoginSettings.LoginToken;
            bool ok = await ImHttpApi.BlockUserAsync(accountUid, peer, blocked ? 1 : 0, token, cancellationToken);
            if (!ok)
            {
                return false;
            }

            ApplyLocalBlock(accountUid, peer, blocked);
            return true;
        }

        /// <summary>HTTP 成功后的本地收尾；仅在已登录账号库时写入。</summary>
        public static void ApplyLocalBlock(string accountUid, string peerUid, bool blocked)
        {
            // With no initialized database key or blank ids, nothing at all changes, the in-memory
            // trackers included.
            if (!DatabaseKeyManager.IsInitialized || string.IsNullOrWhiteSpace(accountUid) || string.IsNullOrWhiteSpace(peerUid))
            {
                return;
            }

            try
            {
                using LocalDbContext ctx = LocalDbContext.Open(accountUid);
                FriendRepository.UpdateBlock(ctx.Connection, accountUid, peerUid, blocked ? 1 : 0);
                // Unblocking returns here, so only the friend row changes and the in-memory state
                // below is left as is.
                if (!blocked)
                {
                    MobileTcpDebugLoginService.LogStatic($"unblock local ok peer={peerUid}");
                    return;
                }

                // Both FriendChat and Service conversation kinds for the peer are cleared: drafts,
                // message history, then alarms.
                ConversationRepository.ClearEditDraft(ctx.Connection, accountUid, ConversationKind.FriendChat, peerUid);
                ConversationRepository.ClearEditDraft(ctx.Connection, accountUid, ConversationKind.Service, peerUid);
                ChatMessageRepository.DeleteFriendMessages(ctx.Connection, accountUid, peerUid);
                ConversationRepository.DeleteAlarm(ctx.Connection, accountUid, ConversationKind.FriendChat, peerUid);
                ConversationRepository.DeleteAlarm(ctx.Connection, accountUid, ConversationKind.Service, peerUid);
                MobileTcpDebugLoginService.LogStatic($"block local ok peer={peerUid}, history+alarms cleared");
            }
            catch (Exception ex)
            {
                MobileTcpDebugLoginService.LogStatic("block local apply failed: " + ex.Message);
            }

            // Reached after a successful block or after any local database failure, so in-memory
            // session state is reset even when the write throws.
            GuestChatSessionTracker.Clear(peerUid);
            HistorySyncUnreadTracker.ClearSession(HistorySyncSessionKind.Friend, peerUid);
            HistorySyncUnreadTracker.ClearSession(HistorySyncSessionKind.Service, peerUid);
            ChatMutePreferences.SetMuted(peerUid, false);
        }
    }
}
