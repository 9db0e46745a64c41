/*
 * Stores a batch of history message rows for one account in the local SQLite database and updates
 * the conversation list to match. Process sorts the rows by message date and filters each one. It
 * then either applies it at once (clear, read, delete and face-reply commands) or decrypts it into
 * per-session buckets and a latest-row summary per session. Buckets are inserted only after every
 * row has been seen. After that come deferred peer read marks and then one conversation alarm
 * upsert per summarised session. All steps share one connection opened per call, plus the static
 * unread and received-fingerprint trackers, so calls for one account are meant to run one at a
 * time. ProcessAsync runs Process on the thread pool and raises BatchProcessed with the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using PigeonChat.Localization;
using PigeonChat.MobileTcp;
using PigeonChat.MobileTcp.Models;
using PigeonChat.Services;

namespace PigeonChat.LocalDb;

/// <summary>
/// 历史消息批量入库
/// </summary>
public static class HistoryMessageBatchProcessor
{
    /// <summary>
    /// Raised at the end of Process with the account uid and every session a clear row touched,
    /// after all database work is done. It is only raised when the list is non-empty.
    /// </summary>
    public static event Action<string, IReadOnlyList<HistoryClearedSession>>? SessionsClearedDuringBatch;

    /// <summary>Raised on the pool thread with each batch's stats once ProcessAsync has stored it, for the UI refresh.</summary>
    public static event Action<HistoryMessageBatchStats>? BatchProcessed;

    /// <summary>
    /// Runs the whole pipeline synchronously on the calling thread and returns the counters. It
    /// raises SessionsClearedDuringBatch but not BatchProcessed.
    /// </summary>
    public static HistoryMessageBatchStats Process(
        string accountUid,
        IReadOnlyList<IReadOnlyList<string>> rows)
    {
        // A fresh stats object comes back even on early exit, so callers can always read counters.
        // For an empty batch or an uninitialised database key they are all zero and no database is
        // opened.
        var stats = new HistoryMessageBatchStats();
        if (rows.Count == 0 || !DatabaseKeyManager.IsInitialized)
        {
            return stats;
        }

        // Ascending date order lets later rows win the per-session summary. It also means a clear
        // row is reached after the older rows of its session, so the clear must trim what is
        // already buffered.
        var ordered = rows.OrderBy(ImHistoryMessageRowParser.GetMessageDate).ToList();

        // These maps live only for this call. The two buckets hold records waiting for insert, and
        // the two "last" maps hold the newest row per session for the alarm upserts.
        var batchFingerPrints = new HashSet<string>(StringComparer.Ordinal);
        var friendMessagesBySession =
            new Dictionary<string, List<FriendChatMessageRecord>>(StringComparer.Ordinal);
        var groupMessagesBySession =
            new Dictionary<string, List<GroupChatMessageRecord>>(StringComparer.Ordinal);
        var lastSingleBySession = new Dictionary<string, SessionSummary>(StringComparer.Ordinal);
        var lastGroupBySession = new Dictionary<string, SessionSummary>(StringComparer.Ordinal);

        // One connection is shared by every helper below and is disposed when Process returns.
        using var ctx = LocalDbContext.Open(accountUid);
        var accountPrivateKey = MobileTcpDebugLoginSettings.PrivateKey;
        // Group keys are loaded once up front so decrypting many group rows does not query the
        // database per row.
        var groupPrivateKeys = PreloadGroupPrivateKeys(ctx.Connection, accountUid);

        foreach (var row in ordered)
        {
            // Every row counts toward TotalRows, including rows that are later skipped,
            // deduplicated or dropped as expired.
            stats.TotalRows++;
            if (!ImHistoryMessageRowParser.TryGetChatType(row, out var chatType))
            {
                stats.Skipped++;
                continue;
            }

            if (!ImHistoryMessageRowParser.TryGetMsgType(row, out var msgType))
            {
                stats.Skipped++;
                continue;
            }

            // These message types are dropped before the fingerprint checks, so they are never
            // marked as received.
            if (MobileTcpConst.IsLiveLocationShareMessageType(msgType)
                || MobileTcpConst.IsGiftMessageType(msgType))
            {
                stats.Skipped++;
                continue;
            }

            var fingerPrint = ImHistoryMessageRowParser.GetFingerPrint(row);
            if (string.IsNullOrWhiteSpace(fingerPrint))
            {
                stats.Skipped++;
                continue;
            }

            // A fingerprint seen twice in one batch keeps only its first row, which is the
            // earliest by date.
            if (!batchFingerPrints.Add(fingerPrint))
            {
                stats.DuplicateInBatch++;
                continue;
            }

            if (HistoryMessageQoSReceiveGuard.HasReceived(fingerPrint))
            {
                stats.DuplicateQoS++;
                continue;
            }

            // The fingerprint is marked received here, before the sender and receiver checks. A
            // row skipped just below is still treated as received by later batches.
            HistoryMessageQoSReceiveGuard.MarkReceived(fingerPrint);

            // Column 0 is read as the sender id and column 3 as the receiver id. A row missing
            // either one is skipped.
            if (!ImHistoryMessageRowParser.TryGetString(row, 0, out var senderId)
                || !ImHistoryMessageRowParser.TryGetString(row, 3, out var receiverId))
            {
                stats.Skipped++;
                continue;
            }

            var sessionId = ImHistoryMessageRowParser.GetSessionId(
                chatType,
                accountUid,
                senderId,
                receiverId);

            string resolvedSessionId;
            // A group id is first mapped to the id already stored for this account and falls back
            // to the trimmed raw id. Peer ids are canonicalised, so aliases of one peer share a
            // bucket and summary.
            if (chatType == (int)MobileTcpConst.HistoryChatType.Group)
            {
                var rawGid = sessionId?.Trim() ?? string.Empty;
                resolvedSessionId = GroupRepository.ResolveStoredGroupId(
                        ctx.Connection,
                        accountUid,
                        rawGid)
                    ?? rawGid;
            }
            else
            {
                resolvedSessionId = PeerSessionIdHelper.Canonicalize(sessionId);
            }

            if (string.IsNullOrWhiteSpace(resolvedSessionId))
            {
                stats.Skipped++;
                continue;
            }

            // Clear rows are consumed here and never stored as messages. A clear row whose date is
            // not positive does nothing and raises no counter besides TotalRows.
            if (msgType == MobileTcpConst.MsgTypeClearMessage || msgType == MobileTcpConst.MsgTypeDeleteConversation)
            {
                var dateMs = ImHistoryMessageRowParser.GetMessageDate(row);
                if (dateMs > 0)
                {
                    ApplyHistoryClearBefore(
                        accountUid,
                        chatType,
                        resolvedSessionId,
                        dateMs,
                        ctx.Connection,
                        friendMessagesBySession,
                        groupMessagesBySession,
                        lastSingleBySession,
                        lastGroupBySession,
                        stats);
                }
                continue;
            }

            // Command rows change existing state only and never reach the message buckets.
            if (ImHistoryMessageRowParser.IsSyncCommandMessageType(msgType))
            {
                HandleCommandMessage(
                    accountUid,
                    chatType,
                    resolvedSessionId,
                    senderId,
                    row,
                    msgType,
                    stats,
                    accountPrivateKey,
                    groupPrivateKeys,
                    ctx.Connection);
                continue;
            }

            // These optional columns are read without checking the result. Columns 8 and 9 carry
            // the possibly encrypted body and its second copy.
            ImHistoryMessageRowParser.TryGetString(row, 1, out var senderName);
            ImHistoryMessageRowParser.TryGetString(row, 2, out var senderAvatar);
            ImHistoryMessageRowParser.TryGetString(row, 4, out var receiverName);
            ImHistoryMessageRowParser.TryGetString(row, 5, out var receiverAvatar);
            ImHistoryMessageRowParser.TryGetString(row, 8, out var messageContent);
            ImHistoryMessageRowParser.TryGetString(row, 9, out var sFieldContent);
            var recordMs = ImHistoryMessageRowParser.GetMessageDate(row);
            // A non-positive date counts as Skipped here. Expired rows, by contrast, are dropped
            // later in the row helpers without any counter.
            if (recordMs <= 0)
            {
                stats.Skipped++;
                continue;
            }

            // The ordinal comparison decides whether the account sent the row. That choice drives
            // decryption, display name and preview label.
            var isSelf = string.Equals(accountUid, senderId, StringComparison.Ordinal);

            if (chatType == (int)MobileTcpConst.HistoryChatType.Group)
            {
                ProcessGroupRow(
                    accountUid,
                    resolvedSessionId,
                    senderId,
                    senderName,
                    receiverName,
                    receiverAvatar,
                    messageContent,
                    sFieldContent,
                    msgType,
                    fingerPrint,
                    row,
                    recordMs,
                    isSelf,
                    accountPrivateKey,
                    groupPrivateKeys,
                    ctx.Connection,
                    groupMessagesBySession,
                    lastGroupBySession,
                    stats);
                continue;
            }

            ProcessSingleChatRow(
                accountUid,
                chatType,
                resolvedSessionId,
                senderId,
                senderName,
                senderAvatar,
                receiverName,
                receiverAvatar,
                messageContent,
                sFieldContent,
                msgType,
                fingerPrint,
                row,
                recordMs,
                isSelf,
                accountPrivateKey,
                friendMessagesBySession,
                lastSingleBySession,
                stats);
        }

        // Each record is inserted separately. A failure is counted and logged, and the rest of the
        // batch continues, so a batch can be partly stored.
        foreach (var bucket in friendMessagesBySession.Values)
        {
            foreach (var record in bucket)
            {
                try
                {
                    ChatMessageRepository.InsertFriendMessage(ctx.Connection, record);
                    stats.InsertedMessages++;
                }
                catch (Exception ex)
                {
                    stats.InsertFailed++;
                    MobileTcpDebugLoginService.LogStatic($"history batch insert friend msg failed: {ex.Message}");
                }
            }
        }

        foreach (var bucket in groupMessagesBySession.Values)
        {
            foreach (var record in bucket)
            {
                try
                {
                    ChatMessageRepository.InsertGroupMessage(ctx.Connection, record);
                    stats.InsertedMessages++;
                    stats.InsertedGroupMessages++;
                }
                catch (Exception ex)
                {
                    stats.InsertFailed++;
                    MobileTcpDebugLoginService.LogStatic($"history batch insert group msg failed: {ex.Message}");
                }
            }
        }

        // Peer read marks are applied only after the inserts, so outgoing messages stored from
        // this same batch can be marked read too.
        ApplyDeferredPeerOutgoingReads(accountUid, ctx.Connection);

        // One alarm is upserted per single-chat session that still has a summary. Sessions whose
        // summary a clear row removed get none.
        foreach (var summary in lastSingleBySession.Values)
        {
            // A peer counts as a friend if it is in the friend table or already has a chat-message
            // alarm. This feeds ResolveAlarmType below.
            var isFriend = FriendRepository.IsFriend(ctx.Connection, accountUid, summary.SessionId)
                || ConversationRepository.HasAlarm(ctx.Connection, accountUid, BusinessType.ChatMsg, summary.SessionId);
            // Stored friend name and avatar win over the names carried in the rows. The session id
            // is the last fallback title. An empty stored avatar keeps the row avatar.
            if (FriendRepository.TryGetDisplayInfo(
                ctx.Connection,
                accountUid,
                summary.SessionId,
                out var friendName,
                out var friendAvatar))
            {
                summary.DisplayName = friendName;
                if (!string.IsNullOrWhiteSpace(friendAvatar))
                {
                    summary.AvatarFileName = friendAvatar;
                }
            }
            else if (string.IsNullOrWhiteSpace(summary.DisplayName))
            {
                summary.DisplayName = summary.SessionId;
            }

            var alarmType = ImHistoryMessageRowParser.ResolveAlarmType(
                summary.ChatType,
                isFriend,
                summary.SessionId);
            // The unread count comes from the tracker that MarkPeerUnread, ClearSession and
            // ApplyReadReceipt updated during the row loop.
            var unread = HistorySyncUnreadTracker.GetTotalForApply(
                ctx.Connection,
                accountUid,
                summary.ChatType,
                summary.SessionId,
                alarmType);
            var alarm = new ConversationAlarmRecord
            {
                AlarmType = alarmType,
                DataId = summary.SessionId,
                Title = summary.DisplayName,
                PreviewContent = summary.Preview,
                DateMs = summary.DateMs,
                UnreadCount = unread,
                FingerPrint = summary.FingerPrint,
                AvatarFileName = summary.AvatarFileName
            };

            ConversationRepository.UpsertSingleChatAlarm(ctx.Connection, accountUid, alarm);
            // After the upsert, the newest stored message for the peer is loaded and handed to the
            // preview refresh. That message can be older or newer than this batch's summary.
            var latestPreviewSingle = ChatMessageRepository.TryLoadLatestFriendMessageForPeer(
                ctx.Connection,
                accountUid,
                summary.SessionId);
            ConversationRepository.RefreshSingleChatLatestPreview(
                ctx.Connection,
                accountUid,
                summary.SessionId,
                latestPreviewSingle);

            // TouchedSessions mirrors each upserted alarm, so BatchProcessed listeners can refresh
            // the list without re-reading the database.
            stats.UpsertedAlarms++;
            stats.TouchedSessions.Add(new HistoryTouchedSession
            {
                SessionId = summary.SessionId,
                AlarmType = alarmType,
                Title = summary.DisplayName,
                Preview = summary.Preview,
                DateMs = summary.DateMs,
                UnreadCount = unread
            });
        }

        // The roster count is used only in the skipped-groups log line.
        var groupRosterCount = GroupRepository.CountGroups(ctx.Connection, accountUid);
        var skippedGroups = 0;

        foreach (var summary in lastGroupBySession.Values)
        {
            // This is true only when the batch buffered at least one non-SystemTips message for
            // the group. For example, a group with only two system tips in the batch passes false.
            var hadGroupMessages = groupMessagesBySession.TryGetValue(
                    summary.SessionId,
                    out var sessionGroupMessages)
                && sessionGroupMessages.Exists(
                    m => m.MsgType != (int)MobileTcpConst.ChatMessageType.SystemTips);

            // Groups the repository decides not to show are counted and skip the alarm upsert.
            // Their messages were already inserted above.
            if (!ConversationRepository.ShouldShowGroupConversation(
                    ctx.Connection,
                    accountUid,
                    summary.SessionId,
                    hadChatHistory: hadGroupMessages,
                    true))
            {
                skippedGroups++;
                continue;
            }

            // The stored group name replaces the row's receiver name, with the group id as last
            // fallback. The stored avatar is only used when it is non-empty.
            if (GroupRepository.TryGetDisplayInfo(
                ctx.Connection,
                accountUid,
                summary.SessionId,
                out var groupName,
                out _))
            {
                summary.DisplayName = groupName;
            }
            else if (string.IsNullOrWhiteSpace(summary.DisplayName))
            {
                summary.DisplayName = summary.SessionId;
            }

            if (GroupRepository.TryGetAvatarFileName(
                    ctx.Connection,
                    accountUid,
                    summary.SessionId,
                    out var groupAvatar)
                && !string.IsNullOrWhiteSpace(groupAvatar))
            {
                summary.AvatarFileName = groupAvatar;
            }

            // Group alarms always use the Group business type, unlike single chats, whose type
            // depends on friendship.
            var alarmType = BusinessType.Group;
            var groupUnread = HistorySyncUnreadTracker.GetTotalForApply(
                ctx.Connection,
                accountUid,
                (int)MobileTcpConst.HistoryChatType.Group,
                summary.SessionId,
                alarmType);
            var groupAlarmRecord = new ConversationAlarmRecord
            {
                AlarmType = alarmType,
                DataId = summary.SessionId,
                Title = summary.DisplayName,
                PreviewContent = summary.Preview,
                DateMs = summary.DateMs,
                UnreadCount = groupUnread,
                FingerPrint = summary.FingerPrint,
                AvatarFileName = summary.AvatarFileName
            };

            ConversationRepository.UpsertGroupChatAlarm(
                ctx.Connection,
                accountUid,
                groupAlarmRecord);
            var latestPreviewGroup = ChatMessageRepository.TryLoadLatestGroupMessageForGroup(
                ctx.Connection,
                accountUid,
                summary.SessionId);
            ConversationRepository.RefreshGroupChatLatestPreview(
                ctx.Connection,
                accountUid,
                summary.SessionId,
                latestPreviewGroup);

            stats.UpsertedAlarms++;
            stats.UpsertedGroupAlarms++;
            stats.TouchedSessions.Add(new HistoryTouchedSession
            {
                SessionId = summary.SessionId,
                AlarmType = alarmType,
                Title = summary.DisplayName,
                Preview = summary.Preview,
                DateMs = summary.DateMs,
                UnreadCount = groupUnread
            });
        }

        if (skippedGroups > 0)
        {
            MobileTcpDebugLoginService.LogStatic(
                $"history group alarms skipped={skippedGroups}, rosterGroups={groupRosterCount}.");
        }

        // The bootstrap runs only when no alarm at all was upserted, for example when every row
        // was a duplicate or a command. It rebuilds conversations from stored messages instead.
        if (stats.UpsertedAlarms == 0)
        {
            ConversationBootstrapService.EnsureMissingFromFriendMessages(
                ctx.Connection,
                accountUid);
            ConversationBootstrapService.EnsureMissingFromGroupMessages(
                ctx.Connection,
                accountUid);
        }

        // Alarm maintenance runs on every call that reaches this point, whatever the counters say.
        ConversationRepository.RunPostHistoryAlarmMaintenance(
            ctx.Connection,
            accountUid);

        // Example: one friend and one group clear give "2[f:p1@500,g:g7@900]", written as prefix,
        // session id, then the cut-off time.
        var clearSummary = stats.ClearedSessions.Count == 0
            ? "0"
            : $"{stats.ClearedSessions.Count}[{string.Join(",", stats.ClearedSessions.ConvertAll(c => (c.IsGroup ? "g:" : "f:") + c.SessionId + "@" + c.BeforeDateMs))}]";

        MobileTcpDebugLoginService.LogStatic(
            $"history batch processed total={stats.TotalRows}, " +
            $"inserted={stats.InsertedMessages}, groupInserted={stats.InsertedGroupMessages}, " +
            $"alarms={stats.UpsertedAlarms}, groupAlarms={stats.UpsertedGroupAlarms}, " +
            $"friend={stats.FriendRows}, guest={stats.GuestRows}, group={stats.GroupRows}, " +
            $"text={stats.TextRows}, cmd={stats.CommandRows}, clear={clearSummary}, skip={stats.Skipped}, " +
            $"dup={stats.DuplicateInBatch + stats.DuplicateQoS}, insertFailed={stats.InsertFailed}.");

        // Subscribers run on the same thread as Process, after the connection work is finished.
        if (stats.ClearedSessions.Count > 0)
        {
            SessionsClearedDuringBatch?.Invoke(accountUid, stats.ClearedSessions);
        }

        return stats;
    }

    /// <summary>
    /// Handles one clear row. It drops unread state, records the cleared session, and deletes
    /// stored messages older than the cut. It trims buffered rows and the summary by the same rule,
    /// so records still waiting for insert cannot bring cleared messages back. It then refreshes
    /// the conversation preview with the cut.
    /// </summary>
    private static void ApplyHistoryClearBefore(
        string accountUid,
        int chatType,
        string sessionId,
        long beforeDateMs,
        SqliteConnection connection,
        Dictionary<string, List<FriendChatMessageRecord>> friendMessagesBySession,
        Dictionary<string, List<GroupChatMessageRecord>> groupMessagesBySession,
        Dictionary<string, SessionSummary> lastSingleBySession,
        Dictionary<string, SessionSummary> lastGroupBySession,
        HistoryMessageBatchStats stats)
    {
        // Clear rows are counted as command rows, the same as the rows handled in
        // HandleCommandMessage.
        stats.CommandRows++;
        HistorySyncUnreadTracker.ClearSession(chatType, sessionId);
        stats.ClearedSessions.Add(new HistoryClearedSession
        {
            SessionId = sessionId,
            IsGroup = chatType == (int)MobileTcpConst.HistoryChatType.Group,
            ChatType = chatType,
            BeforeDateMs = beforeDateMs
        });

        if (chatType == (int)MobileTcpConst.HistoryChatType.Group)
        {
            var deleted = ChatMessageRepository.DeleteGroupMessagesBefore(
                connection,
                accountUid,
                sessionId,
                beforeDateMs);
            // The buffers must be trimmed here because the insert loop runs after all rows.
            // Without this, older rows from earlier in the sorted batch would be written after the
            // delete.
            TrimGroupBucket(groupMessagesBySession, sessionId, beforeDateMs);
            TrimLastSummary(lastGroupBySession, sessionId, beforeDateMs);
            var groupLatest = ChatMessageRepository.TryLoadLatestGroupMessageForGroup(
                connection,
                accountUid,
                sessionId);
            // The refresh gets no fallback message, only the cut time. The loaded leftover is used
            // in the log line.
            ConversationRepository.RefreshGroupChatLatestPreview(
                connection,
                accountUid,
                sessionId,
                fallbackLatest: null,
                clearBeforeDateMs: beforeDateMs);

            MobileTcpDebugLoginService.LogStatic(
                $"history clear group session={sessionId}, before={beforeDateMs}, deleted={deleted}, leftoverLatest={groupLatest != null}.");
            return;
        }

        var deletedFriend = ChatMessageRepository.DeleteFriendMessagesBefore(
            connection,
            accountUid,
            sessionId,
            beforeDateMs);
        // Same order as the group branch: delete stored rows, trim buffered ones, then refresh the
        // preview.
        TrimFriendBucket(friendMessagesBySession, sessionId, beforeDateMs);
        TrimLastSummary(lastSingleBySession, sessionId, beforeDateMs);
        var friendLatest = ChatMessageRepository.TryLoadLatestFriendMessageForPeer(
            connection,
            accountUid,
            sessionId);
        ConversationRepository.RefreshSingleChatLatestPreview(
            connection,
            accountUid,
            sessionId,
            fallbackLatest: null,
            clearBeforeDateMs: beforeDateMs);

        MobileTcpDebugLoginService.LogStatic(
            $"history clear single session={sessionId}, before={beforeDateMs}, deleted={deletedFriend}, leftoverLatest={friendLatest != null}.");

        MobileTcpDebugLoginService.LogStatic(
            $"history clear single session={sessionId}, before={beforeDateMs}, deleted={deletedFriend}.");
    }

    /// <summary>
    /// Removes buffered friend records strictly older than the cut and drops the bucket if it ends
    /// up empty. For example, dates 100, 200 and 300 with a cut of 200 leave 200 and 300.
    /// </summary>
    private static void TrimFriendBucket(
        Dictionary<string, List<FriendChatMessageRecord>> messagesBySession,
        string sessionId,
        long beforeDateMs)
    {
        if (!messagesBySession.TryGetValue(sessionId, out var bucket))
        {
            return;
        }

        bucket.RemoveAll(record => record.DateMs < beforeDateMs);
        if (bucket.Count == 0)
        {
            messagesBySession.Remove(sessionId);
        }
    }

    /// <summary>
    /// Same rule as TrimFriendBucket for group records. A record dated exactly at the cut is kept.
    /// </summary>
    private static void TrimGroupBucket(
        Dictionary<string, List<GroupChatMessageRecord>> messagesByGroup,
        string groupId,
        long beforeDateMs)
    {
        if (!messagesByGroup.TryGetValue(groupId, out var bucket))
        {
            return;
        }

        bucket.RemoveAll(record => record.DateMs < beforeDateMs);
        if (bucket.Count == 0)
        {
            messagesByGroup.Remove(groupId);
        }
    }

    /// <summary>
    /// The summary is the newest buffered row of its session, so if it is older than the cut, every
    /// buffered row was too. Removing it means the session gets no alarm upsert unless a later row
    /// adds a new one.
    /// </summary>
    private static void TrimLastSummary(
        Dictionary<string, SessionSummary> lastBySession,
        string sessionId,
        long beforeDateMs)
    {
        if (lastBySession.TryGetValue(sessionId, out var summary) && summary.DateMs < beforeDateMs)
        {
            lastBySession.Remove(sessionId);
        }
    }

    /// <summary>
    /// Turns one single-chat row into a buffered record and, when it is the newest so far, the
    /// session summary. Expired rows return before anything is marked or buffered.
    /// </summary>
    private static void ProcessSingleChatRow(
        string accountUid,
        int chatType,
        string sessionId,
        string senderId,
        string senderName,
        string senderAvatar,
        string receiverName,
        string receiverAvatar,
        string messageContent,
        string sFieldContent,
        int msgType,
        string fingerPrint,
        IReadOnlyList<string> row,
        long dateMs,
        bool isSelf,
        string accountPrivateKey,
        Dictionary<string, List<FriendChatMessageRecord>> messagesBySession,
        Dictionary<string, SessionSummary> lastBySession,
        HistoryMessageBatchStats stats)
    {
        var plainText = DecryptSingleChatText(
            accountUid,
            senderId,
            messageContent,
            sFieldContent,
            msgType,
            accountPrivateKey);

        // The conversation is labelled with the other party. For a row the account sent, that is
        // the receiver's name and avatar; otherwise it is the sender's.
        var displayName = isSelf ? receiverName : senderName;
        var avatar = isSelf ? receiverAvatar : senderAvatar;
        var quote = ImHistoryMessageRowParser.TryGetQuoteMeta(row);
        var forward = ImHistoryMessageRowParser.TryGetForwardMeta(row);
        // The row's valid time is passed through the auto-clear service for this peer. A positive
        // result at or before server time now means the row has already expired and is discarded.
        var validTime = ImAutoClearService.ResolveExpireTime(
            ImHistoryMessageRowParser.TryGetValidTime(row),
            sessionId,
            dateMs,
            isGroup: false);
        var now = ServerClock.NowMs();
        if (validTime > 0 && validTime <= now)
        {
            return;
        }

        // Unread is marked only for rows that survive the expiry check. The tracker gets both the
        // sender and the account, so it can tell whether the row is the account's own.
        HistorySyncUnreadTracker.MarkPeerUnread(chatType, sessionId, dateMs, senderId, accountUid);
        var record = new FriendChatMessageRecord
        {
            AccountUid = accountUid,
            PeerUid = sessionId,
            SenderId = senderId,
            SenderDisplayName = displayName,
            DateMs = dateMs,
            Text = plainText,
            FingerPrint = fingerPrint,
            SendStatus = ChatMessageSendStatus.BeReceived,
            MsgType = msgType,
            ExpireTime = validTime,
            QuoteFp = quote?.QuoteFp,
            QuoteSenderUid = quote?.QuoteSenderUid,
            QuoteSenderNick = quote?.QuoteSenderNick,
            QuoteStatus = quote?.QuoteStatus ?? 0,
            QuoteContent = quote?.QuoteContent,
            QuoteType = quote?.QuoteType ?? 0,
            IsForward = forward?.IsForward ?? false,
            ForwardFromUid = forward?.ForwardFromUid,
            ForwardFromFp = forward?.ForwardFromFp
        };

        if (!messagesBySession.TryGetValue(sessionId, out var sessionBucket))
        {
            sessionBucket = new List<FriendChatMessageRecord>();
            messagesBySession[sessionId] = sessionBucket;
        }

        sessionBucket.Add(record);
        var preview = ImMessagePreviewHelper.BuildPreview(plainText, msgType);
        // With >=, a row sharing the summary's date replaces it. Since rows arrive in date order,
        // the later row of a tie wins.
        if (!lastBySession.TryGetValue(sessionId, out var summary) || dateMs >= summary.DateMs)
        {
            lastBySession[sessionId] = new SessionSummary
            {
                ChatType = chatType,
                SessionId = sessionId,
                DisplayName = displayName,
                AvatarFileName = string.IsNullOrWhiteSpace(avatar) ? null : avatar,
                Preview = preview,
                DateMs = dateMs,
                FingerPrint = fingerPrint,
                MsgType = msgType
            };
        }

        // Any single-chat type other than Friend is counted as a guest row.
        if (chatType == (int)MobileTcpConst.HistoryChatType.Friend)
        {
            stats.FriendRows++;
        }
        else
        {
            stats.GuestRows++;
        }

        if (msgType == (int)MobileTcpConst.ChatMessageType.Text)
        {
            stats.TextRows++;
        }
    }

    /// <summary>
    /// Group counterpart of ProcessSingleChatRow. It uses the group key for decryption, keeps the
    /// protocol fingerprint next to the row fingerprint, and prefixes previews with the sender
    /// label.
    /// </summary>
    private static void ProcessGroupRow(
        string accountUid,
        string groupId,
        string senderId,
        string senderName,
        string receiverName,
        string receiverAvatar,
        string messageContent,
        string sFieldContent,
        int msgType,
        string fingerPrint,
        IReadOnlyList<string> row,
        long dateMs,
        bool isSelf,
        string accountPrivateKey,
        Dictionary<string, string> groupPrivateKeys,
        SqliteConnection connection,
        Dictionary<string, List<GroupChatMessageRecord>> messagesByGroup,
        Dictionary<string, SessionSummary> lastByGroup,
        HistoryMessageBatchStats stats)
    {
        // The key is taken from the preloaded map under any canonical alias of the group. An empty
        // or missing entry falls back to a fresh lookup, which also fills the map for later rows.
        var groupPrivateKey = PeerSessionIdHelper.TryGetUnderCanonicalAliases(
            groupPrivateKeys,
            groupId,
            out var cached)
            && !string.IsNullOrWhiteSpace(cached)
                ? cached
                : ResolveBatchGroupPrivateKey(accountUid, groupId, connection, groupPrivateKeys);

        var plainText = DecryptGroupChatText(
            accountUid,
            senderId,
            messageContent,
            sFieldContent,
            msgType,
            accountPrivateKey,
            groupPrivateKey);
        // Only logs. A Text row whose body still looks encrypted is stored as it is, and the log
        // notes whether a key was found.
        if (msgType == (int)MobileTcpConst.ChatMessageType.Text
            && RsaEncryptionHelper.LooksLikeEncryptedPayload(plainText))
        {
            MobileTcpDebugLoginService.LogStatic(
                $"history group decrypt still cipher gid={groupId}, hasKey={!string.IsNullOrWhiteSpace(groupPrivateKey)}, mLen={messageContent?.Length ?? 0}");
        }

        // System tips text is rewritten by the auto-clear service before it is stored and
        // previewed.
        if (msgType == (int)MobileTcpConst.ChatMessageType.SystemTips)
        {
            plainText = ImAutoClearService.ResolveGroupSystemDisplayText(
                groupId,
                plainText,
                applyLocalSetting: true);
        }

        var displayName = string.IsNullOrWhiteSpace(senderName) ? senderId : senderName;
        // The protocol fingerprint is used when the row has one and otherwise falls back to the
        // row fingerprint. The summary keeps the row fingerprint.
        var persistedFingerPrint =
            ImHistoryMessageRowParser.GetGroupProtocolFingerPrint(row) ?? fingerPrint;
        var quote = ImHistoryMessageRowParser.TryGetQuoteMeta(row);
        var forward = ImHistoryMessageRowParser.TryGetForwardMeta(row);
        var validTime = ImAutoClearService.ResolveExpireTime(
            ImHistoryMessageRowParser.TryGetValidTime(row),
            groupId,
            dateMs,
            isGroup: true);
        var now = ServerClock.NowMs();
        if (validTime > 0 && validTime <= now)
        {
            return;
        }

        HistorySyncUnreadTracker.MarkPeerUnread(
            (int)MobileTcpConst.HistoryChatType.Group,
            groupId,
            dateMs,
            senderId,
            accountUid);
        var record = new GroupChatMessageRecord
        {
            AccountUid = accountUid,
            GroupId = groupId,
            SenderId = senderId,
            SenderDisplayName = displayName,
            DateMs = dateMs,
            Text = plainText,
            FingerPrint = fingerPrint,
            ProtocolFingerPrint = persistedFingerPrint,
            SendStatus = ChatMessageSendStatus.BeReceived,
            MsgType = msgType,
            ExpireTime = validTime,
            QuoteFp = quote?.QuoteFp,
            QuoteSenderUid = quote?.QuoteSenderUid,
            QuoteSenderNick = quote?.QuoteSenderNick,
            QuoteStatus = quote?.QuoteStatus ?? 0,
            QuoteContent = quote?.QuoteContent,
            QuoteType = quote?.QuoteType ?? 0,
            IsForward = forward?.IsForward ?? false,
            ForwardFromUid = forward?.ForwardFromUid,
            ForwardFromFp = forward?.ForwardFromFp
        };

        if (!messagesByGroup.TryGetValue(groupId, out var groupBucket))
        {
            groupBucket = new List<GroupChatMessageRecord>();
            messagesByGroup[groupId] = groupBucket;
        }

        groupBucket.Add(record);
        // The account's own rows use the localized label for the account. Others use the display
        // name, which falls back to the sender id.
        var senderLabel = isSelf ? L10n.S("Main_Me") : displayName;
        var preview = ImMessagePreviewHelper.BuildPreview(plainText, msgType);
        // System tips and auto-clear rows show their preview alone. Other rows read "label:
        // preview", for example "Ann: hi".
        var previewText = msgType is (int)MobileTcpConst.ChatMessageType.SystemTips
            or (int)MobileTcpConst.ChatMessageType.AutoClear
            ? preview
            : senderLabel + ": " + preview;

        // The row's receiver name is used as the group title until the stored group name replaces
        // it in Process.
        var groupTitle = string.IsNullOrWhiteSpace(receiverName) ? groupId : receiverName;
        if (!lastByGroup.TryGetValue(groupId, out var groupSummary) || dateMs >= groupSummary.DateMs)
        {
            lastByGroup[groupId] = new SessionSummary
            {
                ChatType = (int)MobileTcpConst.HistoryChatType.Group,
                SessionId = groupId,
                DisplayName = groupTitle,
                AvatarFileName = string.IsNullOrWhiteSpace(receiverAvatar) ? null : receiverAvatar,
                Preview = previewText,
                DateMs = dateMs,
                FingerPrint = fingerPrint,
                MsgType = msgType
            };
        }

        stats.GroupRows++;
        if (msgType == (int)MobileTcpConst.ChatMessageType.Text)
        {
            stats.TextRows++;
        }
    }

    /// <summary>
    /// Throws at once if the token is already cancelled. The token passed to Task.Run only stops a
    /// task that has not yet started, so Process itself runs to the end once begun.
    /// </summary>
    public static Task<HistoryMessageBatchStats> ProcessAsync(
        string accountUid,
        IReadOnlyList<IReadOnlyList<string>> rows,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.Run(() =>
        {
            var stats = Process(accountUid, rows);
            // BatchProcessed fires only on this path, after Process has returned, on the pool
            // thread.
            BatchProcessed?.Invoke(stats);
            return stats;
        }, cancellationToken);
    }

    /// <summary>
    /// Applies the peer read times noted during the row loop, each to its session's outgoing
    /// messages up to that time. A failure is logged per session and does not stop the others.
    /// </summary>
    private static void ApplyDeferredPeerOutgoingReads(string accountUid, SqliteConnection connection)
    {
        foreach (var (chatType, sessionId, readMs) in HistorySyncUnreadTracker.SnapshotPeerOutgoingReads())
        {
            try
            {
                if (chatType == (int)MobileTcpConst.HistoryChatType.Group)
                {
                    ChatMessageRepository.MarkGroupOutgoingReadUpTo(
                        connection,
                        accountUid,
                        sessionId,
                        readMs);
                }
                else
                {
                    ChatMessageRepository.MarkFriendOutgoingReadUpTo(
                        connection,
                        accountUid,
                        sessionId,
                        readMs);
                }
            }
            catch (Exception ex)
            {
                MobileTcpDebugLoginService.LogStatic(
                    $"history peer read apply failed session={sessionId}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Applies one command row to stored data or to the unread tracker. Read receipts,
    /// multi-deletions, revokes and face replies need their payload decrypted. Clear-unread needs
    /// no payload, and any other command type is counted and ignored.
    /// </summary>
    private static void HandleCommandMessage(
        string accountUid,
        int chatType,
        string sessionId,
        string senderId,
        IReadOnlyList<string> row,
        int msgType,
        HistoryMessageBatchStats stats,
        string accountPrivateKey,
        Dictionary<string, string> groupPrivateKeys,
        SqliteConnection connection)
    {
        stats.CommandRows++;
        // Clear-unread only resets tracker state and never reads a payload.
        if (msgType == (int)MobileTcpConst.ChatMessageType.ClearUnread)
        {
            HistorySyncUnreadTracker.ClearSession(chatType, sessionId);
            return;
        }

        var isReadReceipt = msgType == MobileTcpConst.MsgTypeRead;
        var isMultiMessagesDel = msgType == MobileTcpConst.MsgTypeMultiDeletions || msgType == MobileTcpConst.MsgTypeMultiDeletion || msgType == MobileTcpConst.MsgTypeRevoke;
        var isFaceReply = msgType == MobileTcpConst.MsgTypeFaceReply;
        if (!isReadReceipt && !isMultiMessagesDel && !isFaceReply)
        {
            return;
        }

        ImHistoryMessageRowParser.TryGetString(row, 8, out var messageContent);
        ImHistoryMessageRowParser.TryGetString(row, 9, out var sFieldContent);
        string? decryptedPayload;
        // Group payloads use the group key, with the same cache-then-lookup fallback as
        // ProcessGroupRow. Other chats use the account key.
        if (chatType == (int)MobileTcpConst.HistoryChatType.Group)
        {
            if (!PeerSessionIdHelper.TryGetUnderCanonicalAliases(
                    groupPrivateKeys,
                    sessionId,
                    out var groupPrivateKey)
                || string.IsNullOrWhiteSpace(groupPrivateKey))
            {
                groupPrivateKey = ResolveBatchGroupPrivateKey(
                    accountUid,
                    sessionId,
                    connection,
                    groupPrivateKeys);
            }

            decryptedPayload = DecryptGroupChatText(
                accountUid,
                senderId,
                messageContent,
                sFieldContent,
                msgType,
                accountPrivateKey,
                groupPrivateKey);
        }
        else
        {
            decryptedPayload = DecryptSingleChatText(
                accountUid,
                senderId,
                messageContent,
                sFieldContent,
                msgType,
                accountPrivateKey);
        }

        // An empty payload means nothing usable came back, so the command has no effect.
        if (string.IsNullOrWhiteSpace(decryptedPayload))
        {
            return;
        }

        if (isFaceReply)
        {
            var faceReply = ReplayFaceData.FromJson(decryptedPayload);
            if (faceReply == null
                || string.IsNullOrWhiteSpace(faceReply.FpForMessage))
            {
                return;
            }

            // A face reply without a positive row date is stamped with the current UTC time.
            var replyDateMs = ImHistoryMessageRowParser.GetMessageDate(row);
            if (replyDateMs <= 0)
            {
                replyDateMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            }

            if (chatType == (int)MobileTcpConst.HistoryChatType.Group)
            {
                // The reaction is attached to the message whose fingerprint the payload names,
                // with the command sender as the reactor.
                ChatMessageRepository.UpdateGroupFaceReply(
                    connection,
                    accountUid,
                    sessionId,
                    faceReply.FpForMessage,
                    senderId,
                    faceReply.FaceName ?? string.Empty,
                    replyDateMs);
            }
            else
            {
                ChatMessageRepository.UpdateFriendFaceReply(
                    connection,
                    accountUid,
                    sessionId,
                    faceReply.FpForMessage,
                    senderId,
                    faceReply.FaceName ?? string.Empty,
                    replyDateMs);
            }

            return;
        }

        // Deletions and revokes run in this order: media cleanup, soft delete of the named
        // messages, marking quotes of them unavailable, then a preview refresh. After that, the
        // conversation no longer shows a removed message.
        if (isMultiMessagesDel)
        {
            var fingerPrints = MultiMessagesDelMeta.ParseFingerPrintsFromCommandPayload(
                decryptedPayload);
            if (fingerPrints.Count == 0)
            {
                return;
            }

            var isGroup = chatType == (int)MobileTcpConst.HistoryChatType.Group;
            ChatMessageRepository.CleanupMediaByFingerPrints(
                connection,
                accountUid,
                sessionId,
                isGroup,
                fingerPrints);

            if (isGroup)
            {
                ChatMessageRepository.SoftDeleteGroupMessagesByFingerPrints(
                    connection,
                    accountUid,
                    sessionId,
                    fingerPrints);
            }
            else
            {
                ChatMessageRepository.SoftDeleteFriendMessagesByFingerPrints(
                    connection,
                    accountUid,
                    sessionId,
                    fingerPrints);
            }

            ChatMessageRepository.MarkQuotesUnavailableByQuoteFingerPrints(
                connection,
                accountUid,
                sessionId,
                isGroup,
                fingerPrints);

            if (isGroup)
            {
                var latestGroup = ChatMessageRepository.TryLoadLatestGroupMessageForGroup(
                    connection,
                    accountUid,
                    sessionId);
                ConversationRepository.RefreshGroupChatLatestPreview(
                    connection,
                    accountUid,
                    sessionId,
                    latestGroup);
            }
            else
            {
                var latestFriend = ChatMessageRepository.TryLoadLatestFriendMessageForPeer(
                    connection,
                    accountUid,
                    sessionId);
                ConversationRepository.RefreshSingleChatLatestPreview(
                    connection,
                    accountUid,
                    sessionId,
                    latestFriend);
            }

            return;
        }

        // An exception while parsing the receipt ends the handling with no effect. So does a read
        // time that is not positive.
        try
        {
            var receipt = ChatReadReceiptService.TryParseReadReceipt(decryptedPayload);
            var readMs = receipt.ReadTimestampMs;
            if (readMs <= 0)
            {
                return;
            }

            // A receipt the account sent updates the account's own unread state at once. A peer's
            // receipt is only noted here and applied after the inserts in
            // ApplyDeferredPeerOutgoingReads.
            if (string.Equals(accountUid, senderId, StringComparison.Ordinal))
            {
                HistorySyncUnreadTracker.ApplyReadReceipt(chatType, sessionId, readMs);
            }
            else
            {
                HistorySyncUnreadTracker.NotePeerOutgoingRead(chatType, sessionId, readMs);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Builds the group id to private key map used for this batch. Each key is stored under every
    /// canonical alias of its group and also handed to the group chat service cache. If loading
    /// throws, the entries added so far are still returned and the failure is logged.
    /// </summary>
    private static Dictionary<string, string> PreloadGroupPrivateKeys(
        SqliteConnection connection,
        string accountUid)
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        var loaded = 0;
        try
        {
            var groups = GroupRepository.LoadAll(connection, accountUid);
            foreach (var group in groups)
            {
                // Groups without an id or private key are left out, so rows for them go through
                // ResolveBatchGroupPrivateKey instead.
                if (group == null
                    || string.IsNullOrWhiteSpace(group.GroupId)
                    || string.IsNullOrWhiteSpace(group.PrivateKey))
                {
                    continue;
                }

                var gid = group.GroupId;
                var pem = group.PrivateKey;
                PeerSessionIdHelper.PutUnderCanonicalAliases(map, gid, pem);
                ImGroupChatService.CacheGroupKeys(gid, group.PublicKey, pem);
                loaded++;
            }
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic(
                $"preload group private keys failed: {ex.Message}");
        }

        MobileTcpDebugLoginService.LogStatic($"history preload group private keys count={loaded}");
        return map;
    }

    /// <summary>
    /// Looks up a group key that the preload did not supply. Any key found is added to the shared
    /// map under all aliases, so later rows of the same group skip this lookup. Returns null when
    /// no key is found.
    /// </summary>
    private static string? ResolveBatchGroupPrivateKey(
        string accountUid,
        string groupId,
        SqliteConnection connection,
        Dictionary<string, string> groupPrivateKeys)
    {
        var pem = ImGroupChatService.TryResolveGroupPrivateKey(groupId, connection, accountUid);
        if (string.IsNullOrWhiteSpace(pem))
        {
            return null;
        }

        PeerSessionIdHelper.PutUnderCanonicalAliases(groupPrivateKeys, groupId, pem);
        return pem;
    }

    /// <summary>
    /// Returns the plain text of a single-chat body, or the raw content whenever decryption is not
    /// attempted, yields null or throws. Burn-after-read rows and calls with no account key are
    /// returned unchanged.
    /// </summary>
    private static string? DecryptSingleChatText(
        string accountUid,
        string senderId,
        string? messageContent,
        string? sFieldContent,
        int msgType,
        string? privateKey)
    {
        if (msgType == (int)MobileTcpConst.ChatMessageType.BurnAfterRead
            || string.IsNullOrWhiteSpace(privateKey))
        {
            return messageContent;
        }

        try
        {
            // For rows the account sent, the second column is decrypted, and an empty second
            // column falls through to the raw content. For rows from others, the main content is
            // decrypted with the same account key.
            if (string.Equals(accountUid, senderId, StringComparison.Ordinal))
            {
                if (!string.IsNullOrWhiteSpace(sFieldContent))
                {
                    return RsaEncryptionHelper.DecryptMessage(sFieldContent, privateKey) ?? messageContent;
                }
            }
            else if (!string.IsNullOrWhiteSpace(messageContent))
            {
                return RsaEncryptionHelper.DecryptMessage(messageContent, privateKey) ?? messageContent;
            }
        }
        catch
        {
        }

        return messageContent;
    }

    /// <summary>
    /// Only the group key is used here. A missing key, empty content, an empty decryption result or
    /// an exception all return the raw content unchanged.
    /// </summary>
    private static string? DecryptGroupChatText(
        string accountUid,
        string senderId,
        string? messageContent,
        string? sFieldContent,
        int msgType,
        string? accountPrivateKey,
        string? groupPrivateKey)
    {
        if (msgType == (int)MobileTcpConst.ChatMessageType.BurnAfterRead)
        {
            return messageContent;
        }

        try
        {
            if (!string.IsNullOrWhiteSpace(messageContent)
                && !string.IsNullOrWhiteSpace(groupPrivateKey))
            {
                var decrypted = RsaEncryptionHelper.DecryptMessage(messageContent, groupPrivateKey);
                if (!string.IsNullOrEmpty(decrypted))
                {
                    return decrypted;
                }
            }
        }
        catch
        {
        }

        return messageContent;
    }

    /// <summary>
    /// Holds the newest row per session until the alarm upsert. Title and avatar are settable, so
    /// Process can replace them with stored friend or group info, while ChatType and SessionId stay
    /// fixed once built.
    /// </summary>
    private sealed class SessionSummary
    {
        public int ChatType { get; init; }
        public string SessionId { get; init; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string? AvatarFileName { get; set; }
        public string Preview { get; set; } = string.Empty;
        public long DateMs { get; set; }
        public string FingerPrint { get; set; } = string.Empty;
        public int MsgType { get; set; }
    }
}
