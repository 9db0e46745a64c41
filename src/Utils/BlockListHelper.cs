/*
 * Answers whether the signed-in user has blocked a peer by opening the local database for the
 * current login and asking FriendRepository. A blank id, the local user, an uninitialized key
 * store, no login or any failure all answer false.
 */
using PigeonChat.LocalDb;
using PigeonChat.MobileTcp;

namespace PigeonChat.Utils;

/// <summary>通讯录屏蔽列表（本地 andHasBeenBlocked，供聊天页拦截发消息）。</summary>
public static class BlockListHelper
{
    public static bool IsBlocked(string? peerUid)
    {
        var peer = peerUid?.Trim();
        if (string.IsNullOrEmpty(peer) || PeerRelationHelper.IsLocalUser(peer))
            return false;
        if (!DatabaseKeyManager.IsInitialized)
            return false;

        try
        {
            var login = MobileTcpDebugLoginSettings.LoginUserId;
            if (string.IsNullOrWhiteSpace(login))
                return false;
            using var ctx = LocalDbContext.Open(login);
            return FriendRepository.IsBlocked(ctx.Connection, login, peer);
        }
        catch
        {
            return false;
        }
    }
}
