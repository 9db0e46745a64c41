/*
 * Reads and writes one account's conversation list rows. Every targeted statement addresses a row
 * by account, type and a numerically compared id, through the shared RowMatch clause and the
 * Command helper, which binds those three parameters. Writers go through Upsert, which tries an
 * UPDATE and inserts only when nothing matched, so pin state and drafts survive a rewrite. Preview
 * refreshes take the newest visible message from ChatMessageRepository, fall back to a message the
 * caller supplies, and pass the result to ApplyLatest, where a null preview means the conversation
 * is empty. Maintenance merges stranger rows into friend rows, and the draft methods create a
 * placeholder row through EnsureRow before writing.
 */
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using PigeonChat.Localization;
using PigeonChat.MobileTcp;
using PigeonChat.MobileTcp.Models;
using PigeonChat.Services;

namespace PigeonChat.LocalDb;

/// <summary>
/// 会话列表（表 alarms_history，按 _acount_uid 隔离；与 Android alarm 表对齐）。
/// One row per (alarmType, dataId): 4 friend chat, 8 stranger chat, 9 group chat, 1 the new-friend
/// reminder. flag_num holds the unread count, alarms_protocal the fingerprint of the message the
/// preview shows; the boolean columns hold "1" or "0". Ids compare as the same number
/// ("123" = "0123", PeerSessionIdHelper).
/// </summary>
public static class ConversationRepository
{
    private const string Table = AndroidDbSchema.TableAlarmsHistory;

    /// <summary>
    /// Combined with Command's three parameters in almost every targeted statement; dataId goes
    /// through the helper's digit-id SQL, so leading zeros on either side do not split one
    /// conversation into two rows.
    /// </summary>
    private static readonly string RowMatch =
        "_acount_uid = $accountUid AND alarmType = $alarmType AND "
        + PeerSessionIdHelper.SqlDigitIdEquals("dataId", "$dataId");

    /// <summary>
    /// Like RowMatch but without a type, so a preview refresh updates a peer's friend row and
    /// stranger row together when both exist; the types are text literals because alarmType is
    /// stored as text.
    /// </summary>
    private static readonly string SingleChatMatch =
        "_acount_uid = $accountUid AND alarmType IN ('4', '8') AND "
        + PeerSessionIdHelper.SqlDigitIdEquals("dataId", "$dataId");

    /// <summary>全部会话行：置顶在前，再按时间倒序。</summary>
    public static IReadOnlyList<ConversationListRecord> LoadAll(SqliteConnection connection, string accountUid)
    {
        using var cmd = connection.CreateCommand();
        // Pinned rows sort first because the CASE yields 1 for them; within each group newer dates
        // come first, and rows with equal dates are ordered by the higher _id first.
        cmd.CommandText =
            $"""
SELECT alarmType, dataId, title, alarm_content, date, flag_num, alarms_protocal, avatar_file_name,
       is_always_top, is_at_me, compose_draft_content, compose_draft_images
FROM {Table}
WHERE _acount_uid = $accountUid
ORDER BY CASE WHEN is_always_top = '1' THEN 1 ELSE 0 END DESC, date DESC, _id DESC
""";
        cmd.Parameters.AddWithValue("$accountUid", accountUid);
        var list = new List<ConversationListRecord>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // Text columns go through ReadString, so NULL becomes empty and non-text values are
            // converted; flag columns count as set only when exactly "1", and a non-numeric type
            // or unread count parses to 0.
            list.Add(new ConversationListRecord
            {
                AlarmType = ParseInt(ReadString(reader, 0)),
                DataId = ReadString(reader, 1),
                Title = ReadString(reader, 2),
                PreviewContent = ReadString(reader, 3),
                DateMs = reader.IsDBNull(4) ? 0 : reader.GetInt64(4),
                UnreadCount = ParseInt(ReadString(reader, 5)),
                FingerPrint = ReadString(reader, 6),
                AvatarFileName = reader.IsDBNull(7) ? null : reader.GetString(7),
                IsAlwaysTop = ReadString(reader, 8) == "1",
                IsAtMe = ReadString(reader, 9) == "1",
                ComposeDraftContent = reader.IsDBNull(10) ? null : reader.GetString(10),
                ComposeDraftImages = reader.IsDBNull(11) ? null : reader.GetString(11),
            });
        }

        return list;
    }

    /// <summary>单聊 / 群聊会话行数（不含「新的朋友」提醒行）。</summary>
    public static int CountChatAlarms(SqliteConnection connection, string accountUid)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = $"SELECT COUNT(*) FROM {Table} WHERE _acount_uid = $accountUid AND alarmType IN ('4', '8', '9')";
        cmd.Parameters.AddWithValue("$accountUid", accountUid);
        // COUNT(*) comes back as a 64-bit integer, and Convert narrows it to int.
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    public static bool HasAlarm(SqliteConnection connection, string accountUid, int alarmType, string dataId)
    {
        // A blank id reports no row without querying; EnsureRow then reaches Upsert, which also
        // ignores blank ids, so no row is ever made for one.
        if (string.IsNullOrWhiteSpace(dataId))
            return false;

        using var cmd = Command(connection, $"SELECT 1 FROM {Table} WHERE {RowMatch} LIMIT 1", accountUid, alarmType, dataId);
        // The SELECT returns either 1 or no row, so a null from ExecuteScalar means the row is
        // absent.
        return cmd.ExecuteScalar() != null;
    }

    /// <summary>会话行的未读数；无此行为 0。</summary>
    public static int TryGetUnreadCount(SqliteConnection connection, string accountUid, int alarmType, string dataId)
    {
        if (string.IsNullOrWhiteSpace(dataId))
            return 0;

        using var cmd = Command(connection, $"SELECT flag_num FROM {Table} WHERE {RowMatch} LIMIT 1", accountUid, alarmType, dataId);
        // A missing row yields null, and ParseInt turns null or unparsable text into 0.
        return ParseInt(cmd.ExecuteScalar() as string);
    }

    /// <summary>单聊会话行（4 或 8）写入：有则更新，无则插入。头像为空时保留原头像。</summary>
    public static void UpsertSingleChatAlarm(SqliteConnection connection, string accountUid, ConversationAlarmRecord record) =>
        Upsert(connection, accountUid, record, record.IsAtMe);

    /// <summary>
    /// 群会话行写入。「有人@我」在未读清零前保持：返回写入后的 is_at_me。
    /// </summary>
    public static bool UpsertGroupChatAlarm(SqliteConnection connection, string accountUid, ConversationAlarmRecord record)
    {
        // The stored flag must be read before Upsert overwrites it.
        var wasAtMe = ReadFlag(connection, accountUid, record.AlarmType, record.DataId, "is_at_me");
        // Example: stored flag true, new message without a mention, UnreadCount 3 gives true; the
        // same with UnreadCount 0 gives false. A new mention always sets it.
        var atMe = record.IsAtMe || (wasAtMe && record.UnreadCount > 0);
        Upsert(connection, accountUid, record, atMe);
        return atMe;
    }

    /// <summary>
    /// 单聊会话预览改为库中最新一条可见消息（无则用 fallbackLatest）。clearBeforeDateMs &gt; 0 时早于它的
    /// 消息不再作预览；没有消息时预览与指纹清空、未读归零、时间不变。name 非空时改标题；
    /// lastActiveAtMs 只把会话时间往后推。只更新已有的会话行（4 与 8）。
    /// </summary>
    public static void RefreshSingleChatLatestPreview(
        SqliteConnection connection,
        string accountUid,
        string peerUid,
        FriendChatMessageRecord? fallbackLatest = null,
        long clearBeforeDateMs = 0,
        string? name = null,
        long lastActiveAtMs = 0)
    {
        if (string.IsNullOrWhiteSpace(peerUid))
            return;

        var latest = ChatMessageRepository.TryLoadLatestFriendMessageForPeer(connection, accountUid, peerUid);
        // If the stored latest message is missing or older than the cut-off, the caller's fallback
        // is tried, and it must pass the same cut-off. Example: stored latest at 100, cut-off 200,
        // fallback at 150: both fail, latest becomes null, and ApplyLatest clears the preview, the
        // fingerprint, the unread count and the at-me flag.
        if (latest == null || latest.DateMs < clearBeforeDateMs)
            latest = fallbackLatest;
        if (latest != null && latest.DateMs < clearBeforeDateMs)
            latest = null;

        // ApplyLatest reads a null preview as an emptied conversation, so a preview is built only
        // when a message survived; the date is then passed as 0 and ignored.
        var preview = latest == null ? null : ImMessagePreviewHelper.BuildPreview(latest.Text, latest.MsgType);
        // SingleChatMatch updates whichever of the friend and stranger rows exist; when neither
        // exists nothing is written.
        ApplyLatest(connection, accountUid, SingleChatMatch, peerUid, preview, latest?.DateMs ?? 0, latest?.FingerPrint, name, lastActiveAtMs);
    }

    /// <summary>群会话版 RefreshSingleChatLatestPreview；预览带发送者前缀（本人为「我」）。</summary>
    public static void RefreshGroupChatLatestPreview(
        SqliteConnection connection,
        string accountUid,
        string groupId,
        GroupChatMessageRecord? fallbackLatest = null,
        long clearBeforeDateMs = 0,
        string? groupName = null,
        long lastActiveAtMs = 0)
    {
        if (string.IsNullOrWhiteSpace(groupId))
            return;

        var latest = ChatMessageRepository.TryLoadLatestGroupMessageForGroup(connection, accountUid, groupId);
        if (latest == null || latest.DateMs < clearBeforeDateMs)
            latest = fallbackLatest;
        if (latest != null && latest.DateMs < clearBeforeDateMs)
            latest = null;

        // Message selection and the cut-off rules match the single-chat version; only the preview
        // differs, gaining the sender prefix from BuildGroupPreview.
        var preview = latest == null ? null : BuildGroupPreview(accountUid, latest);
        // Matches only the group row (type 9), with the same numeric id comparison.
        var match = "_acount_uid = $accountUid AND alarmType = '9' AND "
            + PeerSessionIdHelper.SqlDigitIdEquals("dataId", "$dataId");
        ApplyLatest(connection, accountUid, match, groupId, preview, latest?.DateMs ?? 0, latest?.FingerPrint, groupName, lastActiveAtMs);
    }

    /// <summary>只改预览 / 时间 / 指纹，未读数不变。</summary>
    public static void UpdateLatestPreviewKeepingUnread(
        SqliteConnection connection,
        string accountUid,
        int alarmType,
        string dataId,
        string preview,
        long dateMs,
        string fingerPrint)
    {
        // Unlike ApplyLatest, this stores the date exactly as given and leaves flag_num and
        // is_at_me untouched; a null preview or fingerprint is stored as empty text.
        using var cmd = Command(
            connection,
            $"UPDATE {Table} SET alarm_content = $preview, date = $date, alarms_protocal = $fp WHERE {RowMatch}",
            accountUid,
            alarmType,
            dataId);
        cmd.Parameters.AddWithValue("$preview", preview ?? string.Empty);
        cmd.Parameters.AddWithValue("$date", dateMs);
        cmd.Parameters.AddWithValue("$fp", fingerPrint ?? string.Empty);
        cmd.ExecuteNonQuery();
    }

    /// <summary>被编辑的消息正是会话预览那条时，预览换成编辑后的内容。</summary>
    public static void UpdatePreviewForEditedMessage(
        SqliteConnection connection,
        string accountUid,
        int alarmType,
        string dataId,
        string fingerPrint,
        string previewContent)
    {
        // A blank fingerprint would match rows whose stored fingerprint is empty, so it returns
        // before the UPDATE.
        if (string.IsNullOrWhiteSpace(fingerPrint))
            return;

        // The alarms_protocal condition makes the UPDATE change nothing when the row's preview
        // shows a different message.
        using var cmd = Command(
            connection,
            $"UPDATE {Table} SET alarm_content = $preview WHERE {RowMatch} AND alarms_protocal = $fp",
            accountUid,
            alarmType,
            dataId);
        cmd.Parameters.AddWithValue("$preview", previewContent ?? string.Empty);
        cmd.Parameters.AddWithValue("$fp", fingerPrint);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// A null title is stored as empty text, while UpdateAlarmAvatar stores NULL for a null avatar.
    /// </summary>
    public static void UpdateAlarmTitle(SqliteConnection connection, string accountUid, int alarmType, string dataId, string title) =>
        SetColumn(connection, accountUid, alarmType, dataId, "title", title ?? string.Empty);

    /// <summary>
    /// Unlike Upsert, a null here overwrites the stored avatar with NULL instead of keeping it.
    /// </summary>
    public static void UpdateAlarmAvatar(SqliteConnection connection, string accountUid, int alarmType, string dataId, string? avatarFileName) =>
        SetColumn(connection, accountUid, alarmType, dataId, "avatar_file_name", avatarFileName);

    /// <summary>设置未读数；清零时「有人@我」一并清除。</summary>
    public static void SetUnreadFlag(SqliteConnection connection, string accountUid, int alarmType, string dataId, int unreadCount)
    {
        // Negative counts clamp to 0, so -2 is stored as "0" and also clears the at-me flag.
        var count = Math.Max(0, unreadCount);
        using var cmd = Command(
            connection,
            $"UPDATE {Table} SET flag_num = $unread, is_at_me = CASE WHEN $unread = '0' THEN '0' ELSE is_at_me END WHERE {RowMatch}",
            accountUid,
            alarmType,
            dataId);
        // Bound as text, so the SQL comparison $unread = '0' matches the string "0", and flag_num
        // keeps its text form.
        cmd.Parameters.AddWithValue("$unread", count.ToString());
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// IsAtMe-style reads in LoadAll and IsAlwaysTop treat only "1" as pinned.
    /// </summary>
    public static void SetAlwaysTop(SqliteConnection connection, string accountUid, int alarmType, string dataId, bool alwaysTop) =>
        SetColumn(connection, accountUid, alarmType, dataId, "is_always_top", alwaysTop ? "1" : "0");

    public static bool IsAlwaysTop(SqliteConnection connection, string accountUid, int alarmType, string dataId) =>
        ReadFlag(connection, accountUid, alarmType, dataId, "is_always_top");

    public static void DeleteAlarm(SqliteConnection connection, string accountUid, int alarmType, string dataId)
    {
        // Deletes every row of this type whose id compares equal under the digit-id rule, not only
        // an exact string match.
        using var cmd = Command(connection, $"DELETE FROM {Table} WHERE {RowMatch}", accountUid, alarmType, dataId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>删除全部单聊 / 群聊会话行，返回删除行数（「新的朋友」提醒行保留）。</summary>
    public static int DeleteAllChatAlarms(SqliteConnection connection, string accountUid)
    {
        using var cmd = connection.CreateCommand();
        // The types are text literals to match how alarmType is stored.
        cmd.CommandText = $"DELETE FROM {Table} WHERE _acount_uid = $accountUid AND alarmType IN ('4', '8', '9')";
        cmd.Parameters.AddWithValue("$accountUid", accountUid);
        return cmd.ExecuteNonQuery();
    }

    /// <summary>清掉本账号的群成员已读游标（表 group_member_read_cursor）。</summary>
    public static void ClearGroupReadCursors(SqliteConnection connection, string accountUid)
    {
        using var cmd = connection.CreateCommand();
        // Works on a different table from the rest of this class and ignores type and id, so every
        // cursor of the account is removed.
        cmd.CommandText = $"DELETE FROM {AndroidDbSchema.TableGroupMemberReadCursor} WHERE _acount_uid = $accountUid";
        cmd.Parameters.AddWithValue("$accountUid", accountUid);
        cmd.ExecuteNonQuery();
    }

    /// <summary>打开单聊时用的会话类型：有好友会话行为 4，只有陌生人会话行为 8，都没有为 0。</summary>
    public static int ResolveOpenSingleChatAlarmType(SqliteConnection connection, string accountUid, string peerUid)
    {
        // The friend row is checked first, so a peer with both rows opens as a friend chat.
        if (HasAlarm(connection, accountUid, BusinessType.ChatMsg, peerUid))
            return BusinessType.ChatMsg;
        return HasAlarm(connection, accountUid, BusinessType.ChatStranger, peerUid) ? BusinessType.ChatStranger : 0;
    }

    /// <summary>
    /// 陌生人会话转好友会话：删去 8 行，写入 4 行（record），8 行的未读并入。
    /// </summary>
    public static void PromoteGuestChatToFriend(SqliteConnection connection, string accountUid, ConversationAlarmRecord record)
    {
        // The stranger row's unread count has to be read before that row is deleted. Example:
        // stranger row 2, record 3, friend row ends with 5.
        var guestUnread = TryGetUnreadCount(connection, accountUid, BusinessType.ChatStranger, record.DataId);
        DeleteAlarm(connection, accountUid, BusinessType.ChatStranger, record.DataId);
        // record.AlarmType is ignored: the copy is always written as a friend row, updating an
        // existing one or inserting one, and a blank avatar keeps the friend row's stored avatar.
        Upsert(
            connection,
            accountUid,
            new ConversationAlarmRecord
            {
                AlarmType = BusinessType.ChatMsg,
                DataId = record.DataId,
                Title = record.Title,
                PreviewContent = record.PreviewContent,
                DateMs = record.DateMs,
                UnreadCount = record.UnreadCount + guestUnread,
                FingerPrint = record.FingerPrint,
                AvatarFileName = record.AvatarFileName,
                IsAtMe = record.IsAtMe,
            },
            record.IsAtMe);
    }

    /// <summary>
    /// 历史同步后整理：同一对方同时有好友行（4）与陌生人行（8）时，8 行并入 4 行。
    /// </summary>
    public static void RunPostHistoryAlarmMaintenance(SqliteConnection connection, string accountUid)
    {
        // Friend rows are keyed by canonical id so differently padded ids pair up; if two friend
        // rows canonicalize alike, the later one in LoadAll order wins.
        var friendRows = new Dictionary<string, ConversationListRecord>(StringComparer.Ordinal);
        var guestRows = new List<ConversationListRecord>();
        // LoadAll is one snapshot taken before any merge; rows deleted during the loop are not
        // read again.
        foreach (var row in LoadAll(connection, accountUid))
        {
            if (row.AlarmType == BusinessType.ChatMsg)
                friendRows[PeerSessionIdHelper.Canonicalize(row.DataId)] = row;
            else if (row.AlarmType == BusinessType.ChatStranger)
                guestRows.Add(row);
        }

        foreach (var guest in guestRows)
        {
            if (!friendRows.TryGetValue(PeerSessionIdHelper.Canonicalize(guest.DataId), out var friend))
                continue;

            // The later of the two rows supplies preview, date and fingerprint, and a tie keeps
            // the friend row's. Example: stranger at 500, friend at 400 gives the stranger's
            // preview and date 500.
            var newer = guest.DateMs > friend.DateMs ? guest : friend;
            // Title, avatar, unread and at-me come from the friend row; PromoteGuestChatToFriend
            // then adds the stranger unread and deletes the stranger row, found by the friend's id
            // through the digit-id match.
            PromoteGuestChatToFriend(connection, accountUid, new ConversationAlarmRecord
            {
                AlarmType = BusinessType.ChatMsg,
                DataId = friend.DataId,
                Title = friend.Title,
                PreviewContent = newer.PreviewContent,
                DateMs = newer.DateMs,
                UnreadCount = friend.UnreadCount,
                FingerPrint = newer.FingerPrint,
                AvatarFileName = friend.AvatarFileName,
                IsAtMe = friend.IsAtMe,
            });
        }
    }

    /// <summary>
    /// 群会话是否该出现在列表：占位群（g_id "-1"）不显示；requireInRoster 时群须在本地群表；
    /// 已有会话行、本次带来聊天记录或库中已有非系统消息的群显示。
    /// </summary>
    public static bool ShouldShowGroupConversation(
        SqliteConnection connection,
        string accountUid,
        string groupId,
        bool hadChatHistory,
        bool requireInRoster)
    {
        // The cheapest checks run first; the id is trimmed before it is compared with the
        // placeholder group id.
        if (string.IsNullOrWhiteSpace(groupId) || groupId.Trim() == ImGroupInfo.BbsGroupId)
            return false;

        // A null from ResolveStoredGroupId means the group is not in the local group table.
        if (requireInRoster && GroupRepository.ResolveStoredGroupId(connection, accountUid, groupId) == null)
            return false;

        // hadChatHistory short-circuits, so the two database checks run only when this batch
        // brought no messages.
        return hadChatHistory
            || HasAlarm(connection, accountUid, BusinessType.Group, groupId)
            || ChatMessageRepository.GroupHasNonSystemMessage(connection, accountUid, groupId);
    }

    /// <summary>
    /// 「新的朋友」提醒行：预览为申请人昵称、时间为申请时间。fromServer（服务器推来的新申请）时未读累加
    /// unreadCount，否则置为 unreadCount。
    /// </summary>
    public static void UpsertAddFriendRequestAlarm(
        SqliteConnection connection,
        string accountUid,
        string? displayName,
        long requestTimeMs,
        int unreadCount,
        bool fromServer)
    {
        // Server pushes add to the stored count (stored 2, unreadCount 1 gives 3); otherwise the
        // count replaces it. A missing row reads as 0.
        var unread = fromServer
            ? TryGetUnreadCount(connection, accountUid, MobileTcpConst.AlarmTypeAddFriendRequest, MobileTcpConst.AddFriendRequestAlarmDataId) + unreadCount
            : unreadCount;
        // The reminder row never carries an at-me flag.
        Upsert(connection, accountUid, AddFriendRequestRecord(displayName, requestTimeMs, unread), false);
    }

    /// <summary>按待处理申请重建「新的朋友」提醒行：未读为待处理条数，预览为最新一条。</summary>
    public static void SyncAddFriendRequestAlarmFromPending(
        SqliteConnection connection,
        string accountUid,
        int pendingCount,
        string? newestNickname,
        long newestRequestTimeMs) =>
        Upsert(connection, accountUid, AddFriendRequestRecord(newestNickname, newestRequestTimeMs, pendingCount), false);

    public static void DeleteAddFriendRequestAlarm(SqliteConnection connection, string accountUid) =>
        DeleteAlarm(connection, accountUid, MobileTcpConst.AlarmTypeAddFriendRequest, MobileTcpConst.AddFriendRequestAlarmDataId);

    /// <summary>保存编辑草稿（edit_draft_* 列）；会话行不存在时先建行。</summary>
    public static void SaveEditDraft(SqliteConnection connection, string accountUid, int alarmType, string dataId, ChatEditDraftRecord draft)
    {
        // The UPDATE below changes nothing without a row, so one is created first.
        EnsureRow(connection, accountUid, alarmType, dataId);
        using var cmd = Command(
            connection,
            $"UPDATE {Table} SET edit_draft_fingerprint = $fp, edit_draft_content = $content, edit_draft_origin_content = $origin WHERE {RowMatch}",
            accountUid,
            alarmType,
            dataId);
        // Null draft fields are stored as empty text; LoadEditDraft treats an empty fingerprint as
        // no draft.
        cmd.Parameters.AddWithValue("$fp", draft.FingerPrint ?? string.Empty);
        cmd.Parameters.AddWithValue("$content", draft.Content ?? string.Empty);
        cmd.Parameters.AddWithValue("$origin", draft.OriginContent ?? string.Empty);
        cmd.ExecuteNonQuery();
    }

    /// <summary>读取编辑草稿；没有（无行或无指纹）为 null。</summary>
    public static ChatEditDraftRecord? LoadEditDraft(SqliteConnection connection, string accountUid, int alarmType, string dataId)
    {
        using var cmd = Command(
            connection,
            $"SELECT edit_draft_fingerprint, edit_draft_content, edit_draft_origin_content FROM {Table} WHERE {RowMatch} LIMIT 1",
            accountUid,
            alarmType,
            dataId);
        using var reader = cmd.ExecuteReader();
        // A missing row and an empty or NULL fingerprint, as ClearEditDraft leaves it, both return
        // null.
        if (!reader.Read() || string.IsNullOrWhiteSpace(ReadString(reader, 0)))
            return null;

        return new ChatEditDraftRecord
        {
            FingerPrint = ReadString(reader, 0),
            Content = ReadString(reader, 1),
            OriginContent = ReadString(reader, 2),
        };
    }

    public static void ClearEditDraft(SqliteConnection connection, string accountUid, int alarmType, string dataId)
    {
        using var cmd = Command(
            connection,
            $"UPDATE {Table} SET edit_draft_fingerprint = NULL, edit_draft_content = NULL, edit_draft_origin_content = NULL WHERE {RowMatch}",
            accountUid,
            alarmType,
            dataId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// 保存附件面板草稿（文本 + 图片）；图片先转为草稿用加密路径。空草稿清空两列；会话行不存在且草稿非空时先建行。
    /// </summary>
    public static void UpsertComposeDraft(
        SqliteConnection connection,
        string accountUid,
        int alarmType,
        string dataId,
        string? draftContent,
        IEnumerable<string>? imagePaths)
    {
        // Image paths are sealed for the draft and then serialized; the null test below relies on
        // serialization giving null when there is nothing to store.
        var images = ChatComposeDraftRecord.SerializeImagePaths(ChatComposeDraftRecord.SealImagePathsForDraft(imagePaths));
        // Whitespace-only text counts as no text and is written as NULL.
        var content = string.IsNullOrWhiteSpace(draftContent) ? null : draftContent;
        // An empty draft for a conversation without a row returns without creating one; if the row
        // exists the UPDATE still runs and writes NULL to both columns, clearing the old draft.
        if (content == null && images == null && !HasAlarm(connection, accountUid, alarmType, dataId))
            return;

        EnsureRow(connection, accountUid, alarmType, dataId);
        using var cmd = Command(
            connection,
            $"UPDATE {Table} SET compose_draft_content = $content, compose_draft_images = $images WHERE {RowMatch}",
            accountUid,
            alarmType,
            dataId);
        cmd.Parameters.AddWithValue("$content", (object?)content ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$images", (object?)images ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>读取附件面板草稿；无草稿为 null。图片只留仍在磁盘上的。</summary>
    public static ChatComposeDraftRecord? GetComposeDraft(SqliteConnection connection, string accountUid, int alarmType, string dataId)
    {
        using var cmd = Command(
            connection,
            $"SELECT compose_draft_content, compose_draft_images FROM {Table} WHERE {RowMatch} LIMIT 1",
            accountUid,
            alarmType,
            dataId);
        using var reader = cmd.ExecuteReader();
        // No row means no draft.
        if (!reader.Read())
            return null;

        var draft = new ChatComposeDraftRecord
        {
            Content = reader.IsDBNull(0) ? null : reader.GetString(0),
            ImagePaths = ChatComposeDraftRecord.DeserializeImagePaths(reader.IsDBNull(1) ? null : reader.GetString(1)),
        };
        // IsEmpty decides from the read content and images, so a row with both columns NULL also
        // gives null.
        return draft.IsEmpty ? null : draft;
    }

    private static void Upsert(SqliteConnection connection, string accountUid, ConversationAlarmRecord record, bool atMe)
    {
        // A blank id writes nothing, and every public writer that routes through here inherits
        // that.
        if (string.IsNullOrWhiteSpace(record.DataId))
            return;

        // The UPDATE runs first so an existing row keeps is_always_top, its drafts and its _id;
        // avatar_file_name keeps the stored value when the bound avatar is NULL.
        using (var update = Command(
                   connection,
                   $"""
UPDATE {Table}
SET title = $title, alarm_content = $preview, date = $date, flag_num = $unread, alarms_protocal = $fp,
    avatar_file_name = COALESCE($avatar, avatar_file_name), is_at_me = $atMe,
    _update_time = datetime('now', 'localtime')
WHERE {RowMatch}
""",
                   accountUid,
                   record.AlarmType,
                   record.DataId))
        {
            BindRecord(update, record, atMe);
            // A matched row ends the upsert; only zero affected rows fall through to the INSERT.
            if (update.ExecuteNonQuery() > 0)
                return;
        }

        using var insert = connection.CreateCommand();
        // New rows start unpinned and without drafts; alarmType is bound as text, as in Command,
        // so later string comparisons find the row.
        insert.CommandText =
            $"""
INSERT INTO {Table} (_acount_uid, alarmType, dataId, title, alarm_content, date, flag_num, alarms_protocal,
                     avatar_file_name, is_always_top, is_at_me)
VALUES ($accountUid, $alarmType, $dataId, $title, $preview, $date, $unread, $fp, $avatar, '0', $atMe)
""";
        insert.Parameters.AddWithValue("$accountUid", accountUid);
        insert.Parameters.AddWithValue("$alarmType", record.AlarmType.ToString());
        insert.Parameters.AddWithValue("$dataId", record.DataId);
        BindRecord(insert, record, atMe);
        insert.ExecuteNonQuery();
    }

    /// <summary>
    /// Shared by the UPDATE and the INSERT so both store the same values; unread is clamped at 0
    /// and kept as text, and a blank avatar binds as NULL so the UPDATE's COALESCE keeps the old
    /// file name.
    /// </summary>
    private static void BindRecord(SqliteCommand cmd, ConversationAlarmRecord record, bool atMe)
    {
        cmd.Parameters.AddWithValue("$title", record.Title ?? string.Empty);
        cmd.Parameters.AddWithValue("$preview", record.PreviewContent ?? string.Empty);
        cmd.Parameters.AddWithValue("$date", record.DateMs);
        cmd.Parameters.AddWithValue("$unread", Math.Max(0, record.UnreadCount).ToString());
        cmd.Parameters.AddWithValue("$fp", record.FingerPrint ?? string.Empty);
        cmd.Parameters.AddWithValue(
            "$avatar",
            string.IsNullOrWhiteSpace(record.AvatarFileName) ? DBNull.Value : record.AvatarFileName);
        cmd.Parameters.AddWithValue("$atMe", atMe ? "1" : "0");
    }

    /// <summary>Writes the latest-message state on the rows that match (see RefreshSingleChatLatestPreview).</summary>
    private static void ApplyLatest(
        SqliteConnection connection,
        string accountUid,
        string match,
        string dataId,
        string? preview,
        long latestDateMs,
        string? fingerPrint,
        string? title,
        long lastActiveAtMs)
    {
        using var cmd = connection.CreateCommand();
        // A NULL $preview means no visible message: preview and fingerprint become empty, the
        // stored date is kept, and unread and at-me reset to '0'. Otherwise the date becomes the
        // larger of the message date and $lastActive. Example: message 1000 and lastActive 1500
        // give 1500; no message, stored 2000 and lastActive 0 give 2000.
        cmd.CommandText =
            $"""
UPDATE {Table}
SET alarm_content = COALESCE($preview, ''),
    alarms_protocal = COALESCE($fp, ''),
    date = MAX(CASE WHEN $preview IS NULL THEN COALESCE(date, 0) ELSE $latestDate END, $lastActive),
    flag_num = CASE WHEN $preview IS NULL THEN '0' ELSE flag_num END,
    is_at_me = CASE WHEN $preview IS NULL THEN '0' ELSE is_at_me END,
    title = COALESCE($title, title)
WHERE {match}
""";
        cmd.Parameters.AddWithValue("$accountUid", accountUid);
        cmd.Parameters.AddWithValue("$dataId", dataId);
        cmd.Parameters.AddWithValue("$preview", (object?)preview ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$fp", (object?)fingerPrint ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$latestDate", latestDateMs);
        // Negative activity times clamp to 0, and a 0 never raises the date.
        cmd.Parameters.AddWithValue("$lastActive", Math.Max(0, lastActiveAtMs));
        // A blank title binds NULL, and COALESCE then keeps the current title.
        cmd.Parameters.AddWithValue("$title", string.IsNullOrWhiteSpace(title) ? DBNull.Value : title);
        cmd.ExecuteNonQuery();
    }

    private static string BuildGroupPreview(string accountUid, GroupChatMessageRecord latest)
    {
        var body = ImMessagePreviewHelper.BuildPreview(latest.Text, latest.MsgType);
        // System notices, red packets and auto-clear notices carry no sender, as on the inbound path.
        if (latest.MsgType is BusinessType.ChatSystemNotice or BusinessType.ChatRedPacket
            or MobileTcpConst.MsgTypeAutoClearMessage)
            return body;

        // Ids compare ordinally here, not by the digit-id rule; the user's own messages use the
        // localized "me" string, others the display name or, when that is blank, the raw sender
        // id, followed by a colon, a space and the body.
        var sender = string.Equals(latest.SenderId, accountUid, StringComparison.Ordinal)
            ? L10n.S("Main_Me")
            : string.IsNullOrWhiteSpace(latest.SenderDisplayName) ? latest.SenderId : latest.SenderDisplayName;
        return sender + ": " + body;
    }

    /// <summary>
    /// A request time of 0 or less falls back to the current UTC time, so the row still sorts as
    /// recent.
    /// </summary>
    private static ConversationAlarmRecord AddFriendRequestRecord(string? nickname, long requestTimeMs, int unread) =>
        new()
        {
            AlarmType = MobileTcpConst.AlarmTypeAddFriendRequest,
            DataId = MobileTcpConst.AddFriendRequestAlarmDataId,
            Title = L10n.S("Main_FriendRequests"),
            PreviewContent = nickname ?? string.Empty,
            DateMs = requestTimeMs > 0 ? requestTimeMs : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            UnreadCount = unread,
        };

    /// <summary>Inserts an empty row for a conversation that has none yet, so drafts have a place.</summary>
    private static void EnsureRow(SqliteConnection connection, string accountUid, int alarmType, string dataId)
    {
        // An existing row is left as it is, so its title and preview are not reset.
        if (HasAlarm(connection, accountUid, alarmType, dataId))
            return;

        // The placeholder row uses the id as its title and the current time as its date, with an
        // empty preview and fingerprint and zero unread.
        Upsert(
            connection,
            accountUid,
            new ConversationAlarmRecord
            {
                AlarmType = alarmType,
                DataId = dataId,
                Title = dataId,
                DateMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            },
            false);
    }

    private static void SetColumn(SqliteConnection connection, string accountUid, int alarmType, string dataId, string column, string? value)
    {
        // The column name is spliced into the SQL text and only the value is a parameter, so
        // callers pass fixed column names; a null value stores NULL.
        using var cmd = Command(connection, $"UPDATE {Table} SET {column} = $value WHERE {RowMatch}", accountUid, alarmType, dataId);
        cmd.Parameters.AddWithValue("$value", (object?)value ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    private static bool ReadFlag(SqliteConnection connection, string accountUid, int alarmType, string dataId, string column)
    {
        if (string.IsNullOrWhiteSpace(dataId))
            return false;

        using var cmd = Command(connection, $"SELECT {column} FROM {Table} WHERE {RowMatch} LIMIT 1", accountUid, alarmType, dataId);
        // Only the exact text "1" counts as set; a missing row or NULL gives false.
        return cmd.ExecuteScalar() as string == "1";
    }

    private static SqliteCommand Command(SqliteConnection connection, string sql, string accountUid, int alarmType, string dataId)
    {
        var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        cmd.Parameters.AddWithValue("$accountUid", accountUid);
        cmd.Parameters.AddWithValue("$alarmType", alarmType.ToString());
        // A null dataId binds as empty text; alarmType is bound as its decimal string to match the
        // text-stored column.
        cmd.Parameters.AddWithValue("$dataId", dataId ?? string.Empty);
        return cmd;
    }

    /// <summary>
    /// NULL reads as empty, and any other stored value is converted to text, so a value stored as a
    /// number still compares as a string.
    /// </summary>
    private static string ReadString(SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? string.Empty : Convert.ToString(reader.GetValue(ordinal)) ?? string.Empty;

    /// <summary>
    /// Anything unparsable, including null or empty text, becomes 0.
    /// </summary>
    private static int ParseInt(string? value) =>
        int.TryParse(value, out var n) ? n : 0;
}
