/*
 * Holds the friends, groups and pending friend request count gathered after login; both lists
 * default to empty rather than null.
 */
using System.Collections.Generic;
using PigeonChat.MobileTcp.Models;

namespace PigeonChat.MobileTcp;

/// <summary>登录后同步花名册与群的结果。</summary>
public sealed class ImPostLoginSyncResult
{
    public IReadOnlyList<ImRosterFriend> Friends { get; init; } = new List<ImRosterFriend>();
    public IReadOnlyList<ImGroupInfo> Groups { get; init; } = new List<ImGroupInfo>();
    public int PendingFriendRequestCount { get; init; }
}
