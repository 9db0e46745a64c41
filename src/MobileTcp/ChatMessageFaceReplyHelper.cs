/*
 * Manages emoji (face) replies on messages, kept per message as a JSON map from sender uid to
 * reply record, so each user has at most one reply per message. ApplyLocalFaceReply writes the
 * reply to the database. If that write fails, the reply is cached per target and replayed by
 * NotifyMessagePersisted once the target message is stored. After each write the bubble is
 * refreshed from the database: the stored JSON is parsed, grouped by face into
 * MessageFaceReplyGroup items and attached to the message, and avatars are then loaded
 * asynchronously through the dispatcher.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using PigeonChat.Infrastructure;
using PigeonChat.LocalDb;
using PigeonChat.Models;
using PigeonChat.MobileTcp.Models;
using PigeonChat.Utils;

namespace PigeonChat.MobileTcp;

/// <summary>消息表情回复：StoreFaceReplies 解析、气泡聚合与本地应用（SERVER 99199）。</summary>
public static class ChatMessageFaceReplyHelper
{
    /// <summary>
    /// One cached reply waiting for its target message to be stored. It is held in PendingByTarget
    /// until NotifyMessagePersisted writes it.
    /// </summary>
    private sealed class PendingFaceReplyEntry
    {
        public required string SenderUid { get; init; }
        public required string FaceName { get; init; }
        public long TimestampMs { get; init; }
    }

    /// <summary>同一目标消息上 replay 先于本地指纹落库时缓存（键：senderUid）。</summary>
    private static readonly ConcurrentDictionary<string, Dictionary<string, PendingFaceReplyEntry>> PendingByTarget =
        new(StringComparer.Ordinal);

    private static string BuildPendingKey(string accountUid, string sessionId, bool isGroup, string fingerPrint)
        => $"{accountUid}\u0001{(isGroup ? "g" : "f")}\u0001{sessionId}\u0001{fingerPrint}";

    private static void EnqueuePending(
        string accountUid,
        string sessionId,
        bool isGroup,
        string fingerPrint,
        string senderUid,
        string faceName,
        long timestampMs)
    {
        var key = BuildPendingKey(accountUid, sessionId, isGroup, fingerPrint);
        var entry = new PendingFaceReplyEntry
        {
            SenderUid = senderUid,
            FaceName = faceName ?? string.Empty,
            TimestampMs = timestampMs
        };

        // The inner map is keyed by sender, so a later cached reply from the same user replaces
        // the earlier one instead of queueing both.
        PendingByTarget.AddOrUpdate(
            key,
            _ => new Dictionary<string, PendingFaceReplyEntry>(StringComparer.Ordinal) { [senderUid] = entry },
            (_, map) =>
            {
                map[senderUid] = entry;
                return map;
            });
    }

    /// <summary>
    /// 目标消息已落库后回填 StoreFaceReplies（本地优先路径：先 DB/UI 再异步上传）。
    /// 库内已存在时同步写 DB，供上传任务使用，避免竞态。
    /// </summary>
    public static bool NotifyMessagePersisted(
        string accountUid,
        string sessionId,
        bool isGroup,
        string fingerPrint)
    {
        if (string.IsNullOrWhiteSpace(sessionId) || string.IsNullOrWhiteSpace(fingerPrint))
            return false;

        var key = BuildPendingKey(accountUid, sessionId, isGroup, fingerPrint);
        // TryRemove takes the whole batch at once, so a second call for the same target finds
        // nothing and returns false.
        if (!PendingByTarget.TryRemove(key, out var pending) || pending.Count == 0)
            return false;

        foreach (var entry in pending.Values)
        {
            LocalDbService.TryUpdateFaceReply(
                accountUid,
                sessionId,
                isGroup,
                fingerPrint,
                entry.SenderUid,
                entry.FaceName,
                entry.TimestampMs);
        }

        return true;
    }

    /// <summary>toggle 比较用规范化指纹（群消息用 ParentFingerPrint）。</summary>
    public static string ResolveTargetFingerPrint(Message message, bool isGroup)
    {
        if (isGroup && !string.IsNullOrWhiteSpace(message.ParentFingerPrint))
            return message.ParentFingerPrint!;

        return message.FingerPrint ?? string.Empty;
    }

    public static Message? FindTargetMessage(IList<Message> messages, string fingerPrint, bool isGroup)
    {
        if (string.IsNullOrWhiteSpace(fingerPrint))
            return null;

        foreach (var m in messages)
        {
            // For groups, either the parent or the own fingerprint may match. The first match in
            // list order wins.
            if (isGroup)
            {
                if (!string.Equals(m.ParentFingerPrint, fingerPrint, StringComparison.Ordinal)
                    && !string.Equals(m.FingerPrint, fingerPrint, StringComparison.Ordinal))
                {
                    continue;
                }

                return m;
            }

            if (string.Equals(m.FingerPrint, fingerPrint, StringComparison.Ordinal))
                return m;
        }

        return null;
    }

    /// <summary>用户点聚合条：已含我则取消（toggle）；否则替换。</summary>
    public static string ResolveToggleFaceName(Message message, string? faceName, string localUid)
    {
        // A blank face or blank uid passes the face through unchanged, with null turned into an
        // empty string.
        if (string.IsNullOrWhiteSpace(faceName) || string.IsNullOrWhiteSpace(localUid))
            return faceName ?? string.Empty;

        foreach (var g in message.FaceReplyGroups)
        {
            if (string.Equals(g.FaceName, faceName, StringComparison.Ordinal) && g.IncludesMe)
                return string.Empty;
        }

        return faceName;
    }

    public static Dictionary<string, FaceReplyRecord> ParseStore(string? json)
    {
        // Blank input and "{}" skip deserialization. Any exception also yields an empty map, so a
        // corrupt store shows no replies instead of throwing. Keys are compared ordinally.
        if (string.IsNullOrWhiteSpace(json) || json == "{}")
            return new Dictionary<string, FaceReplyRecord>(StringComparer.Ordinal);

        try
        {
            var raw = AppJson.TryDeserialize<Dictionary<string, FaceReplyRecord>>(json);
            return raw != null
                ? new Dictionary<string, FaceReplyRecord>(raw, StringComparer.Ordinal)
                : new Dictionary<string, FaceReplyRecord>(StringComparer.Ordinal);
        }
        catch
        {
            return new Dictionary<string, FaceReplyRecord>(StringComparer.Ordinal);
        }
    }

    public static string SerializeStore(IDictionary<string, FaceReplyRecord> map)
        => AppJson.Serialize(map);

    public static List<MessageFaceReplyGroup> BuildGroups(
        IReadOnlyDictionary<string, FaceReplyRecord> byUid,
        string? localUid)
    {
        var byFace = new Dictionary<string, List<(string Uid, long Ts)>>(StringComparer.Ordinal);
        foreach (var (uid, rec) in byUid)
        {
            // Records with a blank face, a non-positive timestamp or a blank uid are skipped, so a
            // cleared reply with an empty face drops out of the groups.
            if (rec is null || string.IsNullOrWhiteSpace(rec.FaceName) || rec.Timestamp <= 0)
                continue;
            if (string.IsNullOrWhiteSpace(uid))
                continue;

            if (!byFace.TryGetValue(rec.FaceName, out var list))
            {
                list = new List<(string, long)>();
                byFace[rec.FaceName] = list;
            }

            list.Add((uid, rec.Timestamp));
        }

        var groups = new List<MessageFaceReplyGroup>(byFace.Count);
        foreach (var (faceName, entries) in byFace)
        {
            if (entries.Count == 0)
                continue;

            // Sorted newest first. Count covers every user, Avatars holds only the five most
            // recent, and LatestTimestamp is the newest reply. For example, seven users on one
            // face give Count 7 with 5 avatars.
            var sorted = entries.OrderByDescending(e => e.Ts).ToList();
            var includesMe = !string.IsNullOrWhiteSpace(localUid)
                             && sorted.Any(e => string.Equals(e.Uid, localUid, StringComparison.Ordinal));

            var avatars = sorted.Take(5).Select(e => new MessageFaceReplyAvatar
            {
                Uid = e.Uid,
                Image = ImAvatarService.GetDefaultAvatar(e.Uid, e.Uid, 80)
            }).ToList();

            groups.Add(new MessageFaceReplyGroup
            {
                FaceName = faceName,
                FacePngPath = LottiePaths.PngPath(faceName),
                Count = sorted.Count,
                IncludesMe = includesMe,
                LatestTimestamp = sorted[0].Ts,
                Avatars = avatars
            });
        }

        // Groups are ordered by their newest reply in ascending order, so the most recently used
        // face comes last.
        groups.Sort((a, b) => a.LatestTimestamp.CompareTo(b.LatestTimestamp));
        return groups;
    }

    public static void StartLoadingAvatars(
        IEnumerable<MessageFaceReplyGroup> groups,
        string? localUid,
        FaceReplyAvatarLoadContext? avatarLoad)
    {
        // Without a dispatcher, avatars keep their default images.
        if (avatarLoad?.Dispatcher is null || groups is null)
            return;

        foreach (var g in groups)
        {
            foreach (var avatar in g.Avatars)
            {
                if (string.IsNullOrWhiteSpace(avatar.Uid))
                    continue;

                // The local user gets the supplied self image directly instead of an async load.
                if (!string.IsNullOrWhiteSpace(localUid)
                    && string.Equals(avatar.Uid, localUid, StringComparison.Ordinal)
                    && avatarLoad.SelfAvatar is not null)
                {
                    avatar.Image = avatarLoad.SelfAvatar;
                    continue;
                }

                var displayName = avatarLoad.ResolveDisplayName(avatar.Uid) ?? avatar.Uid;
                var avatarFileName = avatarLoad.ResolveAvatarFileName(avatar.Uid);
                // The callback replaces the image only when loading returned one; otherwise the
                // default avatar stays.
                var captured = avatar;
                ImAvatarUiHelper.StartLoadUserAvatar(
                    img =>
                    {
                        if (img is not null)
                            captured.Image = img;
                    },
                    avatar.Uid,
                    avatarFileName,
                    displayName,
                    avatarLoad.Dispatcher);
            }
        }
    }

    public static void ApplyStoreJsonToMessage(
        Message message,
        string? faceRepliesJson,
        string? localUid,
        FaceReplyAvatarLoadContext? avatarLoad = null)
    {
        var byUid = ParseStore(faceRepliesJson);
        var groups = BuildGroups(byUid, localUid);
        // Groups are attached to the message before loading starts, so async images update objects
        // that are already bound.
        message.ReplaceFaceReplyGroups(groups);
        StartLoadingAvatars(groups, localUid, avatarLoad);
    }

    /// <summary>从库刷新指定消息气泡的表情回复区。</summary>
    public static void RefreshUiFromDb(
        string accountUid,
        string sessionId,
        bool isGroup,
        string targetFingerPrint,
        IList<Message>? uiMessages,
        FaceReplyAvatarLoadContext? avatarLoad = null)
    {
        if (uiMessages is null)
            return;

        var target = FindTargetMessage(uiMessages, targetFingerPrint, isGroup);
        if (target is null)
            return;

        var json = LocalDbService.TryLoadFaceRepliesJson(accountUid, sessionId, isGroup, targetFingerPrint);
        // The account key is also used as the local uid for IncludesMe and for self-avatar
        // matching.
        ApplyStoreJsonToMessage(target, json, accountUid, avatarLoad);
    }

    public static bool ApplyLocalFaceReply(
        string accountUid,
        string sessionId,
        bool isGroup,
        string targetFingerPrint,
        string senderUid,
        string faceName,
        long timestampMs,
        IList<Message>? uiMessages,
        FaceReplyAvatarLoadContext? avatarLoad = null)
    {
        if (string.IsNullOrWhiteSpace(sessionId)
            || string.IsNullOrWhiteSpace(targetFingerPrint)
            || string.IsNullOrWhiteSpace(senderUid))
        {
            return false;
        }

        var dbOk = LocalDbService.TryUpdateFaceReply(
            accountUid,
            sessionId,
            isGroup,
            targetFingerPrint,
            senderUid,
            faceName ?? string.Empty,
            timestampMs);

        // A failed write is cached so NotifyMessagePersisted can replay it once the target message
        // is stored.
        if (!dbOk)
            EnqueuePending(accountUid, sessionId, isGroup, targetFingerPrint, senderUid, faceName ?? string.Empty, timestampMs);

        // Does nothing when the target is not in the UI list.
        RefreshUiFromDb(accountUid, sessionId, isGroup, targetFingerPrint, uiMessages, avatarLoad);

        var uiTargetFound = uiMessages is not null
                            && FindTargetMessage(uiMessages, targetFingerPrint, isGroup) is not null;

        // When the reply was written or is still pending but the target is not in the loaded list
        // yet, another refresh is queued at background priority. This happens only when a
        // dispatcher is supplied.
        if ((dbOk || PendingByTarget.ContainsKey(BuildPendingKey(accountUid, sessionId, isGroup, targetFingerPrint)))
            && !uiTargetFound
            && uiMessages is not null)
        {
            // replay 到达时本地指纹尚未落库；缓存保留至 NotifyMessagePersisted。
            avatarLoad?.Dispatcher?.BeginInvoke(DispatcherPriority.Background, () =>
                RefreshUiFromDb(accountUid, sessionId, isGroup, targetFingerPrint, uiMessages, avatarLoad));
        }

        MobileTcpDebugLoginService.LogStatic(
            $"chat face reply applied session={sessionId}, isGroup={isGroup}, fp={targetFingerPrint}, " +
            $"uid={senderUid}, face={faceName}, dbOk={dbOk}");

        // Same success rule as the other helpers: a supplied UI list counts as success.
        return dbOk || uiMessages != null;
    }

    public static bool TryApplyIncomingFaceReply(
        string accountUid,
        string sessionId,
        bool isGroup,
        string? plainPayload,
        string senderUid,
        long timestampMs,
        IList<Message>? uiMessages,
        FaceReplyAvatarLoadContext? avatarLoad = null)
    {
        var payload = ReplayFaceData.FromJson(plainPayload);
        if (payload is null || string.IsNullOrWhiteSpace(payload.FpForMessage)
            || string.IsNullOrWhiteSpace(senderUid))
        {
            return false;
        }

        // A non-positive timestamp falls back to the current UTC time in milliseconds, because
        // BuildGroups discards records with a timestamp of 0 or less.
        var ts = timestampMs > 0
            ? timestampMs
            : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        return ApplyLocalFaceReply(
            accountUid,
            sessionId,
            isGroup,
            payload.FpForMessage,
            senderUid,
            payload.FaceName ?? string.Empty,
            ts,
            uiMessages,
            avatarLoad);
    }
}

/// <summary>表情回复详情弹窗：头像异步加载上下文。</summary>
public sealed class FaceReplyAvatarLoadContext
{
    /// <summary>
    /// Needed for both avatar loading and the deferred refresh in ApplyLocalFaceReply; when it is
    /// null, neither happens.
    /// </summary>
    public Dispatcher? Dispatcher { get; init; }
    public ImageSource? SelfAvatar { get; init; }
    /// <summary>
    /// The defaults mean no avatar file name and the uid as display name.
    /// </summary>
    public Func<string, string?> ResolveAvatarFileName { get; init; } = _ => null;
    public Func<string, string?> ResolveDisplayName { get; init; } = uid => uid;
}
