/*
 * Replaces server-sent nicknames in moments posts, likes, comments, mentions and interaction
 * notifications with the names from the local friend table. ResolveDisplayName is the one lookup
 * that every other method calls. It reads the current account from MobileTcpDebugLoginSettings and
 * opens that account's local database for each call. If the database is not ready or the lookup
 * throws, it keeps the server nickname.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using PigeonChat.LocalDb;
using PigeonChat.MobileTcp.Models;

namespace PigeonChat.MobileTcp;

public static class MomentsDisplayNameHelper
{
    /// <summary>
    /// Tries these in order: own uid, friend lookup by uid, then resolving the fallback text as a
    /// name or uid to a friend; otherwise it returns the trimmed fallback.
    /// </summary>
    public static string ResolveDisplayName(string? uid, string? fallbackNickname)
    {
        var fallback = fallbackNickname?.Trim() ?? string.Empty;
        var peerUid = uid?.Trim() ?? string.Empty;
        var accountUid = MobileTcpDebugLoginSettings.LoginUserId?.Trim() ?? string.Empty;

        if (string.IsNullOrWhiteSpace(peerUid) && string.IsNullOrWhiteSpace(fallback))
        {
            return string.Empty;
        }

        // The account's own uid never touches the database; the server nickname is used, or the
        // uid itself when that nickname is blank.
        if (!string.IsNullOrWhiteSpace(peerUid) &&
            string.Equals(peerUid, accountUid, StringComparison.Ordinal))
        {
            return !string.IsNullOrWhiteSpace(fallback) ? fallback : peerUid;
        }

        // Without an initialized database key or a logged-in account, only the fallback, or the
        // uid when the fallback is blank, can be returned.
        if (!DatabaseKeyManager.IsInitialized || string.IsNullOrWhiteSpace(accountUid))
        {
            return ResolveFromFallbackOrUid(accountUid, peerUid, fallback);
        }

        try
        {
            using var db = LocalDbContext.Open(accountUid);
            if (!string.IsNullOrWhiteSpace(peerUid) &&
                FriendRepository.TryGetDisplayInfo(db.Connection, accountUid, peerUid, out var displayName, out _))
            {
                // A friend row with a blank display name still falls back to the server nickname.
                return string.IsNullOrWhiteSpace(displayName) ? fallback : displayName;
            }

            // This handles entries that have only a name: the fallback text is mapped to a friend
            // uid, and that friend's display name is then read.
            if (!string.IsNullOrWhiteSpace(fallback) &&
                FriendRepository.TryResolveUserUidByDisplayOrUid(db.Connection, accountUid, fallback, out var resolvedUid) &&
                FriendRepository.TryGetDisplayInfo(db.Connection, accountUid, resolvedUid, out var named, out _))
            {
                return string.IsNullOrWhiteSpace(named) ? fallback : named;
            }
        }
        catch
        {
            // 好友备注查询失败时保留服务端昵称
        }

        // Unlike the no-database path, this returns the fallback even when it is empty. Uid "u2"
        // with a blank nickname and no friend row gives "".
        return fallback;
    }

    public static void ApplyFriendRemarks(MomentItem item)
    {
        if (item is null)
        {
            return;
        }

        item.Nickname = ResolveDisplayName(item.UserId, item.Nickname);
        // Runs before likes are resolved, so likes that came with only a nickname can use the uid
        // lookup below.
        EnrichLikeUids(item);

        if (item.Likes.Count > 0)
        {
            foreach (var like in item.Likes)
            {
                like.Nickname = ResolveDisplayName(like.Uid, like.Nickname);
            }

            // LikeNames is rebuilt from the resolved likes, so it follows their order and leaves
            // out blank names.
            item.LikeNames = RebuildLikeNames(item.Likes);
        }
        else if (item.LikeNames.Count > 0)
        {
            for (var i = 0; i < item.LikeNames.Count; i++)
            {
                item.LikeNames[i] = ResolveDisplayName(null, item.LikeNames[i]);
            }
        }

        ApplyFriendRemarksToComments(item.Comments);

        if (item.MentionNicknames.Count > 0)
        {
            for (var i = 0; i < item.MentionNicknames.Count; i++)
            {
                // Mentions are paired by index; nicknames past the end of MentionUserIds are
                // resolved by name alone.
                var uid = i < item.MentionUserIds.Count ? item.MentionUserIds[i] : null;
                item.MentionNicknames[i] = ResolveDisplayName(uid, item.MentionNicknames[i]);
            }
        }
    }

    public static void ApplyFriendRemarksToComments(IList<MomentComment>? comments)
    {
        if (comments is null)
        {
            return;
        }

        foreach (var comment in comments)
        {
            comment.Nickname = ResolveDisplayName(comment.FromUid, comment.Nickname);
            // Blank ReplyTo values are left as they are, so a comment that is not a reply is never
            // given a name.
            if (!string.IsNullOrWhiteSpace(comment.ReplyTo))
            {
                comment.ReplyTo = ResolveDisplayName(comment.ToUid, comment.ReplyTo);
            }
        }
    }

    public static string ResolveNotificationSenderName(MomentInteractionNotification notification)
    {
        if (notification is null)
        {
            return string.Empty;
        }

        return ResolveDisplayName(notification.SenderUid, notification.SenderNickname);
    }

    public static void ApplyFriendRemarks(MomentInteractionNotification notification)
    {
        if (notification is null)
        {
            return;
        }

        notification.SenderNickname = ResolveNotificationSenderName(notification);

        if (!string.IsNullOrWhiteSpace(notification.PayloadReplyToNickname))
        {
            notification.PayloadReplyToNickname = ResolveDisplayName(null, notification.PayloadReplyToNickname);
        }
    }

    /// <summary>
    /// Returns the fallback when it is not blank, otherwise the peer uid, and an empty string when
    /// that is null.
    /// </summary>
    private static string ResolveFromFallbackOrUid(string accountUid, string? peerUid, string fallback)
    {
        if (!string.IsNullOrWhiteSpace(fallback))
        {
            return fallback;
        }

        return peerUid ?? string.Empty;
    }

    private static List<string> RebuildLikeNames(IEnumerable<MomentLike> likes)
    {
        var names = new List<string>();
        foreach (var like in likes)
        {
            if (!string.IsNullOrWhiteSpace(like.Nickname))
            {
                names.Add(like.Nickname);
            }
        }

        return names;
    }

    /// <summary>
    /// 服务端点赞只下发昵称时，本地尝试从好友表补全 UID，避免备注查询漏解析。
    /// </summary>
    private static void EnrichLikeUids(MomentItem item)
    {
        // Skips the database when there is nothing to fill in or no account database can be
        // opened.
        if (item.Likes.Count == 0 || !DatabaseKeyManager.IsInitialized || string.IsNullOrWhiteSpace(MobileTcpDebugLoginSettings.LoginUserId))
        {
            return;
        }

        var accountUid = MobileTcpDebugLoginSettings.LoginUserId!;
        try
        {
            using var db = LocalDbContext.Open(accountUid);
            foreach (var like in item.Likes)
            {
                // Only likes with a blank uid and a nickname are changed, and an existing uid is
                // never overwritten.
                if (string.IsNullOrWhiteSpace(like.Uid) && !string.IsNullOrWhiteSpace(like.Nickname) &&
                    FriendRepository.TryResolveUserUidByDisplayOrUid(db.Connection, accountUid, like.Nickname, out var uid) &&
                    !string.IsNullOrWhiteSpace(uid))
                {
                    like.Uid = uid;
                }
            }
        }
        catch
        {
            // 忽略，保持 UID 为空时仍用昵称匹配
        }
    }
}
