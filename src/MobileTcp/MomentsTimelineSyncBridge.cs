/*
 * Pending moments changes are held in two static lists under one lock. Pushes from other pages
 * coalesce per post id, and a single Consume hands everything over and empties the lists, so each
 * change is delivered once.
 */
using System;
using System.Collections.Generic;
using PigeonChat.MobileTcp.Models;

namespace PigeonChat.MobileTcp;

/// <summary>
/// PC 端在其他页面对朋友圈做增量修改后暂存，供 MomentsView 激活时消费，
/// 避免为修改备注等操作整页重载。
/// </summary>
public static class MomentsTimelineSyncBridge
{
    public sealed class SyncPayload
    {
        public List<MomentItem> UpdatedPosts { get; init; } = [];
        public List<string> DeletedPostIds { get; init; } = [];

        public bool IsEmpty => UpdatedPosts.Count == 0 && DeletedPostIds.Count == 0;
    }

    /// <summary>
    /// Guards both pending lists; every public method holds it for its whole body.
    /// </summary>
    private static readonly object Gate = new();

    private static readonly List<MomentItem> PendingUpdated = [];
    private static readonly List<string> PendingDeleted = [];

    public static void PushUpdated(MomentItem item)
    {
        if (item is null || string.IsNullOrWhiteSpace(item.Id))
        {
            return;
        }

        lock (Gate)
        {
            // Keeps at most one pending update per post id, so the latest push wins.
            RemoveUpdatedByPostId(item.Id);
            PendingUpdated.Add(CloneShallow(item));
        }
    }

    public static void PushDeleted(string postId)
    {
        if (string.IsNullOrWhiteSpace(postId))
        {
            return;
        }

        lock (Gate)
        {
            // A delete drops any pending update for that post. A later PushUpdated does not remove
            // the id from PendingDeleted, so the same id can then appear in both lists.
            RemoveUpdatedByPostId(postId);
            if (!PendingDeleted.Exists(id => string.Equals(id, postId, StringComparison.Ordinal)))
            {
                PendingDeleted.Add(postId);
            }
        }
    }

    public static SyncPayload Consume()
    {
        lock (Gate)
        {
            // Copies are returned before clearing, so callers own the lists and later pushes do
            // not change them.
            var payload = new SyncPayload
            {
                UpdatedPosts = new List<MomentItem>(PendingUpdated),
                DeletedPostIds = new List<string>(PendingDeleted)
            };
            PendingUpdated.Clear();
            PendingDeleted.Clear();
            return payload;
        }
    }

    private static void RemoveUpdatedByPostId(string postId)
    {
        for (var i = PendingUpdated.Count - 1; i >= 0; i--)
        {
            if (string.Equals(PendingUpdated[i].Id, postId, StringComparison.Ordinal))
            {
                PendingUpdated.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// The lists are new, but their MomentLike and MomentComment elements are shared with the
    /// source, so changing one of them changes both.
    /// </summary>
    private static MomentItem CloneShallow(MomentItem src)
    {
        return new MomentItem
        {
            Id = src.Id,
            UserId = src.UserId,
            Nickname = src.Nickname,
            AvatarFileName = src.AvatarFileName,
            Content = src.Content,
            CreateTimeMs = src.CreateTimeMs,
            LocationName = src.LocationName,
            ImagePaths = new List<string>(src.ImagePaths),
            ImageWidth = src.ImageWidth,
            ImageHeight = src.ImageHeight,
            VideoPath = src.VideoPath,
            VideoCoverUrl = src.VideoCoverUrl,
            VideoWidth = src.VideoWidth,
            VideoHeight = src.VideoHeight,
            LikeNames = new List<string>(src.LikeNames),
            Likes = new List<MomentLike>(src.Likes),
            Comments = new List<MomentComment>(src.Comments),
            MentionUserIds = new List<string>(src.MentionUserIds),
            MentionNicknames = new List<string>(src.MentionNicknames),
            Liked = src.Liked,
            VisibilityType = src.VisibilityType,
            IsLocal = src.IsLocal,
            PublishState = src.PublishState,
            PublishUploadPercent = src.PublishUploadPercent
        };
    }
}
