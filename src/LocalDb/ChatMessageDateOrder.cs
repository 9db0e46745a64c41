/*
 * Assigns each stored chat message a date that strictly increases within one account's
 * conversation. An in-memory high-water mark per conversation is kept under a single lock.
 * EnsureMonotonicForGroup and EnsureMonotonicForPeer look up that mark and read the latest stored
 * date from the database only when the cached mark is lower than the candidate. SeedFloor lets
 * callers raise a mark from dates they already loaded. Reset clears every mark along with other
 * process-wide caches.
 */
using System;
using System.Collections.Generic;
using PigeonChat.MobileTcp;

namespace PigeonChat.LocalDb
{
    /// <summary>
    /// 聊天消息写库时刻（对齐 Android <c>date</c> 列）：
    /// 同一 accountUid + 会话内单调递增。
    /// 会话高水位不跨会话传播；旧库列表顺序仍由各 Repository 的 ORDER BY date 保证。
    /// </summary>
    public static class ChatMessageDateOrder
    {
        /// <summary>
        /// Guards every read and write of SessionHighWater, including the database fallback inside
        /// EnsureMonotonic, so concurrent writers to one conversation never receive the same date.
        /// </summary>
        private static readonly object Gate = new();

        /// <summary>key = accountUid + "|g|" + groupId 或 accountUid + "|p|" + peerUid。</summary>
        private static readonly Dictionary<string, long> SessionHighWater = new(StringComparer.Ordinal);

        /// <summary>服务端 stamp 做候选；无效时取服务器时钟当前时刻。</summary>
        public static long ResolveIncomingCandidate(long serverTimestamp)
        {
            // Zero or negative server stamps count as missing, so the current server-clock time is
            // used as the candidate.
            if (serverTimestamp <= 0)
                return ServerClock.NowMs();
            return serverTimestamp;
        }

        public static long EnsureMonotonicForGroup(string accountUid, string groupId, long candidate)
            => EnsureMonotonic(
                BuildGroupKey(accountUid, groupId),
                candidate,
                () => LoadLatestGroupDate(accountUid, groupId));

        public static long EnsureMonotonicForPeer(string accountUid, string peerUid, long candidate)
            => EnsureMonotonic(
                BuildPeerKey(accountUid, peerUid),
                candidate,
                () => LoadLatestPeerDate(accountUid, peerUid));

        /// <summary>打开会话/加载后种下库内最后一条时间为下限（与 Android ChatPane 对齐）。</summary>
        public static void SeedFloor(string accountUid, string sessionId, bool isGroup, long dateMs)
        {
            // A non-positive date or a blank account or session is ignored, leaving the existing
            // floor unchanged.
            if (dateMs <= 0 || string.IsNullOrWhiteSpace(accountUid) || string.IsNullOrWhiteSpace(sessionId))
                return;

            var key = isGroup ? BuildGroupKey(accountUid, sessionId) : BuildPeerKey(accountUid, sessionId);
            lock (Gate)
            {
                // A seed only raises the floor; seeding an older date never lowers it.
                if (!SessionHighWater.TryGetValue(key, out var prev) || dateMs > prev)
                    SessionHighWater[key] = dateMs;
            }
        }

        /// <summary>重新登录或库重建后清空会话级高水位（与 Android DatabaseManager.init 一致）。</summary>
        public static void Reset()
        {
            lock (Gate)
            {
                SessionHighWater.Clear();
            }

            // These caches are cleared after the lock is released, in this order, and share no
            // lock with this class.
            LocalDbReadPool.Clear();
            ImAutoClearService.InvalidateExpirePolicyCache(null);
            ServerClock.Reset();
        }

        private static long EnsureMonotonic(string key, long candidate, Func<long> loadLatestFromDb)
        {
            // Non-positive candidates and blank keys are returned unchanged and never touch or
            // record a high-water mark.
            if (candidate <= 0 || string.IsNullOrWhiteSpace(key))
                return candidate;

            lock (Gate)
            {
                var floor = SessionHighWater.TryGetValue(key, out var hw) ? hw : 0;
                long dbMax;
                // Fast path: when the cached floor already reaches the candidate, the database is
                // not consulted, since the result will be floor+1 regardless.
                if (floor >= candidate)
                {
                    dbMax = floor;
                }
                else
                {
                    dbMax = Math.Max(loadLatestFromDb(), floor);
                }

                // Example: with dbMax 1000, a candidate of 1000 or 900 is assigned 1001, while a
                // candidate of 1500 keeps 1500. In both cases the mark moves to the assigned
                // value.
                var assigned = candidate <= dbMax ? dbMax + 1 : candidate;
                SessionHighWater[key] = Math.Max(dbMax, assigned);
                return assigned;
            }
        }

        private static long LoadLatestGroupDate(string accountUid, string groupId)
        {
            // Before the key manager is ready, or with blank ids, no database lookup is attempted
            // and 0 is returned, meaning "no stored floor".
            if (!DatabaseKeyManager.IsInitialized || string.IsNullOrWhiteSpace(accountUid)
                || string.IsNullOrWhiteSpace(groupId))
                return 0;

            try
            {
                // A read-only open is tried first. If that open or the query throws, a normal open
                // is retried, and a second failure yields 0.
                using var context = LocalDbContext.OpenReadOnly(accountUid);
                return ChatMessageRepository
                    .TryLoadLatestGroupMessageForGroup(context.Connection, accountUid, groupId)?.DateMs ?? 0;
            }
            catch
            {
                try
                {
                    using var context = LocalDbContext.Open(accountUid);
                    return ChatMessageRepository
                        .TryLoadLatestGroupMessageForGroup(context.Connection, accountUid, groupId)?.DateMs ?? 0;
                }
                catch
                {
                    return 0;
                }
            }
        }

        private static long LoadLatestPeerDate(string accountUid, string peerUid)
        {
            // Mirrors LoadLatestGroupDate for one-to-one chats: read-only first, then a normal
            // open, and 0 on any failure.
            if (!DatabaseKeyManager.IsInitialized || string.IsNullOrWhiteSpace(accountUid)
                || string.IsNullOrWhiteSpace(peerUid))
                return 0;

            try
            {
                using var context = LocalDbContext.OpenReadOnly(accountUid);
                return ChatMessageRepository
                    .TryLoadLatestFriendMessageForPeer(context.Connection, accountUid, peerUid)?.DateMs ?? 0;
            }
            catch
            {
                try
                {
                    using var context = LocalDbContext.Open(accountUid);
                    return ChatMessageRepository
                        .TryLoadLatestFriendMessageForPeer(context.Connection, accountUid, peerUid)?.DateMs ?? 0;
                }
                catch
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// The "|g|" and "|p|" markers keep a group and a peer with the same id under the same
        /// account in separate marks.
        /// </summary>
        private static string BuildGroupKey(string accountUid, string groupId)
            => accountUid + "|g|" + groupId;

        private static string BuildPeerKey(string accountUid, string peerUid)
            => accountUid + "|p|" + peerUid;
    }
}
