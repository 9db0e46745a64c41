/*
 * Classifies a peer uid as the logged-in user, one of two fixed system accounts, a friend or a
 * guest, and decides whether a popup shows the guest flag. System-account checks canonicalize the
 * uid and compare it ordinally, while the local-user check compares trimmed uids against the debug
 * login settings' user id. Friend lookups open the owner's local database on each call, and any
 * missing prerequisite or exception counts as not a friend. IsGuest negates IsFriend, so such
 * peers come out as guests.
 */
using PigeonChat.LocalDb;
using PigeonChat.MobileTcp;
using PigeonChat.Services;

namespace PigeonChat.Utils;

public static class PeerRelationHelper
{
    /// <summary>系统管理员账号。</summary>
    public const string SystemAdminUid = "10000";

    /// <summary>消息通知系统账号。</summary>
    public const string SystemNotificationUid = "100000";

    public static bool IsSystemNotification(string? uid)
    {
        return string.Equals(PeerSessionIdHelper.Canonicalize(uid), SystemNotificationUid, StringComparison.Ordinal);
    }

    public static bool IsSystemAdmin(string? uid)
    {
        return string.Equals(PeerSessionIdHelper.Canonicalize(uid), SystemAdminUid, StringComparison.Ordinal);
    }

    public static bool IsSystemAccount(string? uid)
    {
        return IsSystemAdmin(uid) || IsSystemNotification(uid);
    }

    public static bool IsLocalUser(string? uid)
    {
        // An empty or missing login id means no uid counts as local, an empty uid included.
        var self = MobileTcpDebugLoginSettings.LoginUserId?.Trim();
        if (string.IsNullOrEmpty(self))
            return false;
        return string.Equals(uid?.Trim(), self, StringComparison.Ordinal);
    }

    public static bool IsFriend(string? peerUid)
    {
        var peer = peerUid?.Trim();
        // Local and system accounts are rejected before any database work.
        if (string.IsNullOrEmpty(peer) || IsLocalUser(peer) || IsSystemAccount(peer))
            return false;
        if (!DatabaseKeyManager.IsInitialized)
            return false;
        try
        {
            var owner = MobileTcpDebugLoginSettings.LoginUserId;
            if (string.IsNullOrWhiteSpace(owner))
                return false;
            // A fresh context is opened and disposed for every query, so each call costs one
            // database open.
            using var ctx = LocalDbContext.Open(owner);
            return FriendRepository.IsFriend(ctx.Connection, owner, peer);
        }
        catch
        {
            // Any failure while opening or querying is reported as not a friend.
            return false;
        }
    }

    public static bool IsGuest(string? peerUid)
    {
        if (string.IsNullOrWhiteSpace(peerUid))
            return false;
        if (IsLocalUser(peerUid) || IsSystemAccount(peerUid))
            return false;
        return !IsFriend(peerUid);
    }

    public static bool IsGuestChatAlarm(int alarmType) => alarmType == MobileTcpConst.AlarmTypeGuestChat;

    /// <summary>
    /// 弹窗「客」标识：仅服务端 alarm_type=8（陌生人临时聊天），系统账号不显示。
    /// </summary>
    public static bool ShowGuestFlag(int alarmType, string? dataId)
    {
        if (!IsGuestChatAlarm(alarmType))
            return false;

        // A guest-chat alarm whose dataId is either system uid still returns false.
        return !IsSystemAccount(dataId);
    }
}
