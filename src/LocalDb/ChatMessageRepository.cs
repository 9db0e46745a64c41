/*
 * Handles the write and cleanup side of the chat message table: applying read receipts to outgoing
 * messages, inserting friend messages, expiring timed messages, and deleting whole sessions or the
 * part of a session up to a cut-off. Each hard-delete path first loads the (msgType, text)
 * payloads of the media rows it is about to remove and passes them to ConversationMediaCleanup,
 * swallowing any failure so the SQL delete still runs. Read-status marking runs three UPDATEs in a
 * fixed order and sums their row counts. GidEq is the group-id predicate that queries on both
 * sides of the class embed.
 */
using Microsoft.Data.Sqlite;
using PigeonChat.MobileTcp.Models;
using PigeonChat.Services;

namespace PigeonChat.LocalDb;

/// <summary>
/// 统一聊天消息表仓储。
/// </summary>
public static partial class ChatMessageRepository
{
    /// <summary>
    /// Returns the SQL fragment that compares column with the named parameter, built by
    /// PeerSessionIdHelper.SqlDigitIdEquals. The defaults target $groupId on _gid. Callers pass
    /// other names, such as $sessionId or innerMsg._gid inside a subquery, and must bind that
    /// parameter themselves.
    /// </summary>
    private static string GidEq(string param = "$groupId", string column = "_gid")
    {
        return PeerSessionIdHelper.SqlDigitIdEquals(column, param);
    }

    /// <summary>
    /// A NULL readStatus reads as 0.
    /// </summary>
    internal static int ReadReadStatus(SqliteDataReader reader, int columnIndex)
    {
        return reader.IsDBNull(columnIndex) ? 0 : reader.GetInt32(columnIndex);
    }

    /// <summary>
    /// Applies a peer's read receipt to the account's own outgoing messages in three passes. The
    /// first marks every unread message dated at or before the receipt time. The second marks the
    /// single newest outgoing message if it falls within the slack window. The third fills gaps
    /// below the newest read message. The order matters, because the slack pass can raise the
    /// newest read date that the last pass relies on. Each pass touches only unread rows, so the
    /// summed count never counts a row twice.
    /// </summary>
    public static int MarkFriendOutgoingReadUpTo(
        SqliteConnection connection,
        string accountUid,
        string peerUid,
        long readTimestampMs)
    {
        var table = AndroidDbSchema.GetUnifiedChatTableName(accountUid);
        using var cmd = connection.CreateCommand();
        cmd.CommandText =
            $"""
UPDATE {table}
SET readStatus = $readStatus
WHERE _acount_uid = $accountUid
  AND _uid = $peerUid
  AND (_gid IS NULL OR _gid = '')
  AND senderId = $accountUid
  AND date <= $readTs
  AND (readStatus IS NULL OR readStatus = $notRead)
  AND (msgType IS NULL OR msgType != $readType)
""";
        cmd.Parameters.AddWithValue("$accountUid", accountUid);
        cmd.Parameters.AddWithValue("$peerUid", peerUid);
        cmd.Parameters.AddWithValue("$readTs", readTimestampMs);
        cmd.Parameters.AddWithValue("$readStatus", (int)BelneRixMessageReadStatus.READ);
        cmd.Parameters.AddWithValue("$notRead", (int)BelneRixMessageReadStatus.NOT_READ);
        cmd.Parameters.AddWithValue("$readType", ((int)BelneRixMessageType.MsgReadReceipt).ToString());
        var updated = cmd.ExecuteNonQuery();
        // Example: outgoing messages at 100, 200 and 300 with a receipt at 250. The first pass
        // marks 100 and 200, and this pass marks 300 when 250 plus OutgoingTimestampSlackMs
        // reaches 300.
        updated += MarkLatestFriendOutgoingReadWithinSlack(connection, table, accountUid, peerUid, readTimestampMs);
        updated += NormalizeFriendOutgoingReadStatus(connection, table, accountUid, peerUid);
        return updated;
    }

    /// <summary>
    /// Marks any unread outgoing message dated at or below the newest already-read outgoing
    /// message, so read state has no holes in date order. Example: 100 unread and 200 read makes
    /// 100 read. When no outgoing message is read, MAX returns NULL, date &lt;= NULL is never true,
    /// and nothing changes.
    /// </summary>
    private static int NormalizeFriendOutgoingReadStatus(
        SqliteConnection connection,
        string tableName,
        string accountUid,
        string peerUid)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText =
            $"""
UPDATE {tableName}
SET readStatus = $readStatus
WHERE _acount_uid = $accountUid
  AND _uid = $peerUid
  AND (_gid IS NULL OR _gid = '')
  AND senderId = $accountUid
  AND (is_deleted IS NULL OR is_deleted = 0)
  AND (msgType IS NULL OR msgType != $readType)
  AND (readStatus IS NULL OR readStatus = $notRead)
  AND date <= (
      SELECT MAX(innerMsg.date)
      FROM {tableName} AS innerMsg
      WHERE innerMsg._acount_uid = $accountUid
        AND innerMsg._uid = $peerUid
        AND (innerMsg._gid IS NULL OR innerMsg._gid = '')
        AND innerMsg.senderId = $accountUid
        AND innerMsg.readStatus = $readStatus
        AND (innerMsg.msgType IS NULL OR innerMsg.msgType != $readType)
  )
""";
        cmd.Parameters.AddWithValue("$accountUid", accountUid);
        cmd.Parameters.AddWithValue("$peerUid", peerUid);
        cmd.Parameters.AddWithValue("$readStatus", (int)BelneRixMessageReadStatus.READ);
        cmd.Parameters.AddWithValue("$notRead", (int)BelneRixMessageReadStatus.NOT_READ);
        cmd.Parameters.AddWithValue("$readType", ((int)BelneRixMessageType.MsgReadReceipt).ToString());
        return cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Targets only the newest outgoing message (newest date, then highest _id). It marks that
    /// message read when its date is at most the receipt time plus the slack, so a message stored
    /// slightly later than the peer's read timestamp still counts as read. An older unread message
    /// is never marked in this pass.
    /// </summary>
    private static int MarkLatestFriendOutgoingReadWithinSlack(
        SqliteConnection connection,
        string tableName,
        string accountUid,
        string peerUid,
        long readTimestampMs)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText =
            $"""
UPDATE {tableName}
SET readStatus = $readStatus
WHERE _id = (
    SELECT _id
    FROM {tableName}
    WHERE _acount_uid = $accountUid
      AND _uid = $peerUid
      AND (_gid IS NULL OR _gid = '')
      AND senderId = $accountUid
      AND (is_deleted IS NULL OR is_deleted = 0)
      AND (msgType IS NULL OR msgType != $readType)
    ORDER BY date DESC, _id DESC
    LIMIT 1
)
  AND date <= $readUpperBound
  AND (readStatus IS NULL OR readStatus = $notRead)
""";
        cmd.Parameters.AddWithValue("$accountUid", accountUid);
        cmd.Parameters.AddWithValue("$peerUid", peerUid);
        cmd.Parameters.AddWithValue("$readUpperBound", readTimestampMs + PigeonChat.MobileTcp.ChatReadReceiptService.OutgoingTimestampSlackMs);
        cmd.Parameters.AddWithValue("$readStatus", (int)BelneRixMessageReadStatus.READ);
        cmd.Parameters.AddWithValue("$notRead", (int)BelneRixMessageReadStatus.NOT_READ);
        cmd.Parameters.AddWithValue("$readType", ((int)BelneRixMessageType.MsgReadReceipt).ToString());
        return cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Group version with the same three passes in the same order. senderId is matched against the
    /// account uid, so only the account's own messages in the group change.
    /// </summary>
    public static int MarkGroupOutgoingReadUpTo(
        SqliteConnection connection,
        string accountUid,
        string groupId,
        long readTimestampMs)
    {
        var table = AndroidDbSchema.GetUnifiedChatTableName(accountUid);
        using var cmd = connection.CreateCommand();
        cmd.CommandText =
            $"""
UPDATE {table}
SET readStatus = $readStatus
WHERE _acount_uid = $accountUid
  AND {GidEq()}
  AND senderId = $accountUid
  AND date <= $readTs
  AND (readStatus IS NULL OR readStatus = $notRead)
  AND (msgType IS NULL OR msgType != $readType)
""";
        cmd.Parameters.AddWithValue("$accountUid", accountUid);
        cmd.Parameters.AddWithValue("$groupId", groupId);
        cmd.Parameters.AddWithValue("$readTs", readTimestampMs);
        cmd.Parameters.AddWithValue("$readStatus", (int)BelneRixMessageReadStatus.READ);
        cmd.Parameters.AddWithValue("$notRead", (int)BelneRixMessageReadStatus.NOT_READ);
        cmd.Parameters.AddWithValue("$readType", ((int)BelneRixMessageType.MsgReadReceipt).ToString());
        var updated = cmd.ExecuteNonQuery();
        updated += MarkLatestGroupOutgoingReadWithinSlack(connection, table, accountUid, groupId, readTimestampMs);
        updated += NormalizeGroupOutgoingReadStatus(connection, table, accountUid, groupId);
        return updated;
    }

    /// <summary>
    /// Group gap-filling pass. The subquery passes innerMsg._gid to GidEq so that the comparison
    /// applies to the inner alias while still using $groupId.
    /// </summary>
    private static int NormalizeGroupOutgoingReadStatus(
        SqliteConnection connection,
        string tableName,
        string accountUid,
        string groupId)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText =
            $"""
UPDATE {tableName}
SET readStatus = $readStatus
WHERE _acount_uid = $accountUid
  AND {GidEq()}
  AND senderId = $accountUid
  AND (is_deleted IS NULL OR is_deleted = 0)
  AND (msgType IS NULL OR msgType != $readType)
  AND (readStatus IS NULL OR readStatus = $notRead)
  AND date <= (
      SELECT MAX(innerMsg.date)
      FROM {tableName} AS innerMsg
      WHERE innerMsg._acount_uid = $accountUid
        AND {GidEq("$groupId", "innerMsg._gid")}
        AND innerMsg.senderId = $accountUid
        AND innerMsg.readStatus = $readStatus
        AND (innerMsg.msgType IS NULL OR innerMsg.msgType != $readType)
  )
""";
        cmd.Parameters.AddWithValue("$accountUid", accountUid);
        cmd.Parameters.AddWithValue("$groupId", groupId);
        cmd.Parameters.AddWithValue("$readStatus", (int)BelneRixMessageReadStatus.READ);
        cmd.Parameters.AddWithValue("$notRead", (int)BelneRixMessageReadStatus.NOT_READ);
        cmd.Parameters.AddWithValue("$readType", ((int)BelneRixMessageType.MsgReadReceipt).ToString());
        return cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Group slack pass; it marks only the group's newest outgoing message, and only while that
    /// message is unread and within the slack window.
    /// </summary>
    private static int MarkLatestGroupOutgoingReadWithinSlack(
        SqliteConnection connection,
        string tableName,
        string accountUid,
        string groupId,
        long readTimestampMs)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText =
            $"""
UPDATE {tableName}
SET readStatus = $readStatus
WHERE _id = (
    SELECT _id
    FROM {tableName}
    WHERE _acount_uid = $accountUid
      AND {GidEq()}
      AND senderId = $accountUid
      AND (is_deleted IS NULL OR is_deleted = 0)
      AND (msgType IS NULL OR msgType != $readType)
    ORDER BY date DESC, _id DESC
    LIMIT 1
)
  AND date <= $readUpperBound
  AND (readStatus IS NULL OR readStatus = $notRead)
""";
        cmd.Parameters.AddWithValue("$accountUid", accountUid);
        cmd.Parameters.AddWithValue("$groupId", groupId);
        cmd.Parameters.AddWithValue("$readUpperBound", readTimestampMs + PigeonChat.MobileTcp.ChatReadReceiptService.OutgoingTimestampSlackMs);
        cmd.Parameters.AddWithValue("$readStatus", (int)BelneRixMessageReadStatus.READ);
        cmd.Parameters.AddWithValue("$notRead", (int)BelneRixMessageReadStatus.NOT_READ);
        cmd.Parameters.AddWithValue("$readType", ((int)BelneRixMessageType.MsgReadReceipt).ToString());
        return cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Stores a one-to-one message with _gid set to ''. Both finger_print_of_protocal and uniqe_fp
    /// get FingerPrint, and no parent fingerprint is written. OR IGNORE turns a constraint conflict
    /// into a silent skip, and a blank FingerPrint throws before any SQL runs.
    /// </summary>
    public static void InsertFriendMessage(SqliteConnection connection, FriendChatMessageRecord record)
    {
        if (string.IsNullOrWhiteSpace(record.FingerPrint))
        {
            throw new ArgumentException("fingerPrint 不能为空", nameof(record));
        }

        var table = AndroidDbSchema.GetUnifiedChatTableName(record.AccountUid);
        using var cmd = connection.CreateCommand();
        cmd.CommandText =
            $"""
INSERT OR IGNORE INTO {table} (
    _acount_uid, _gid, _uid, senderId, senderDisplayName, date, msgType,
    finger_print_of_protocal, uniqe_fp, send_status, text, expire_time,
    quote_fp, quote_sender_uid, quote_sender_nick, quote_status, quote_content, quote_type, is_forward, forward_from_uid, forward_from_fp
) VALUES (
    $accountUid, '', $peerUid, $senderId, $senderName, $dateMs, $msgType,
    $fp, $uniqeFp, $sendStatus, $text, $expireTime,
    $quoteFp, $quoteSenderUid, $quoteSenderNick, $quoteStatus, $quoteContent, $quoteType,
    $isForward, $forwardFromUid, $forwardFromFp
)
""";
        cmd.Parameters.AddWithValue("$accountUid", record.AccountUid);
        cmd.Parameters.AddWithValue("$peerUid", record.PeerUid);
        cmd.Parameters.AddWithValue("$senderId", record.SenderId);
        cmd.Parameters.AddWithValue("$senderName", record.SenderDisplayName);
        cmd.Parameters.AddWithValue("$dateMs", record.DateMs);
        cmd.Parameters.AddWithValue("$msgType", record.MsgType.ToString());
        cmd.Parameters.AddWithValue("$fp", record.FingerPrint);
        cmd.Parameters.AddWithValue("$uniqeFp", record.FingerPrint);
        cmd.Parameters.AddWithValue("$sendStatus", record.SendStatus);
        cmd.Parameters.AddWithValue("$text", record.Text);
        cmd.Parameters.AddWithValue("$expireTime", record.ExpireTime);
        ChatMessageQuoteRecordMapper.BindQuoteInsertParameters(cmd, record);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Expires timed messages with one peer in three steps. It soft-deletes every visible row whose
    /// non-zero expire_time is at or before serverTimeMs, reads the fingerprint of the newest
    /// expired row, then clears media and hard-deletes every other expired, soft-deleted row. The
    /// newest expired row stays as a soft-deleted row. The return value is the hard-delete count,
    /// so it can be 0 after rows were marked, for example when only one message expired.
    /// </summary>
    public static int MarkExpiredFriendMessagesAsDeleted(
        SqliteConnection connection,
        string accountUid,
        string peerUid,
        long serverTimeMs)
    {
        if (serverTimeMs <= 0 || string.IsNullOrWhiteSpace(accountUid) || string.IsNullOrWhiteSpace(peerUid))
        {
            return 0;
        }

        var table = AndroidDbSchema.GetUnifiedChatTableName(accountUid);
        using var markCmd = connection.CreateCommand();
        markCmd.CommandText =
            $"""
UPDATE {table}
SET is_deleted = 1
WHERE _acount_uid = $accountUid
  AND _uid = $peerUid
  AND (_gid IS NULL OR _gid = '')
  AND expire_time != 0
  AND expire_time <= $serverTime
  AND (is_deleted IS NULL OR is_deleted = 0)
""";
        markCmd.Parameters.AddWithValue("$accountUid", accountUid);
        markCmd.Parameters.AddWithValue("$peerUid", peerUid);
        markCmd.Parameters.AddWithValue("$serverTime", serverTimeMs);
        // When nothing newly expired, the lookup and delete steps are skipped and 0 is returned.
        if (markCmd.ExecuteNonQuery() <= 0)
        {
            return 0;
        }

        string? keepFp = null;
        using (var readCmd = connection.CreateCommand())
        {
            readCmd.CommandText =
                $"""
SELECT finger_print_of_protocal
FROM {table}
WHERE _acount_uid = $accountUid
  AND _uid = $peerUid
  AND (_gid IS NULL OR _gid = '')
  AND expire_time != 0
  AND expire_time <= $serverTime
  AND is_deleted = 1
ORDER BY date DESC, _id DESC
LIMIT 1
""";
            readCmd.Parameters.AddWithValue("$accountUid", accountUid);
            readCmd.Parameters.AddWithValue("$peerUid", peerUid);
            readCmd.Parameters.AddWithValue("$serverTime", serverTimeMs);
            if (readCmd.ExecuteScalar() is string fp && !string.IsNullOrWhiteSpace(fp))
            {
                keepFp = fp;
            }
        }

        // Without a usable fingerprint to keep, the delete is skipped and the soft-deleted rows
        // stay in place.
        if (string.IsNullOrWhiteSpace(keepFp))
        {
            return 0;
        }

        // Media goes first because its payload lives in the rows the next statement removes;
        // running the delete first would leave the cached files with nothing pointing to them.
        TryDeleteExpiredConversationMedia(connection, accountUid, isGroup: false, peerUid, serverTimeMs, keepFp);

        // Rows with a NULL protocol fingerprint survive this delete, because comparing NULL with
        // != never yields true in SQL.
        using var deleteCmd = connection.CreateCommand();
        deleteCmd.CommandText =
            $"""
DELETE FROM {table}
WHERE _acount_uid = $accountUid
  AND _uid = $peerUid
  AND (_gid IS NULL OR _gid = '')
  AND expire_time != 0
  AND expire_time <= $serverTime
  AND is_deleted = 1
  AND finger_print_of_protocal != $keepFp
""";
        deleteCmd.Parameters.AddWithValue("$accountUid", accountUid);
        deleteCmd.Parameters.AddWithValue("$peerUid", peerUid);
        deleteCmd.Parameters.AddWithValue("$serverTime", serverTimeMs);
        deleteCmd.Parameters.AddWithValue("$keepFp", keepFp);
        return deleteCmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Same three steps for a group. The kept fingerprint is the parent fingerprint, falling back
    /// to the protocol fingerprint when the parent is NULL or empty through COALESCE(NULLIF(...)).
    /// This version returns the soft-delete count, both when the prune is skipped and after it
    /// runs.
    /// </summary>
    public static int MarkExpiredGroupMessagesAsDeleted(
        SqliteConnection connection,
        string accountUid,
        string groupId,
        long serverTimeMs)
    {
        if (serverTimeMs <= 0 || string.IsNullOrWhiteSpace(accountUid) || string.IsNullOrWhiteSpace(groupId))
        {
            return 0;
        }

        var table = AndroidDbSchema.GetUnifiedChatTableName(accountUid);
        using var markCmd = connection.CreateCommand();
        markCmd.CommandText =
            $"""
UPDATE {table}
SET is_deleted = 1
WHERE _acount_uid = $accountUid
  AND {GidEq()}
  AND expire_time != 0
  AND expire_time <= $serverTime
  AND (is_deleted IS NULL OR is_deleted = 0)
""";
        markCmd.Parameters.AddWithValue("$accountUid", accountUid);
        markCmd.Parameters.AddWithValue("$groupId", groupId);
        markCmd.Parameters.AddWithValue("$serverTime", serverTimeMs);
        var markedCount = markCmd.ExecuteNonQuery();
        if (markedCount <= 0)
        {
            return 0;
        }

        string? keepFp = null;
        using (var readCmd = connection.CreateCommand())
        {
            readCmd.CommandText =
                $"""
SELECT COALESCE(NULLIF(finger_print_of_parent, ''), finger_print_of_protocal)
FROM {table}
WHERE _acount_uid = $accountUid
  AND {GidEq()}
  AND expire_time != 0
  AND expire_time <= $serverTime
  AND is_deleted = 1
ORDER BY date DESC, _id DESC
LIMIT 1
""";
            readCmd.Parameters.AddWithValue("$accountUid", accountUid);
            readCmd.Parameters.AddWithValue("$groupId", groupId);
            readCmd.Parameters.AddWithValue("$serverTime", serverTimeMs);
            if (readCmd.ExecuteScalar() is string fp && !string.IsNullOrWhiteSpace(fp))
            {
                keepFp = fp;
            }
        }

        if (string.IsNullOrWhiteSpace(keepFp))
        {
            return markedCount;
        }

        TryDeleteExpiredConversationMedia(connection, accountUid, isGroup: true, groupId, serverTimeMs, keepFp);

        using var deleteCmd = connection.CreateCommand();
        deleteCmd.CommandText =
            $"""
DELETE FROM {table}
WHERE _acount_uid = $accountUid
  AND {GidEq()}
  AND expire_time != 0
  AND expire_time <= $serverTime
  AND is_deleted = 1
  AND COALESCE(NULLIF(finger_print_of_parent, ''), finger_print_of_protocal) != $keepFp
""";
        deleteCmd.Parameters.AddWithValue("$accountUid", accountUid);
        deleteCmd.Parameters.AddWithValue("$groupId", groupId);
        deleteCmd.Parameters.AddWithValue("$serverTime", serverTimeMs);
        deleteCmd.Parameters.AddWithValue("$keepFp", keepFp);
        deleteCmd.ExecuteNonQuery();
        return markedCount;
    }

    /// <summary>
    /// Collects the peers and groups that hold visible messages whose expire time has passed, ready
    /// to be passed to the two expiry methods. Both out lists are assigned before the guard, so
    /// they are empty rather than null when serverTimeMs is non-positive or the account is blank.
    /// </summary>
    public static void ListSessionsWithExpiredMessages(
        SqliteConnection connection,
        string accountUid,
        long serverTimeMs,
        out List<string> friendUids,
        out List<string> groupIds)
    {
        friendUids = [];
        groupIds = [];
        if (serverTimeMs <= 0 || string.IsNullOrWhiteSpace(accountUid))
        {
            return;
        }

        var table = AndroidDbSchema.GetUnifiedChatTableName(accountUid);
        using (var friendCmd = connection.CreateCommand())
        {
            friendCmd.CommandText =
                $"""
SELECT DISTINCT _uid
FROM {table}
WHERE _acount_uid = $accountUid
  AND (_gid IS NULL OR _gid = '')
  AND _uid IS NOT NULL AND _uid != ''
  AND expire_time != 0
  AND expire_time <= $serverTime
  AND (is_deleted IS NULL OR is_deleted = 0)
""";
            friendCmd.Parameters.AddWithValue("$accountUid", accountUid);
            friendCmd.Parameters.AddWithValue("$serverTime", serverTimeMs);
            using var reader = friendCmd.ExecuteReader();
            while (reader.Read())
            {
                if (!reader.IsDBNull(0))
                {
                    var uid = reader.GetString(0);
                    if (!string.IsNullOrWhiteSpace(uid))
                    {
                        friendUids.Add(uid);
                    }
                }
            }
        }

        using var groupCmd = connection.CreateCommand();
        groupCmd.CommandText =
            $"""
SELECT DISTINCT _gid
FROM {table}
WHERE _acount_uid = $accountUid
  AND _gid IS NOT NULL AND _gid != ''
  AND expire_time != 0
  AND expire_time <= $serverTime
  AND (is_deleted IS NULL OR is_deleted = 0)
""";
        groupCmd.Parameters.AddWithValue("$accountUid", accountUid);
        groupCmd.Parameters.AddWithValue("$serverTime", serverTimeMs);
        using var groupReader = groupCmd.ExecuteReader();
        while (groupReader.Read())
        {
            if (!groupReader.IsDBNull(0))
            {
                var gid = groupReader.GetString(0);
                if (!string.IsNullOrWhiteSpace(gid))
                {
                    groupIds.Add(gid);
                }
            }
        }
    }

    /// <summary>
    /// Hard-deletes every row of the conversation, soft-deleted ones included, after clearing its
    /// media. A beforeDateMs of null makes the media query cover the whole session.
    /// </summary>
    public static int DeleteFriendMessages(SqliteConnection connection, string accountUid, string peerUid)
    {
        TryDeleteConversationMedia(connection, accountUid, isGroup: false, peerUid, beforeDateMs: null);
        var table = AndroidDbSchema.GetUnifiedChatTableName(accountUid);
        using var cmd = connection.CreateCommand();
        cmd.CommandText =
            $"""
DELETE FROM {table}
WHERE _acount_uid = $accountUid
  AND _uid = $peerUid
  AND (_gid IS NULL OR _gid = '')
""";
        cmd.Parameters.AddWithValue("$accountUid", accountUid);
        cmd.Parameters.AddWithValue("$peerUid", peerUid);
        return cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Group version: media cleanup for the whole group, then a hard delete of every matching row.
    /// </summary>
    public static int DeleteGroupMessages(SqliteConnection connection, string accountUid, string groupId)
    {
        TryDeleteConversationMedia(connection, accountUid, isGroup: true, groupId, beforeDateMs: null);
        var table = AndroidDbSchema.GetUnifiedChatTableName(accountUid);
        using var cmd = connection.CreateCommand();
        cmd.CommandText =
            $"""
DELETE FROM {table}
WHERE _acount_uid = $accountUid
  AND {GidEq()}
""";
        cmd.Parameters.AddWithValue("$accountUid", accountUid);
        cmd.Parameters.AddWithValue("$groupId", groupId);
        return cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Clears media for every session of the account, then deletes all of the account's rows in
    /// this table.
    /// </summary>
    public static int DeleteAllChatMessages(SqliteConnection connection, string accountUid)
    {
        TryDeleteAllConversationMedia(connection, accountUid);
        var table = AndroidDbSchema.GetUnifiedChatTableName(accountUid);
        using var cmd = connection.CreateCommand();
        cmd.CommandText =
            $"""
DELETE FROM {table}
WHERE _acount_uid = $accountUid
""";
        cmd.Parameters.AddWithValue("$accountUid", accountUid);
        return cmd.ExecuteNonQuery();
    }

    /// <summary>按截止时间清空单聊（含 date &lt;= beforeDateMs 的消息）。</summary>
    public static int DeleteFriendMessagesBefore(
        SqliteConnection connection,
        string accountUid,
        string peerUid,
        long beforeDateMs)
    {
        // A non-positive cut-off deletes nothing and returns 0, so 0 cannot stand for
        // "everything"; DeleteFriendMessages covers that case.
        if (beforeDateMs <= 0)
        {
            return 0;
        }

        TryDeleteConversationMedia(connection, accountUid, isGroup: false, peerUid, beforeDateMs);
        var table = AndroidDbSchema.GetUnifiedChatTableName(accountUid);
        using var cmd = connection.CreateCommand();
        cmd.CommandText =
            $"""
DELETE FROM {table}
WHERE _acount_uid = $accountUid
  AND _uid = $peerUid
  AND (_gid IS NULL OR _gid = '')
  AND date <= $beforeDate
""";
        cmd.Parameters.AddWithValue("$accountUid", accountUid);
        cmd.Parameters.AddWithValue("$peerUid", peerUid);
        cmd.Parameters.AddWithValue("$beforeDate", beforeDateMs);
        return cmd.ExecuteNonQuery();
    }

    /// <summary>按截止时间清空群聊（含 date &lt;= beforeDateMs 的消息）。</summary>
    public static int DeleteGroupMessagesBefore(
        SqliteConnection connection,
        string accountUid,
        string groupId,
        long beforeDateMs)
    {
        // Same guard as the friend version: a non-positive cut-off returns 0 before any media or
        // row is touched.
        if (beforeDateMs <= 0)
        {
            return 0;
        }

        TryDeleteConversationMedia(connection, accountUid, isGroup: true, groupId, beforeDateMs);
        var table = AndroidDbSchema.GetUnifiedChatTableName(accountUid);
        using var cmd = connection.CreateCommand();
        cmd.CommandText =
            $"""
DELETE FROM {table}
WHERE _acount_uid = $accountUid
  AND {GidEq()}
  AND date <= $beforeDate
""";
        cmd.Parameters.AddWithValue("$accountUid", accountUid);
        cmd.Parameters.AddWithValue("$groupId", groupId);
        cmd.Parameters.AddWithValue("$beforeDate", beforeDateMs);
        return cmd.ExecuteNonQuery();
    }

    /// <summary>删除行前清理已缓存的图片/语音/文件等媒体。</summary>
    private static void TryDeleteConversationMedia(
        SqliteConnection connection,
        string accountUid,
        bool isGroup,
        string sessionId,
        long? beforeDateMs)
    {
        // Any failure while querying or deleting files is logged and swallowed, so the caller's
        // row delete still runs.
        try
        {
            var payloads = LoadMediaPayloads(connection, accountUid, isGroup, sessionId, beforeDateMs);
            if (payloads.Count == 0)
            {
                return;
            }

            PigeonChat.MobileTcp.ConversationMediaCleanup.DeleteCachedMediaForPayloads(payloads);
        }
        catch (Exception ex)
        {
            PigeonChat.MobileTcp.MobileTcpDebugLoginService.LogStatic("conversation media pre-delete failed: " + ex.Message);
        }
    }

    private static void TryDeleteAllConversationMedia(SqliteConnection connection, string accountUid)
    {
        // Same swallow-and-log rule for the account-wide cleanup before DeleteAllChatMessages.
        try
        {
            var payloads = LoadAllMediaPayloads(connection, accountUid);
            if (payloads.Count == 0)
            {
                return;
            }

            PigeonChat.MobileTcp.ConversationMediaCleanup.DeleteCachedMediaForPayloads(payloads);
        }
        catch (Exception ex)
        {
            PigeonChat.MobileTcp.MobileTcpDebugLoginService.LogStatic("all conversation media pre-delete failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Selects the rows the expiry delete is about to remove: expired, soft-deleted, and not
    /// carrying the kept fingerprint. The media of the kept row therefore stays.
    /// </summary>
    private static void TryDeleteExpiredConversationMedia(
        SqliteConnection connection,
        string accountUid,
        bool isGroup,
        string sessionId,
        long serverTimeMs,
        string keepFp)
    {
        try
        {
            var payloads = LoadExpiredMediaPayloads(
                connection,
                accountUid,
                isGroup,
                sessionId,
                serverTimeMs,
                keepFp);
            if (payloads.Count == 0)
            {
                return;
            }

            PigeonChat.MobileTcp.ConversationMediaCleanup.DeleteCachedMediaForPayloads(payloads);
        }
        catch (Exception ex)
        {
            PigeonChat.MobileTcp.MobileTcpDebugLoginService.LogStatic("expired conversation media pre-delete failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Loads (msgType, text) for the media rows of one session. A positive beforeDateMs narrows the
    /// rows by date, and null or non-positive loads the whole session. The date parameter is bound
    /// only in the branch that appends its clause.
    /// </summary>
    private static List<(int MsgType, string? Text)> LoadMediaPayloads(
        SqliteConnection connection,
        string accountUid,
        bool isGroup,
        string sessionId,
        long? beforeDateMs)
    {
        var table = AndroidDbSchema.GetUnifiedChatTableName(accountUid);
        using var cmd = connection.CreateCommand();
        if (isGroup)
        {
            cmd.CommandText =
                $"""
SELECT msgType, text
FROM {table}
WHERE _acount_uid = $accountUid
  AND {GidEq("$sessionId")}
  AND msgType IN ($tImage, $tVoice, $tFile, $tVideo, $tLocation)
""";
            if (beforeDateMs.HasValue && beforeDateMs.Value > 0)
            {
                // The raw string ends without a trailing newline, so the appended text starts its
                // own line and joins the WHERE clause with AND.
                cmd.CommandText += "  \n  AND date < $beforeDate";
                cmd.Parameters.AddWithValue("$beforeDate", beforeDateMs.Value);
            }
        }
        else
        {
            cmd.CommandText =
                $"""
SELECT msgType, text
FROM {table}
WHERE _acount_uid = $accountUid
  AND _uid = $sessionId
  AND (_gid IS NULL OR _gid = '')
  AND msgType IN ($tImage, $tVoice, $tFile, $tVideo, $tLocation)
""";
            if (beforeDateMs.HasValue && beforeDateMs.Value > 0)
            {
                cmd.CommandText += "  \n  AND date < $beforeDate";
                cmd.Parameters.AddWithValue("$beforeDate", beforeDateMs.Value);
            }
        }

        cmd.Parameters.AddWithValue("$accountUid", accountUid);
        cmd.Parameters.AddWithValue("$sessionId", sessionId);
        cmd.Parameters.AddWithValue("$tImage", ((int)BelneRixMessageType.MsgTypeImage).ToString());
        cmd.Parameters.AddWithValue("$tVoice", ((int)BelneRixMessageType.MsgVoice).ToString());
        cmd.Parameters.AddWithValue("$tFile", ((int)BelneRixMessageType.MsgTypeCommonFile).ToString());
        cmd.Parameters.AddWithValue("$tVideo", ((int)BelneRixMessageType.MsgTypeVideoFile).ToString());
        cmd.Parameters.AddWithValue("$tLocation", ((int)BelneRixMessageType.MsgLocation).ToString());

        var list = new List<(int MsgType, string? Text)>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // A NULL or non-numeric type leaves msgType at 0, because the TryParse result is not
            // checked.
            int.TryParse(reader.IsDBNull(0) ? null : reader.GetString(0), out var msgType);
            string? text = reader.IsDBNull(1) ? null : reader.GetString(1);
            list.Add((msgType, text));
        }

        return list;
    }

    /// <summary>
    /// The filters repeat the expiry delete statements exactly, group rows using the parent
    /// fingerprint with a fallback to the protocol one, so the payloads match the rows that are
    /// deleted.
    /// </summary>
    private static List<(int MsgType, string? Text)> LoadExpiredMediaPayloads(
        SqliteConnection connection,
        string accountUid,
        bool isGroup,
        string sessionId,
        long serverTimeMs,
        string keepFp)
    {
        var table = AndroidDbSchema.GetUnifiedChatTableName(accountUid);
        using var cmd = connection.CreateCommand();
        if (isGroup)
        {
            cmd.CommandText =
                $"""
SELECT msgType, text
FROM {table}
WHERE _acount_uid = $accountUid
  AND {GidEq("$sessionId")}
  AND expire_time != 0
  AND expire_time <= $serverTime
  AND is_deleted = 1
  AND COALESCE(NULLIF(finger_print_of_parent, ''), finger_print_of_protocal) != $keepFp
  AND msgType IN ($tImage, $tVoice, $tFile, $tVideo, $tLocation)
""";
        }
        else
        {
            cmd.CommandText =
                $"""
SELECT msgType, text
FROM {table}
WHERE _acount_uid = $accountUid
  AND _uid = $sessionId
  AND (_gid IS NULL OR _gid = '')
  AND expire_time != 0
  AND expire_time <= $serverTime
  AND is_deleted = 1
  AND finger_print_of_protocal != $keepFp
  AND msgType IN ($tImage, $tVoice, $tFile, $tVideo, $tLocation)
""";
        }

        cmd.Parameters.AddWithValue("$accountUid", accountUid);
        cmd.Parameters.AddWithValue("$sessionId", sessionId);
        cmd.Parameters.AddWithValue("$serverTime", serverTimeMs);
        cmd.Parameters.AddWithValue("$keepFp", keepFp);
        cmd.Parameters.AddWithValue("$tImage", ((int)BelneRixMessageType.MsgTypeImage).ToString());
        cmd.Parameters.AddWithValue("$tVoice", ((int)BelneRixMessageType.MsgVoice).ToString());
        cmd.Parameters.AddWithValue("$tFile", ((int)BelneRixMessageType.MsgTypeCommonFile).ToString());
        cmd.Parameters.AddWithValue("$tVideo", ((int)BelneRixMessageType.MsgTypeVideoFile).ToString());
        cmd.Parameters.AddWithValue("$tLocation", ((int)BelneRixMessageType.MsgLocation).ToString());

        var list = new List<(int MsgType, string? Text)>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            int.TryParse(reader.IsDBNull(0) ? null : reader.GetString(0), out var msgType);
            string? text = reader.IsDBNull(1) ? null : reader.GetString(1);
            list.Add((msgType, text));
        }

        return list;
    }

    /// <summary>
    /// Loads every media row of the account, friend and group alike, including soft-deleted rows,
    /// since neither _gid nor is_deleted is filtered.
    /// </summary>
    private static List<(int MsgType, string? Text)> LoadAllMediaPayloads(SqliteConnection connection, string accountUid)
    {
        var table = AndroidDbSchema.GetUnifiedChatTableName(accountUid);
        using var cmd = connection.CreateCommand();
        cmd.CommandText =
            $"""
SELECT msgType, text
FROM {table}
WHERE _acount_uid = $accountUid
  AND msgType IN ($tImage, $tVoice, $tFile, $tVideo, $tLocation)
""";
        cmd.Parameters.AddWithValue("$accountUid", accountUid);
        cmd.Parameters.AddWithValue("$tImage", ((int)BelneRixMessageType.MsgTypeImage).ToString());
        cmd.Parameters.AddWithValue("$tVoice", ((int)BelneRixMessageType.MsgVoice).ToString());
        cmd.Parameters.AddWithValue("$tFile", ((int)BelneRixMessageType.MsgTypeCommonFile).ToString());
        cmd.Parameters.AddWithValue("$tVideo", ((int)BelneRixMessageType.MsgTypeVideoFile).ToString());
        cmd.Parameters.AddWithValue("$tLocation", ((int)BelneRixMessageType.MsgLocation).ToString());

        var list = new List<(int MsgType, string? Text)>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            int.TryParse(reader.IsDBNull(0) ? null : reader.GetString(0), out var msgType);
            string? text = reader.IsDBNull(1) ? null : reader.GetString(1);
            list.Add((msgType, text));
        }

        return list;
    }
}
