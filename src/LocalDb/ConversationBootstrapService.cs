/*
 * Builds missing conversation-list (alarm) rows from the local message tables for one account, and
 * repairs the previews of existing rows. The two Ensure methods read the latest stored message per
 * peer or group, skip targets that already have a row, and insert a row with unread count zero,
 * taking its title and avatar from friend or group data. The two Repair methods walk all alarm
 * rows and rewrite the preview, date and fingerprint: one where the preview holds read-receipt
 * text, the other where the row no longer matches the latest message. Every method uses the
 * caller's open connection, returns how many rows it wrote, and logs only when that count is
 * nonzero.
 */
using System;
using System.Collections.Generic;
using PigeonChat.MobileTcp;

namespace PigeonChat.LocalDb;

/// <summary>
/// 会话列表与消息表解耦：与 Android ConversationHelper / ConversationRepo 对齐。
/// 登录后首屏先于 MessageRepo 拉离线消息时，alarm 可能为空；首屏强制拉取与收消息后均尝试从消息表补全会话。
/// </summary>
public static class ConversationBootstrapService
{
    /// <summary>
    /// Used for peers found in the friend table; peers not found there get the temp-chat type, and
    /// groups get type 9.
    /// </summary>
    private const int AlarmTypeChat = 4;

    private const int AlarmTypeTempChat = 8;

    private const int AlarmTypeGroupChat = 9;

    /// <summary>
    /// Returns the number of rows inserted, which is 0 when there are no message rows or when every
    /// peer is blank or already has a row.
    /// </summary>
    public static int EnsureMissingFromFriendMessages(Microsoft.Data.Sqlite.SqliteConnection connection, string accountUid)
    {
        var rows = ChatMessageRepository.LoadLatestFriendMessagePerPeer(connection, accountUid);
        if (rows.Count == 0)
        {
            return 0;
        }

        var upserted = 0;
        foreach (var row in rows)
        {
            if (string.IsNullOrWhiteSpace(row.PeerUid))
            {
                continue;
            }

            // Friend status picks the type before the existence check, so only a row of that same
            // type stops the insert; a peer with a temp-chat row who is now a friend still gets a
            // new type-4 row.
            var isFriend = FriendRepository.IsFriend(connection, accountUid, row.PeerUid);
            var targetType = isFriend ? AlarmTypeChat : AlarmTypeTempChat;
            if (ConversationRepository.HasAlarm(connection, accountUid, targetType, row.PeerUid))
            {
                continue;
            }

            // The title falls back to the raw peer uid. The message's sender name is used only
            // when the peer sent the message, because an outgoing message would carry the
            // account's own name.
            var title = row.PeerUid;
            string? avatar = null;
            if (FriendRepository.TryGetDisplayInfo(connection, accountUid, row.PeerUid, out var nick, out var avatarFile))
            {
                title = nick;
                // A blank avatar file name is stored as null rather than as an empty string.
                avatar = string.IsNullOrWhiteSpace(avatarFile) ? null : avatarFile;
            }
            else if (!string.IsNullOrWhiteSpace(row.SenderDisplayName)
                && !string.Equals(row.SenderId, accountUid, StringComparison.Ordinal))
            {
                // 对方非好友时，用消息中携带的昵称兜底（例如临时会话/陌生人）
                title = row.SenderDisplayName!;
            }

            var preview = ImMessagePreviewHelper.BuildPreview(row.Text, row.MsgType);
            ConversationRepository.UpsertSingleChatAlarm(
                connection,
                accountUid,
                new ConversationAlarmRecord
                {
                    AlarmType = targetType,
                    DataId = row.PeerUid,
                    Title = title,
                    PreviewContent = preview,
                    DateMs = row.DateMs,
                    UnreadCount = 0,
                    FingerPrint = row.FingerPrint,
                    AvatarFileName = avatar,
                });
            upserted++;
        }

        if (upserted > 0)
        {
            MobileTcpDebugLoginService.LogStatic(
                $"conversation bootstrap from messages upserted={upserted}, peersScanned={rows.Count}.");
        }

        return upserted;
    }

    public static int EnsureMissingFromGroupMessages(Microsoft.Data.Sqlite.SqliteConnection connection, string accountUid)
    {
        var rows = ChatMessageRepository.LoadLatestGroupMessagePerGid(connection, accountUid);
        if (rows.Count == 0)
        {
            return 0;
        }

        var upserted = 0;
        foreach (var row in rows)
        {
            // Rows without a group id cannot be keyed to an alarm row and are skipped without
            // being counted.
            if (string.IsNullOrWhiteSpace(row.GroupId))
            {
                continue;
            }

            if (ConversationRepository.HasAlarm(connection, accountUid, AlarmTypeGroupChat, row.GroupId))
            {
                continue;
            }

            // A latest system-info message counts as no presence, so a group whose last
            // event is a system notice may stay hidden.
            var presence = !(row.MsgType == MobileTcpConst.MsgTypeSystemInfo);
            if (!ConversationRepository.ShouldShowGroupConversation(connection, accountUid, row.GroupId, presence, true))
            {
                continue;
            }

            string? avatar = null;
            // The boolean result is ignored, so the title is whatever the out value holds when the
            // group lookup fails.
            GroupRepository.TryGetDisplayInfo(connection, accountUid, row.GroupId, out var title, out _);
            if (GroupRepository.TryGetAvatarFileName(connection, accountUid, row.GroupId, out var af) && !string.IsNullOrWhiteSpace(af))
            {
                avatar = af;
            }

            var preview = ImMessagePreviewHelper.BuildPreview(row.Text, row.MsgType);
            // Group previews name the sender. For example, a message from "u42" with no display
            // name and preview "hello" becomes "u42: hello", while the account's own messages use
            // the localized "Main_Me" label.
            var synthetic = (string.Equals(row.SenderId, accountUid, StringComparison.Ordinal)
                    ? PigeonChat.Localization.L10n.S("Main_Me")
                    : string.IsNullOrWhiteSpace(row.SenderDisplayName)
                        ? row.SenderId
                        : row.SenderDisplayName)
                + ": " + preview;

            ConversationRepository.UpsertGroupChatAlarm(
                connection,
                accountUid,
                new ConversationAlarmRecord
                {
                    AlarmType = AlarmTypeGroupChat,
                    DataId = row.GroupId,
                    Title = title,
                    PreviewContent = synthetic,
                    DateMs = row.DateMs,
                    UnreadCount = 0,
                    FingerPrint = row.FingerPrint,
                    AvatarFileName = avatar,
                });
            upserted++;
        }

        if (upserted > 0)
        {
            MobileTcpDebugLoginService.LogStatic(
                $"conversation bootstrap from group messages upserted={upserted}, groupsScanned={rows.Count}.");
        }

        return upserted;
    }

    /// <summary>
    /// Rewrites rows whose preview contains read-receipt text and counts each row rewritten,
    /// including rows cleared because no message was found.
    /// </summary>
    public static int RepairReadReceiptPreviews(Microsoft.Data.Sqlite.SqliteConnection connection, string accountUid)
    {
        var repaired = 0;
        foreach (var alarm in ConversationRepository.LoadAll(connection, accountUid))
        {
            if (!LooksLikeReadReceiptPreview(alarm.PreviewContent))
            {
                continue;
            }

            if (alarm.AlarmType == AlarmTypeGroupChat)
            {
                var latest = ChatMessageRepository.TryLoadLatestGroupMessageForGroup(connection, accountUid, alarm.DataId);
                string preview;
                long dateMs;
                string fingerPrint;
                if (latest == null)
                {
                    // With no stored message left, the preview and fingerprint are cleared, but
                    // the row's own date is kept so its place in the list does not change.
                    preview = string.Empty;
                    dateMs = alarm.DateMs;
                    fingerPrint = string.Empty;
                }
                else
                {
                    preview = (string.Equals(latest.SenderId, accountUid, StringComparison.Ordinal)
                            ? PigeonChat.Localization.L10n.S("Main_Me")
                            : string.IsNullOrWhiteSpace(latest.SenderDisplayName)
                                ? latest.SenderId
                                : latest.SenderDisplayName)
                        + ": " + ImMessagePreviewHelper.BuildPreview(latest.Text, latest.MsgType);
                    dateMs = latest.DateMs;
                    fingerPrint = latest.FingerPrint;
                }

                // The unread count is not among the arguments passed here.
                ConversationRepository.UpdateLatestPreviewKeepingUnread(connection, accountUid, alarm.AlarmType, alarm.DataId, preview, dateMs, fingerPrint);
                repaired++;
            }
            else if (alarm.AlarmType == AlarmTypeChat || alarm.AlarmType == AlarmTypeTempChat)
            {
                var latest = ChatMessageRepository.TryLoadLatestFriendMessageForPeer(connection, accountUid, alarm.DataId);
                string preview;
                long dateMs;
                string fingerPrint;
                if (latest == null)
                {
                    preview = string.Empty;
                    dateMs = alarm.DateMs;
                    fingerPrint = string.Empty;
                }
                else
                {
                    // Single-chat previews carry no sender prefix, unlike the group branch above.
                    preview = ImMessagePreviewHelper.BuildPreview(latest.Text, latest.MsgType);
                    dateMs = latest.DateMs;
                    fingerPrint = latest.FingerPrint;
                }

                ConversationRepository.UpdateLatestPreviewKeepingUnread(connection, accountUid, alarm.AlarmType, alarm.DataId, preview, dateMs, fingerPrint);
                repaired++;
            }
        }

        if (repaired > 0)
        {
            MobileTcpDebugLoginService.LogStatic(
                $"conversation preview repaired read-receipt pollution count={repaired}.");
        }

        return repaired;
    }

    /// <summary>
    /// Loads the latest messages into two maps first, so that each alarm row needs only a
    /// dictionary lookup rather than its own query.
    /// </summary>
    public static int RepairStaleConversationPreviews(Microsoft.Data.Sqlite.SqliteConnection connection, string accountUid)
    {
        var latestByPeer = new Dictionary<string, FriendChatMessageRecord>(StringComparer.Ordinal);
        foreach (var row in ChatMessageRepository.LoadLatestFriendMessagePerPeer(connection, accountUid))
        {
            if (!string.IsNullOrWhiteSpace(row.PeerUid))
            {
                // If a peer appears in more than one row, the later row replaces the earlier one.
                latestByPeer[row.PeerUid] = row;
            }
        }

        var latestByGroup = new Dictionary<string, GroupChatMessageRecord>(StringComparer.Ordinal);
        foreach (var row in ChatMessageRepository.LoadLatestGroupMessagePerGid(connection, accountUid))
        {
            if (!string.IsNullOrWhiteSpace(row.GroupId))
            {
                latestByGroup[row.GroupId] = row;
            }
        }

        var repaired = 0;
        foreach (var alarm in ConversationRepository.LoadAll(connection, accountUid))
        {
            if (alarm.AlarmType == AlarmTypeGroupChat)
            {
                // Groups with no stored messages are not in the map, so their rows are left as
                // they are.
                if (latestByGroup.TryGetValue(alarm.DataId, out var groupLatest)
                    && !IsSameLatestSnapshot(alarm.FingerPrint, alarm.DateMs, groupLatest.FingerPrint, groupLatest.DateMs))
                {
                    ConversationRepository.RefreshGroupChatLatestPreview(connection, accountUid, alarm.DataId, groupLatest, 0L);
                    repaired++;
                }
            }
            else if (alarm.AlarmType == AlarmTypeChat || alarm.AlarmType == AlarmTypeTempChat)
            {
                if (latestByPeer.TryGetValue(alarm.DataId, out var friendLatest)
                    && !IsSameLatestSnapshot(alarm.FingerPrint, alarm.DateMs, friendLatest.FingerPrint, friendLatest.DateMs))
                {
                    ConversationRepository.RefreshSingleChatLatestPreview(connection, accountUid, alarm.DataId, friendLatest, 0L);
                    repaired++;
                }
            }
        }

        if (repaired > 0)
        {
            MobileTcpDebugLoginService.LogStatic(
                $"conversation preview repaired stale latest count={repaired}.");
        }

        return repaired;
    }

    /// <summary>
    /// Two snapshots are the same only when their dates match exactly and their fingerprints are
    /// equal, with null counted as empty. For example, dates 1000 and 1000 with fingerprints null
    /// and "" match, but dates 1000 and 1001 never match, whatever the fingerprints are.
    /// </summary>
    private static bool IsSameLatestSnapshot(string? alarmFp, long alarmDateMs, string? latestFp, long latestDateMs)
    {
        if (alarmDateMs == latestDateMs)
        {
            return string.Equals(alarmFp ?? string.Empty, latestFp ?? string.Empty, StringComparison.Ordinal);
        }

        return false;
    }

    private static bool LooksLikeReadReceiptPreview(string? preview)
    {
        if (string.IsNullOrWhiteSpace(preview))
        {
            return false;
        }

        // The match ignores case, so "READTIMESTAMP" anywhere in the preview also counts as
        // read-receipt text.
        return preview.Contains("readTimeStamp", StringComparison.OrdinalIgnoreCase)
            || preview.Contains("readTimestamp", StringComparison.OrdinalIgnoreCase);
    }
}
