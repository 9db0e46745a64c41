/*
 * Keeps an in-memory map of friend online state, keyed by canonical uid, fed by a roster snapshot
 * and by TCP online and offline push packets. Every status change (SetLiveStatus, OfflineAll)
 * raises LiveStatusChanged after the lock is released, while seeding from the roster raises no
 * events. Push packets are also written to the local database, but only when the database is
 * initialized, debug login is enabled and a login user id is set. Readers such as IsOnline and
 * GetStatusBrush treat any untracked uid as offline.
 */
using System;
using System.Text.Json.Nodes;
using System.Collections.Generic;
using PigeonChat.Infrastructure;
using PigeonChat.MobileTcp.Models;
using PigeonChat.Services;
using System.Windows.Media;

namespace PigeonChat.MobileTcp;

/// <summary>
/// 在线状态（IM）处理：接收后端推送的 TYPE 1（上线）/ 2（下线）通知，
/// 并提供 UID -> 在线状态 的查询能力。
/// <para>
/// 使用模式：
/// 1) 登录 OK 后调 <see cref="SeedFromRoster"/> 把服务端给的 <c>liveStatus</c> 灌入；
/// 2) 收到 TYPE 1 / TYPE 2 包时走 <see cref="TryHandle"/>，UI 通过订阅
///    <see cref="LiveStatusChanged"/> 事件刷新头像上的绿点。
/// 本类只读取/存储服务端数据。
/// </para>
/// </summary>
public static class ImPresenceService
{
    /// <summary>离线。</summary>
    public const int LiveStatusOffline = 0;

    /// <summary>在线。</summary>
    public const int LiveStatusOnline = 1;

    /// <summary>在线状态变化事件，参数 (uid, newLiveStatus)。</summary>
    public static event Action<string, int>? LiveStatusChanged;

    /// <summary>
    /// Guards _statusByUid; events are always raised outside this lock so subscribers never run
    /// while holding it.
    /// </summary>
    private static readonly object _sync = new();
    /// <summary>
    /// Values are only ever 0 or 1: seeding, SetLiveStatus and OfflineAll all write one of the two
    /// constants.
    /// </summary>
    private static readonly Dictionary<string, int> _statusByUid = new(StringComparer.Ordinal);

    /// <summary>
    /// 处理自 TCP 接收到的在线状态相关包。
    /// 识别 typeU == 1（上线）/ 2（下线）。
    /// </summary>
    public static bool TryHandle(Protocal protocal)
    {
        // Both notification types return true even when no uid could be parsed, so the packet
        // counts as handled; only other types return false.
        if (protocal.Typeu == UserProtocalsType.Mt01OfOnlineNotification)
        {
            string? uid = ParseUid(protocal.DataContent, "onlineUid");
            if (!string.IsNullOrWhiteSpace(uid))
            {
                SetLiveStatus(uid!, LiveStatusOnline);
                // Persistence runs even when SetLiveStatus skipped an unchanged status, so the
                // database is written on every push.
                PersistLiveStatus(uid!, LiveStatusOnline);
            }

            return true;
        }

        if (protocal.Typeu == UserProtocalsType.Mt02OfOfflineNotification)
        {
            string? uid = ParseUid(protocal.DataContent, "offlineUid");
            if (!string.IsNullOrWhiteSpace(uid))
            {
                SetLiveStatus(uid!, LiveStatusOffline);
                PersistLiveStatus(uid!, LiveStatusOffline);
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// 将实时在线状态写回本地库。
    /// 库没初始化、调试登录未启用或当前账号为空时静默跳过。
    /// </summary>
    private static void PersistLiveStatus(string userUid, int liveStatus)
    {
        try
        {
            if (!PigeonChat.LocalDb.DatabaseKeyManager.IsInitialized || !MobileTcpDebugLoginSettings.Enabled)
                return;
            string loginUserId = MobileTcpDebugLoginSettings.LoginUserId;
            if (string.IsNullOrWhiteSpace(loginUserId))
                return;
            using var db = PigeonChat.LocalDb.LocalDbContext.Open(loginUserId);
            PigeonChat.LocalDb.FriendRepository.UpdateLiveStatus(
                db.Connection, loginUserId, userUid, liveStatus);
        }
        catch
        {
            //持久化失败不影响内存状态和事件广播。
        }
    }

    /// <summary>把目录条目里的 liveStatus 灌入跟踪字典。</summary>
    public static void SeedFromRoster(IEnumerable<ImRosterFriend> friends)
    {
        int total = 0, online = 0, preserved = 0;
        lock (_sync)
        {
            // Snapshot taken before Clear so an online state learned from a push can survive a
            // roster that reports 0; for example, uid A tracked as 1 and listed with liveStatus 0
            // stays 1 and preserved becomes 1.
            var previousStatusByUid = new Dictionary<string, int>(_statusByUid, StringComparer.Ordinal);
            // Uids missing from the new roster, or listed as non-friends, are dropped, and no
            // event is raised for them.
            _statusByUid.Clear();
            foreach (var f in friends)
            {
                string key = NormalizeUid(f.UserId);
                if (string.IsNullOrEmpty(key)) continue;
                //只跟踪好友条目
                if (f.IsFriend != 1) continue;
                bool directOnline = f.LiveStatus == LiveStatusOnline;
                int status = directOnline ? LiveStatusOnline : LiveStatusOffline;
                //服务端返回 0 时，如果之前已经确认该用户在线，则保留在线态。
                if (!directOnline
                    && previousStatusByUid.TryGetValue(key, out int previous)
                    && previous == LiveStatusOnline)
                {
                    status = LiveStatusOnline;
                    preserved++;
                }

                // A duplicate uid overwrites the earlier entry but is counted again in total.
                _statusByUid[key] = status;
                total++;
                if (status == LiveStatusOnline) online++;
            }
        }
        MobileTcpDebugLoginService.LogStatic($"presence seeded friends={total}, online={online}, preservedOnline={preserved}.");
    }

    /// <summary>把当前所有跟踪 uid 强制置 0 并触发事件。</summary>
    public static void OfflineAll()
    {
        List<string> uids;
        lock (_sync)
        {
            // Keys are copied so values can be changed while looping; an event is raised for every
            // tracked uid, including ones already offline.
            uids = new List<string>(_statusByUid.Keys);
            foreach (string? key in uids)
                _statusByUid[key] = LiveStatusOffline;
        }

        foreach (string uid in uids)
            Raise(uid, LiveStatusOffline);
    }

    /// <summary>是否在线。</summary>
    public static bool IsOnline(string? userUid)
    {
        string key = NormalizeUid(userUid);
        if (string.IsNullOrEmpty(key)) return false;
        lock (_sync)
        {
            return _statusByUid.TryGetValue(key, out int s) && s == LiveStatusOnline;
        }
    }

    /// <summary>获取实时状态（未跟踪返回 0 → 灰色）。</summary>
    public static int GetLiveStatus(string userUid)
    {
        // Untracked, blank and offline uids all give 0.
        return IsOnline(userUid) ? LiveStatusOnline : LiveStatusOffline;
    }

    /// <summary>
    /// 返回状态圆圈的画刷。
    /// 在线 = 绿（<see cref="Brushes.Green"/>）；
    /// 离线 = 灰（<see cref="Brushes.Gray"/>）；
    /// 非好友会话或 uid 为空 = 透明。
    /// </summary>
    public static System.Windows.Media.Brush GetStatusBrush(string? userUid, bool forFriendChat)
    {
        // A uid that is only whitespace is treated like null and gives a transparent brush.
        if (!forFriendChat || string.IsNullOrWhiteSpace(userUid))
            return System.Windows.Media.Brushes.Transparent;
        return IsOnline(userUid) ? System.Windows.Media.Brushes.Green : System.Windows.Media.Brushes.Gray;
    }

    public static void SetLiveStatus(string userUid, int liveStatus)
    {
        string key = NormalizeUid(userUid);
        if (string.IsNullOrEmpty(key)) return;
        // Any value other than 1, such as 2, is stored as offline.
        int normalized = liveStatus == LiveStatusOnline ? LiveStatusOnline : LiveStatusOffline;
        lock (_sync)
        {
            // An unchanged status returns early, so subscribers only see real transitions.
            if (_statusByUid.TryGetValue(key, out int current) && current == normalized)
                return;

            _statusByUid[key] = normalized;
        }
        // The event carries the normalized key, not the caller's original string.
        Raise(key, normalized);
    }

    private static void Raise(string uid, int status)
    {
        try
        {
            // Exceptions from handlers are swallowed; with several subscribers, one that throws
            // stops the handlers after it in the invocation list.
            LiveStatusChanged?.Invoke(uid, status);
        }
        catch
        {
        }
    }

    private static string NormalizeUid(string? userUid)
    {
        if (string.IsNullOrWhiteSpace(userUid)) return string.Empty;
        // Trimming before canonicalizing lets uids from the roster, from push packets and from the
        // UI match the same key.
        return PeerSessionIdHelper.Canonicalize(userUid.Trim());
    }

    private static string? ParseUid(string? dataContent, string jsonKey)
    {
        if (string.IsNullOrWhiteSpace(dataContent))
        {
            return null;
        }

        string trimmed = dataContent.Trim();
        try
        {
            // The JSON path is tried first; a non-blank value under jsonKey is returned trimmed.
            var obj = AppJson.TryParseObject(trimmed);
            string? uid = obj?.GetString(jsonKey);
            if (!string.IsNullOrWhiteSpace(uid))
            {
                return uid!.Trim();
            }
        }
        catch
        {
        }

        // Fallback for a plain-text body: "u42" with its quotes becomes u42. A body starting with
        // { or [ that lacks the key gives null.
        if (trimmed.Length > 0 && trimmed[0] != '{' && trimmed[0] != '[')
        {
            return trimmed.Trim('"');
        }

        return null;
    }
}
