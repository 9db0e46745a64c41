using System.Collections.Generic;
using Microsoft.Data.Sqlite;

namespace PigeonChat.LocalDb;

/// <summary>
/// 历史同步期间的未读计数：记下同步进来的对方消息，按本端已读回执 / 清未读 / 清空记录扣除，
/// 写会话行时与库中原未读相加；同时暂存对方发来的已读回执，等本批消息入库后再标记出站已读。
/// Sessions are keyed by history chat type and canonical session id.
/// </summary>
public static class HistorySyncUnreadTracker
{
    private static readonly object Gate = new();
    private static readonly Dictionary<string, SessionState> Sessions = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, (int ChatType, string SessionId, long ReadMs)> PeerOutgoingReads =
        new(StringComparer.Ordinal);

    /// <summary>Counts a synced message as unread unless this account sent it.</summary>
    public static void MarkPeerUnread(int chatType, string sessionId, long dateMs, string senderId, string accountUid)
    {
        if (string.IsNullOrWhiteSpace(sessionId)
            || string.Equals(senderId, accountUid, StringComparison.Ordinal))
            return;

        lock (Gate)
        {
            var state = GetOrAdd(chatType, sessionId);
            // A message at or before this account's own read mark is already read.
            if (dateMs <= state.ReadUpToMs)
                return;
            state.PendingDates.Add(dateMs);
        }
    }

    /// <summary>本端（任一设备）已读到 readMs：此前的未读都不再计数，库中原未读也一并清掉。</summary>
    public static void ApplyReadReceipt(int chatType, string sessionId, long readMs)
    {
        if (string.IsNullOrWhiteSpace(sessionId) || readMs <= 0)
            return;

        lock (Gate)
        {
            var state = GetOrAdd(chatType, sessionId);
            state.PendingDates.RemoveAll(d => d <= readMs);
            state.ReadUpToMs = Math.Max(state.ReadUpToMs, readMs);
            state.DropStored = true;
        }
    }

    /// <summary>清未读 / 清空记录 / 删除会话：本会话未读归零。</summary>
    public static void ClearSession(int chatType, string sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
            return;

        lock (Gate)
        {
            var state = GetOrAdd(chatType, sessionId);
            state.PendingDates.Clear();
            state.DropStored = true;
        }
    }

    /// <summary>
    /// The unread count to write on the session's conversation row: the row's stored count (unless
    /// a read or clear came since) plus the synced unread messages not applied yet. What is
    /// returned counts as applied, so a later batch adds only its own messages.
    /// </summary>
    public static int GetTotalForApply(
        SqliteConnection connection,
        string accountUid,
        int chatType,
        string sessionId,
        int alarmType)
    {
        int pending;
        bool dropStored;
        lock (Gate)
        {
            if (!Sessions.TryGetValue(Key(chatType, sessionId), out var state))
            {
                pending = 0;
                dropStored = false;
            }
            else
            {
                pending = state.PendingDates.Count;
                dropStored = state.DropStored;
                state.PendingDates.Clear();
                state.DropStored = false;
            }
        }

        var stored = dropStored ? 0 : ConversationRepository.TryGetUnreadCount(connection, accountUid, alarmType, sessionId);
        return stored + pending;
    }

    /// <summary>对方已读到 readMs（只保留每个会话最新的一次），入库后由 HistoryMessageBatchProcessor 标记出站已读。</summary>
    public static void NotePeerOutgoingRead(int chatType, string sessionId, long readMs)
    {
        if (string.IsNullOrWhiteSpace(sessionId) || readMs <= 0)
            return;

        lock (Gate)
        {
            var key = Key(chatType, sessionId);
            if (!PeerOutgoingReads.TryGetValue(key, out var prev) || readMs > prev.ReadMs)
                PeerOutgoingReads[key] = (chatType, sessionId, readMs);
        }
    }

    public static IReadOnlyList<(int ChatType, string SessionId, long ReadMs)> SnapshotPeerOutgoingReads()
    {
        lock (Gate)
        {
            return new List<(int ChatType, string SessionId, long ReadMs)>(PeerOutgoingReads.Values);
        }
    }

    /// <summary>退出登录 / 清库。</summary>
    public static void ResetAll()
    {
        lock (Gate)
        {
            Sessions.Clear();
            PeerOutgoingReads.Clear();
        }
    }

    private static string Key(int chatType, string sessionId) =>
        chatType + "|" + Services.PeerSessionIdHelper.Canonicalize(sessionId);

    private static SessionState GetOrAdd(int chatType, string sessionId)
    {
        var key = Key(chatType, sessionId);
        if (!Sessions.TryGetValue(key, out var state))
        {
            state = new SessionState();
            Sessions[key] = state;
        }

        return state;
    }

    private sealed class SessionState
    {
        public List<long> PendingDates { get; } = new();
        public long ReadUpToMs { get; set; }
        public bool DropStored { get; set; }
    }
}
