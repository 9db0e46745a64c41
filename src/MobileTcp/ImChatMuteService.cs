/*
 * Keeps the do-not-disturb flag per chat in ChatMutePreferences; the local flag is written first,
 * and only group chats are then reported to the server, whose failure is logged without undoing
 * the local change.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using PigeonChat.Utils;

namespace PigeonChat.MobileTcp
{
    /// <summary>单聊/群聊免打扰：本地持久化 + 群聊 HTTP 同步。</summary>
    public static class ImChatMuteService
    {
        public static bool IsMuted(string chatId) =>
            ChatMutePreferences.IsMuted(chatId);

        public static bool IsToneOpen(string chatId) =>
            ChatMutePreferences.IsToneOpen(chatId);

        /// <summary>
        /// Flips the current local flag and returns the new value even when the group HTTP call
        /// fails, since SetMutedAsync swallows those errors.
        /// </summary>
        public static async Task<bool> ToggleAsync(string chatId, bool isGroup, CancellationToken cancellationToken = default)
        {
            bool next = !IsMuted(chatId);
            await SetMutedAsync(chatId, next, isGroup, cancellationToken);
            return next;
        }

        public static async Task SetMutedAsync(string chatId, bool muted, bool isGroup, CancellationToken cancellationToken = default)
        {
            string id = chatId?.Trim();
            if (string.IsNullOrEmpty(id))
            {
                return;
            }

            ChatMutePreferences.SetMuted(id, muted);
            if (!isGroup)
            {
                MobileTcpDebugLoginService.LogStatic($"chat mute local peer={id}, muted={muted}");
                return;
            }

            try
            {
                // The mute state goes to the server as 1 or 0 together with the logged-in user id.
                bool ok = await ImHttpApi.MuteGroupAsync(muted ? 1 : 0, id, MobileTcpDebugLoginSettings.LoginUserId, cancellationToken);
                MobileTcpDebugLoginService.LogStatic($"chat mute group gid={id}, muted={muted}, httpOk={ok}");
            }
            catch (Exception ex)
            {
                MobileTcpDebugLoginService.LogStatic("chat mute group http failed gid=" + id + ": " + ex.Message);
            }
        }
    }
}
