/*
 * Keeps a process-wide set of single-chat peers. Each uid is canonicalized before every add,
 * lookup and removal, so different spellings of one uid share one entry. Blank uids are ignored.
 */
using System.Collections.Concurrent;

namespace PigeonChat.MobileTcp;

/// <summary>
/// 本次运行中收到过陌生人（chatType=1）消息的单聊会话：回复时走陌生人通道，
/// 加好友 / 删好友 / 拉黑后移除。
/// </summary>
public static class GuestChatSessionTracker
{
    /// <summary>
    /// Used as a concurrent set: the byte value is unused and only the presence of a key counts.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> Sessions = new(StringComparer.Ordinal);

    public static void Mark(string? peerUid)
    {
        if (!string.IsNullOrWhiteSpace(peerUid))
            Sessions[Services.PeerSessionIdHelper.Canonicalize(peerUid)] = 1;
    }

    public static bool Contains(string? peerUid) =>
        !string.IsNullOrWhiteSpace(peerUid)
        && Sessions.ContainsKey(Services.PeerSessionIdHelper.Canonicalize(peerUid));

    public static void Clear(string? peerUid)
    {
        if (!string.IsNullOrWhiteSpace(peerUid))
            Sessions.TryRemove(Services.PeerSessionIdHelper.Canonicalize(peerUid), out _);
    }
}
