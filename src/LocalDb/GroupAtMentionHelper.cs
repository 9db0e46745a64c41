/*
 * Checks each id in the at-list against the logged-in user id with PeerSessionIdHelper.Equals and
 * returns on the first match; a null or empty list, or no logged-in id, gives false.
 */
using PigeonChat.MobileTcp;

namespace PigeonChat.LocalDb;

/// <summary>群消息 at 列表是否含当前登录账号（会话行「有人@我」）。</summary>
public static class GroupAtMentionHelper
{
    public static bool IsAtMe(IReadOnlyList<string>? atUserIds)
    {
        var self = MobileTcpDebugLoginSettings.LoginUserId;
        if (atUserIds == null || atUserIds.Count == 0 || string.IsNullOrWhiteSpace(self))
            return false;

        foreach (var uid in atUserIds)
        {
            if (Services.PeerSessionIdHelper.Equals(uid, self))
                return true;
        }

        return false;
    }
}
