/*
 * Reads and writes chat messages for one account in a single table, where a row is a one-to-one
 * message when _gid is NULL or empty and a group message otherwise. Every statement gets its table
 * name from AndroidDbSchema.GetUnifiedChatTableName and scopes rows by _acount_uid, and most also
 * hide soft-deleted rows (is_deleted = 1). Paged reads walk a (date, _id) keyset: older pages are
 * fetched descending and then reversed, and newer pages are fetched ascending. The
 * around-fingerprint loaders join an older page, the anchor row and a newer page. Message types
 * are stored as decimal text, so type parameters are bound with ToString and read back through
 * int.TryParse. IN lists come from BuildInClause and keyword patterns from EscapeLikePattern.
 */
using Microsoft.Data.Sqlite;
using PigeonChat.MobileTcp;
using PigeonChat.MobileTcp.Models;
using PigeonChat.Services;

namespace PigeonChat.LocalDb;

public static partial class ChatMessageRepository
{
    /// <summary>
    /// Returns the newest visible one-to-one message with peerUid, or null when there is none. Read
    /// receipts are excluded so they never become the latest message. Ties on date go to the higher
    /// _id, so two messages stamped in the same millisecond resolve to the one inserted later.
    /// Columns are read by index below, so the SELECT list order must stay in step with those
    /// indexes.
    /// </summary>
    public static FriendChatMessageRecord? TryLoadLatestFriendMessageForPeer(
        SqliteConnection connection,
        string accountUid,
        string peerUid)
    {
        var table = AndroidDbSchema.GetUnifiedChatTableName(accountUid);
        using var cmd = connection.CreateCommand();
        cmd.CommandText =
            $"""
SELECT senderId, senderDisplayName, date, text, finger_print_of_protocal, send_status, msgType
FROM {table}
WHERE _acount_uid = $accountUid
  AND _uid = $peerUid
  AND (_gid IS NULL OR _gid = '')
  AND (is_deleted IS NULL OR is_deleted = 0)
  AND (msgType IS NULL OR msgType != $readType)
ORDER BY date DESC, _id DESC
LIMIT 1
""";
        cmd.Parameters.AddWithValue("$accountUid", accountUid);
        cmd.Parameters.AddWithValue("$peerUid", peerUid);
        // The receipt type is bound as its decimal string, the same form the insert methods write
        // for msgType.
        cmd.Parameters.AddWithValue("$readType", ((int)BelneRixMessageType.MsgReadReceipt).ToString());

        using var reader = cmd.ExecuteReader();
        if (!reader.Read())
        {
            return null;
        }

        // A NULL or non-numeric msgType falls back to 0 instead of throwing: a stored "12" yields
        // 12, and a stored "x" yields 0.
        var msgType = 0;
        if (!reader.IsDBNull(6) && int.TryParse(reader.GetString(6), out var parsedType))
        {
            msgType = parsedType;
        }

        // A NULL send_status maps to 1, and NULL name, text or fingerprint map to empty strings,
        // so callers never see null in those fields.
        return new FriendChatMessageRecord
        {
            AccountUid = accountUid,
            PeerUid = peerUid,
            SenderId = reader.GetString(0),
            SenderDisplayName = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
            DateMs = reader.GetInt64(2),
            Text = reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
            FingerPrint = reader.IsDBNull(4) ? string.Empty : reader.GetString(4),
            SendStatus = reader.IsDBNull(5) ? 1 : reader.GetInt32(5),
            MsgType = msgType,
        };
    }

    /// <summary>
    /// Group counterpart of the friend lookup, scoped by the GidEq fragment on the $groupId
    /// parameter bound below. The fingerprint returned is finger_print_of_protocal, not the parent
    /// fingerprint.
    /// </summary>
    public static GroupChatMessageRecord? TryLoadLatestGroupMessageForGroup(
        SqliteConnection connection,
        string accountUid,
        string groupId)
    {
        var table = AndroidDbSchema.GetUnifiedChatTableName(accountUid);
        using var cmd = connection.CreateCommand();
        cmd.CommandText =
            $"""
SELECT senderId, senderDisplayName, date, text, finger_print_of_protocal, send_status, msgType
FROM {table}
WHERE _acount_uid = $accountUid
  AND {GidEq()}
  AND (is_deleted IS NULL OR is_deleted = 0)
  AND (msgType IS NULL OR msgType != $readType)
ORDER BY date DESC, _id DESC
LIMIT 1
""";
        cmd.Parameters.AddWithValue("$accountUid", accountUid);
        cmd.Parameters.AddWithValue("$groupId", groupId);
        cmd.Parameters.AddWithValue("$readType", ((int)BelneRixMessageType.MsgReadReceipt).ToString());

        using var reader = cmd.ExecuteReader();
        if (!reader.Read())
        {
            return null;
        }

        var msgType = 0;
        if (!reader.IsDBNull(6) && int.TryParse(reader.GetString(6), out var parsedType))
        {
            msgType = parsedType;
        }

        return new GroupChatMessageRecord
        {
            AccountUid = accountUid,
            GroupId = groupId,
            SenderId = reader.GetString(0),
            SenderDisplayName = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
            DateMs = reader.GetInt64(2),
            Text = reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
            FingerPrint = reader.IsDBNull(4) ? string.Empty : reader.GetString(4),
            SendStatus = reader.IsDBNull(5) ? 1 : reader.GetInt32(5),
            MsgType = msgType,
        };
    }

    /// <summary>
    /// Answers whether a group has at least one visible message that is neither a read receipt nor
    /// system text. A blank groupId returns false without running any SQL. SELECT 1 gives
    /// ExecuteScalar a null result when nothing matches, so the null check is the whole test.
    /// </summary>
    public static bool GroupHasNonSystemMessage(SqliteConnection connection, string accountUid, string groupId)
    {
        if (string.IsNullOrWhiteSpace(groupId))
        {
            return false;
        }

        var table = AndroidDbSchema.GetUnifiedChatTableName(accountUid);
        using var cmd = connection.CreateCommand();
        cmd.CommandText =
            $"""
SELECT 1
FROM {table}
WHERE _acount_uid = $accountUid
  AND {GidEq()}
  AND (is_deleted IS NULL OR is_deleted = 0)
  AND (msgType IS NULL OR msgType != $readType)
  AND (msgType IS NULL OR msgType != $systemType)
LIMIT 1
""";
        cmd.Parameters.AddWithValue("$accountUid", accountUid);
        cmd.Parameters.AddWithValue("$groupId", groupId);
        cmd.Parameters.AddWithValue("$readType", ((int)BelneRixMessageType.MsgReadReceipt).ToString());
        cmd.Parameters.AddWithValue("$systemType", ((int)BelneRixMessageType.MsgSystemText).ToString());
        return cmd.ExecuteScalar() != null;
    }

    /// <summary>
    /// Writes one group message into three fingerprint columns. finger_print_of_protocal gets
    /// ProtocolFingerPrint when it is set and FingerPrint otherwise, while finger_print_of_parent
    /// and uniqe_fp both get FingerPrint. Example: FingerPrint "p1" with ProtocolFingerPrint "x9"
    /// stores protocol "x9" and parent "p1"; with a blank ProtocolFingerPrint all three columns
    /// hold "p1". A blank FingerPrint throws ArgumentException before any SQL runs.
    /// </summary>
    public static void InsertGroupMessage(SqliteConnection connection, GroupChatMessageRecord record)
    {
        if (string.IsNullOrWhiteSpace(record.FingerPrint))
        {
            throw new ArgumentException("fingerPrint 不能为空", nameof(record));
        }

        var table = AndroidDbSchema.GetUnifiedChatTableName(record.AccountUid);
        var protocolFp = string.IsNullOrWhiteSpace(record.ProtocolFingerPrint)
            ? record.FingerPrint
            : record.ProtocolFingerPrint;
        var parentFp = record.FingerPrint;

        using var cmd = connection.CreateCommand();
        // INSERT OR IGNORE makes SQLite skip a row that hits a constraint conflict instead of
        // raising an error, so storing an already stored message is a silent no-op. Group rows get
        // '' in _uid.
        cmd.CommandText =
            $"""
INSERT OR IGNORE INTO {table} (
    _acount_uid, _gid, _uid, senderId, senderDisplayName, date, msgType,
    finger_print_of_protocal, finger_print_of_parent, uniqe_fp, send_status, text, expire_time,
    quote_fp, quote_sender_uid, quote_sender_nick, quote_status, quote_content, quote_type, is_forward, forward_from_uid, forward_from_fp
) VALUES (
    $accountUid, $groupId, '', $senderId, $senderName, $dateMs, $msgType,
    $fp, $parentFp, $uniqeFp, $sendStatus, $text, $expireTime,
    $quoteFp, $quoteSenderUid, $quoteSenderNick, $quoteStatus, $quoteContent, $quoteType,
    $isForward, $forwardFromUid, $forwardFromFp
)
""";
        cmd.Parameters.AddWithValue("$parentFp", parentFp);
        cmd.Parameters.AddWithValue("$accountUid", record.AccountUid);
        cmd.Parameters.AddWithValue("$groupId", record.GroupId);
        cmd.Parameters.AddWithValue("$senderId", record.SenderId);
        cmd.Parameters.AddWithValue("$senderName", record.SenderDisplayName);
        cmd.Parameters.AddWithValue("$dateMs", record.DateMs);
        cmd.Parameters.AddWithValue("$msgType", record.MsgType.ToString());
        cmd.Parameters.AddWithValue("$fp", protocolFp);
        cmd.Parameters.AddWithValue("$uniqeFp", parentFp);
        cmd.Parameters.AddWithValue("$sendStatus", record.SendStatus);
        cmd.Parameters.AddWithValue("$text", record.Text);
        cmd.Parameters.AddWithValue("$expireTime", record.ExpireTime);
        // The quote and forward placeholders in the VALUES list are not bound in this method;
        // ChatMessageQuoteRecordMapper binds them, so their names must match on both sides.
        ChatMessageQuoteRecordMapper.BindQuoteInsertParameters(cmd, record);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Loads the whole visible history of one group, oldest first and with no limit. Read receipts
    /// and expired messages are not filtered out. Each row goes to
    /// ChatMessageQuoteRecordMapper.ReadGroupRow, which reads the columns of this SELECT list.
    /// </summary>
    public static IReadOnlyList<GroupChatMessageRecord> LoadGroupMessages(
        SqliteConnection connection,
        string accountUid,
        string groupId)
    {
        var table = AndroidDbSchema.GetUnifiedChatTableName(accountUid);
        var list = new List<GroupChatMessageRecord>();
        using var cmd = connection.CreateCommand();
        cmd.CommandText =
            $"""
SELECT _id, senderId, senderDisplayName, date, text, finger_print_of_protocal, send_status, msgType, readStatus, quote_fp, quote_sender_uid, quote_sender_nick, quote_status, quote_content, quote_type, finger_print_of_parent, face_replies, is_edited, expire_time, is_forward, forward_from_uid, forward_from_fp
FROM {table}
WHERE _acount_uid = $accountUid
  AND {GidEq()}
  AND (is_deleted IS NULL OR is_deleted = 0)
ORDER BY date ASC, _id ASC
""";
        cmd.Parameters.AddWithValue("$accountUid", accountUid);
        cmd.Parameters.AddWithValue("$groupId", groupId);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            list.Add(ChatMessageQuoteRecordMapper.ReadGroupRow(reader, accountUid, groupId));
        }

        return list;
    }

    /// <summary>
    /// Builds one latest-message row per group. ROW_NUMBER numbers each group's visible,
    /// non-receipt rows from newest (date, then _id), and the outer query keeps only rn = 1, so
    /// each _gid yields exactly one row. Groups come back newest first. Example: group A with
    /// messages at 10 and 30 and group B with one at 20 yields A(30), then B(20).
    /// </summary>
    public static IReadOnlyList<GroupChatMessageRecord> LoadLatestGroupMessagePerGid(
        SqliteConnection connection,
        string accountUid)
    {
        var table = AndroidDbSchema.GetUnifiedChatTableName(accountUid);
        var list = new List<GroupChatMessageRecord>();
        using var cmd = connection.CreateCommand();
        cmd.CommandText =
            $"""
SELECT _gid, senderId, senderDisplayName, date, text, finger_print_of_protocal, send_status, msgType
FROM (
    SELECT _gid, senderId, senderDisplayName, date, text, finger_print_of_protocal, send_status, msgType,
           ROW_NUMBER() OVER (PARTITION BY _gid ORDER BY date DESC, _id DESC) AS rn
    FROM {table}
    WHERE _acount_uid = $accountUid
      AND _gid IS NOT NULL AND _gid != ''
      AND (is_deleted IS NULL OR is_deleted = 0)
      AND (msgType IS NULL OR msgType != $readType)
)
WHERE rn = 1
ORDER BY date DESC
""";
        cmd.Parameters.AddWithValue("$accountUid", accountUid);
        cmd.Parameters.AddWithValue("$readType", ((int)BelneRixMessageType.MsgReadReceipt).ToString());
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var msgType = 0;
            if (!reader.IsDBNull(7) && int.TryParse(reader.GetString(7), out var parsedType))
            {
                msgType = parsedType;
            }

            list.Add(
                new GroupChatMessageRecord
                {
                    AccountUid = accountUid,
                    GroupId = reader.GetString(0),
                    SenderId = reader.GetString(1),
                    SenderDisplayName = reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                    DateMs = reader.GetInt64(3),
                    Text = reader.IsDBNull(4) ? string.Empty : reader.GetString(4),
                    FingerPrint = reader.IsDBNull(5) ? string.Empty : reader.GetString(5),
                    SendStatus = reader.IsDBNull(6) ? 1 : reader.GetInt32(6),
                    MsgType = msgType,
                });
        }

        return list;
    }

    /// <summary>
    /// Loads the full unpaged history with one peer, oldest first. Read receipts and expired
    /// messages are included, and rows are mapped by ChatMessageQuoteRecordMapper.ReadFriendRow.
    /// </summary>
    public static IReadOnlyList<FriendChatMessageRecord> LoadFriendMessages(
        SqliteConnection connection,
        string accountUid,
        string peerUid)
    {
        var table = AndroidDbSchema.GetUnifiedChatTableName(accountUid);
        var list = new List<FriendChatMessageRecord>();
        using var cmd = connection.CreateCommand();
        cmd.CommandText =
            $"""
SELECT _id, senderId, senderDisplayName, date, text, finger_print_of_protocal, send_status, msgType, readStatus, quote_fp, quote_sender_uid, quote_sender_nick, quote_status, quote_content, quote_type, face_replies, is_edited, expire_time, is_forward, forward_from_uid, forward_from_fp
FROM {table}
WHERE _acount_uid = $accountUid
  AND _uid = $peerUid
  AND (_gid IS NULL OR _gid = '')
  AND (is_deleted IS NULL OR is_deleted = 0)
ORDER BY date ASC, _id ASC
""";
        cmd.Parameters.AddWithValue("$accountUid", accountUid);
        cmd.Parameters.AddWithValue("$peerUid", peerUid);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            list.Add(ChatMessageQuoteRecordMapper.ReadFriendRow(reader, accountUid, peerUid));
        }

        return list;
    }

    /// <summary>
    /// Friend counterpart of LoadLatestGroupMessagePerGid, partitioned by _uid. Rows with a NULL or
    /// empty _uid are excluded, so they never form a partition of their own.
    /// </summary>
    public static IReadOnlyList<FriendChatMessageRecord> LoadLatestFriendMessagePerPeer(
        SqliteConnection connection,
        string accountUid)
    {
        var table = AndroidDbSchema.GetUnifiedChatTableName(accountUid);
        var list = new List<FriendChatMessageRecord>();
        using var cmd = connection.CreateCommand();
        cmd.CommandText =
            $"""
SELECT _uid, senderId, senderDisplayName, date, text, finger_print_of_protocal, send_status, msgType
FROM (
    SELECT _uid, senderId, senderDisplayName, date, text, finger_print_of_protocal, send_status, msgType,
           ROW_NUMBER() OVER (PARTITION BY _uid ORDER BY date DESC, _id DESC) AS rn
    FROM {table}
    WHERE _acount_uid = $accountUid
      AND (_gid IS NULL OR _gid = '')
      AND _uid IS NOT NULL AND _uid != ''
      AND (is_deleted IS NULL OR is_deleted = 0)
      AND (msgType IS NULL OR msgType != $readType)
)
WHERE rn = 1
ORDER BY date DESC
""";
        cmd.Parameters.AddWithValue("$accountUid", accountUid);
        cmd.Parameters.AddWithValue("$readType", ((int)BelneRixMessageType.MsgReadReceipt).ToString());
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var msgType = 0;
            if (!reader.IsDBNull(7) && int.TryParse(reader.GetString(7), out var parsedType))
            {
                msgType = parsedType;
            }

            list.Add(
                new FriendChatMessageRecord
                {
                    AccountUid = accountUid,
                    PeerUid = reader.GetString(0),
                    SenderId = reader.GetString(1),
                    SenderDisplayName = reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                    DateMs = reader.GetInt64(3),
                    Text = reader.IsDBNull(4) ? string.Empty : reader.GetString(4),
                    FingerPrint = reader.IsDBNull(5) ? string.Empty : reader.GetString(5),
                    SendStatus = reader.IsDBNull(6) ? 1 : reader.GetInt32(6),
                    MsgType = msgType,
                });
        }

        return list;
    }

    /// <summary>
    /// Returns the newest message, across friend and group chats, that carries a fingerprint usable
    /// as a history cursor, or null when neither side has one. A maxDateMsInclusive of 0 or less
    /// means no upper bound. When both sides have a candidate, the later DateMs wins. An exact tie
    /// goes to the group cursor because the comparison is strict.
    /// </summary>
    public static HistoryMessageCursor? FindLatestCursor(
        SqliteConnection connection,
        string accountUid,
        long maxDateMsInclusive = 0)
    {
        var friendCursor = FindLatestFriendHistoryCursor(connection, accountUid, maxDateMsInclusive);
        var groupCursor = FindLatestGroupHistoryCursor(connection, accountUid, maxDateMsInclusive);
        if (friendCursor == null && groupCursor == null)
        {
            return null;
        }

        if (friendCursor == null)
        {
            return groupCursor;
        }

        if (groupCursor == null)
        {
            return friendCursor;
        }

        return friendCursor.DateMs > groupCursor.DateMs ? friendCursor : groupCursor;
    }

    public static HistoryMessageCursor? FindLatestCursorBefore(
        SqliteConnection connection,
        string accountUid,
        long beforeDateMsExclusive,
        long maxDateMsInclusive = 0)
    {
        if (beforeDateMsExclusive <= 0)
        {
            return null;
        }

        // Turns the exclusive bound into an inclusive one by subtracting 1, then clamps it by
        // maxDateMsInclusive when that is set. Example: before 1000 with max 0 searches up to 999;
        // before 1000 with max 500 searches up to 500.
        var searchUpper = maxDateMsInclusive > 0
            ? Math.Min(maxDateMsInclusive, beforeDateMsExclusive - 1)
            : beforeDateMsExclusive - 1;
        // A bound of 0 would reach FindLatestCursor as "no limit" and return the newest message
        // overall, so the search stops here. beforeDateMsExclusive = 1 lands in this case.
        if (searchUpper <= 0)
        {
            return null;
        }

        return FindLatestCursor(connection, accountUid, searchUpper);
    }

    /// <summary>
    /// Picks the newest friend row with a non-empty protocol fingerprint. The date clause is
    /// appended only for a positive bound, and $maxDate is bound under the same condition, so the
    /// parameters always match the SQL text. Source is the literal "friend" and SessionId is the
    /// peer's _uid.
    /// </summary>
    private static HistoryMessageCursor? FindLatestFriendHistoryCursor(
        SqliteConnection connection,
        string accountUid,
        long maxDateMsInclusive)
    {
        var table = AndroidDbSchema.GetUnifiedChatTableName(accountUid);
        using var cmd = connection.CreateCommand();
        var dateFilter = maxDateMsInclusive > 0 ? " AND date <= $maxDate" : string.Empty;
        cmd.CommandText =
            $"""
SELECT date, finger_print_of_protocal, _uid, msgType
FROM {table}
WHERE _acount_uid = $accountUid
  AND (_gid IS NULL OR _gid = '')
  AND finger_print_of_protocal IS NOT NULL
  AND finger_print_of_protocal != ''
  AND (msgType IS NULL OR msgType != $readType)
  {dateFilter}
ORDER BY date DESC, _id DESC
LIMIT 1
""";
        cmd.Parameters.AddWithValue("$accountUid", accountUid);
        cmd.Parameters.AddWithValue("$readType", ((int)BelneRixMessageType.MsgReadReceipt).ToString());
        if (maxDateMsInclusive > 0)
        {
            cmd.Parameters.AddWithValue("$maxDate", maxDateMsInclusive);
        }

        using var reader = cmd.ExecuteReader();
        if (!reader.Read())
        {
            return null;
        }

        return new HistoryMessageCursor
        {
            DateMs = reader.GetInt64(0),
            FingerPrint = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
            Source = "friend",
            SessionId = reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
            MsgType = reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
        };
    }

    /// <summary>
    /// Group mirror of the friend cursor, keyed on finger_print_of_parent, the column
    /// InsertGroupMessage fills with the record's own FingerPrint. Source is "group" and SessionId
    /// is the _gid.
    /// </summary>
    private static HistoryMessageCursor? FindLatestGroupHistoryCursor(
        SqliteConnection connection,
        string accountUid,
        long maxDateMsInclusive)
    {
        var table = AndroidDbSchema.GetUnifiedChatTableName(accountUid);
        using var cmd = connection.CreateCommand();
        var dateFilter = maxDateMsInclusive > 0 ? " AND date <= $maxDate" : string.Empty;
        cmd.CommandText =
            $"""
SELECT date, finger_print_of_parent, _gid, msgType
FROM {table}
WHERE _acount_uid = $accountUid
  AND _gid IS NOT NULL
  AND _gid != ''
  AND finger_print_of_parent IS NOT NULL
  AND finger_print_of_parent != ''
  AND (msgType IS NULL OR msgType != $readType)
  {dateFilter}
ORDER BY date DESC, _id DESC
LIMIT 1
""";
        cmd.Parameters.AddWithValue("$accountUid", accountUid);
        cmd.Parameters.AddWithValue("$readType", ((int)BelneRixMessageType.MsgReadReceipt).ToString());
        if (maxDateMsInclusive > 0)
        {
            cmd.Parameters.AddWithValue("$maxDate", maxDateMsInclusive);
        }

        using var reader = cmd.ExecuteReader();
        if (!reader.Read())
        {
            return null;
        }

        return new HistoryMessageCursor
        {
            DateMs = reader.GetInt64(0),
            FingerPrint = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
            Source = "group",
            SessionId = reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
            MsgType = reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
        };
    }

    /// <summary>
    /// Loads one page of older messages with a peer, skipping read receipts and messages whose
    /// expire_time has passed by ServerClock time (an expire_time of 0 never expires). Without both
    /// cursor values it returns the newest page. With them it pages on the (date, _id) keyset, so
    /// messages that share the cursor's date are split by row id and none is skipped or repeated.
    /// </summary>
    public static ChatMessagePageResult<FriendChatMessageRecord> LoadFriendMessagesPage(
        SqliteConnection connection,
        string accountUid,
        string peerUid,
        int limit,
        long? beforeDateMs = null,
        long? beforeRowId = null)
    {
        var table = AndroidDbSchema.GetUnifiedChatTableName(accountUid);
        var items = new List<FriendChatMessageRecord>(limit);
        using var cmd = connection.CreateCommand();
        // Both values must be present; if only one is given, it is ignored and the newest page is
        // returned. Example: the cursor (date 500, _id 42) admits rows dated 499 or earlier and
        // rows dated 500 with an _id of 41 or lower.
        var cursorFilter = beforeDateMs.HasValue && beforeRowId.HasValue
            ? " AND (date < $beforeDate OR (date = $beforeDate AND _id < $beforeRowId))"
            : string.Empty;
        var nowMs = PigeonChat.MobileTcp.ServerClock.NowMs();
        cmd.CommandText =
            $"""
SELECT _id, senderId, senderDisplayName, date, text, finger_print_of_protocal, send_status, msgType, readStatus, quote_fp, quote_sender_uid, quote_sender_nick, quote_status, quote_content, quote_type, face_replies, is_edited, expire_time, is_forward, forward_from_uid, forward_from_fp
FROM {table}
WHERE _acount_uid = $accountUid
  AND _uid = $peerUid
  AND (_gid IS NULL OR _gid = '')
  AND (is_deleted IS NULL OR is_deleted = 0)
  AND (msgType IS NULL OR msgType != $readType)
  AND (expire_time = 0 OR expire_time > $now)
  {cursorFilter}
ORDER BY date DESC, _id DESC
LIMIT $limit
""";
        cmd.Parameters.AddWithValue("$accountUid", accountUid);
        cmd.Parameters.AddWithValue("$peerUid", peerUid);
        cmd.Parameters.AddWithValue("$limit", limit);
        cmd.Parameters.AddWithValue("$readType", ((int)BelneRixMessageType.MsgReadReceipt).ToString());
        cmd.Parameters.AddWithValue("$now", nowMs);
        if (beforeDateMs.HasValue && beforeRowId.HasValue)
        {
            cmd.Parameters.AddWithValue("$beforeDate", beforeDateMs.Value);
            cmd.Parameters.AddWithValue("$beforeRowId", beforeRowId.Value);
        }

        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            items.Add(ChatMessageQuoteRecordMapper.ReadFriendRow(reader, accountUid, peerUid));
        }

        // Rows are fetched newest first so that LIMIT keeps the rows nearest the cursor. They are
        // then reversed so the page reads oldest first.
        items.Reverse();
        // A full page is taken to mean older rows may remain. With limit 20 and exactly 20 rows
        // left, this reports true, and the next call returns an empty page with false.
        return new ChatMessagePageResult<FriendChatMessageRecord>
        {
            Items = items,
            HasMoreOlder = items.Count >= limit,
        };
    }

    /// <summary>
    /// Loads messages strictly after the (afterDateMs, afterRowId) cursor, in ascending order, so
    /// no reversal is needed. Expired messages are hidden in the same way as in the older-page
    /// query, and a full page sets HasMoreNewer.
    /// </summary>
    public static ChatMessagePageResult<FriendChatMessageRecord> LoadFriendMessagesNewerPage(
        SqliteConnection connection,
        string accountUid,
        string peerUid,
        int limit,
        long afterDateMs,
        long afterRowId)
    {
        var table = AndroidDbSchema.GetUnifiedChatTableName(accountUid);
        var items = new List<FriendChatMessageRecord>(limit);
        using var cmd = connection.CreateCommand();
        cmd.CommandText =
            $"""
SELECT _id, senderId, senderDisplayName, date, text, finger_print_of_protocal, send_status, msgType, readStatus, quote_fp, quote_sender_uid, quote_sender_nick, quote_status, quote_content, quote_type, face_replies, is_edited, expire_time, is_forward, forward_from_uid, forward_from_fp
FROM {table}
WHERE _acount_uid = $accountUid
  AND _uid = $peerUid
  AND (_gid IS NULL OR _gid = '')
  AND (is_deleted IS NULL OR is_deleted = 0)
  AND (expire_time = 0 OR expire_time > $now)
  AND (date > $afterDate OR (date = $afterDate AND _id > $afterRowId))
ORDER BY date ASC, _id ASC
LIMIT $limit
""";
        cmd.Parameters.AddWithValue("$accountUid", accountUid);
        cmd.Parameters.AddWithValue("$peerUid", peerUid);
        cmd.Parameters.AddWithValue("$afterDate", afterDateMs);
        cmd.Parameters.AddWithValue("$afterRowId", afterRowId);
        cmd.Parameters.AddWithValue("$limit", limit);
        cmd.Parameters.AddWithValue("$now", PigeonChat.MobileTcp.ServerClock.NowMs());

        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            items.Add(ChatMessageQuoteRecordMapper.ReadFriendRow(reader, accountUid, peerUid));
        }

        return new ChatMessagePageResult<FriendChatMessageRecord>
        {
            Items = items,
            HasMoreNewer = items.Count >= limit,
        };
    }

    /// <summary>
    /// Group counterpart of LoadFriendMessagesPage with the same cursor, expiry and reversal rules.
    /// Only the session filter (GidEq on $groupId) and the row mapper differ.
    /// </summary>
    public static ChatMessagePageResult<GroupChatMessageRecord> LoadGroupMessagesPage(
        SqliteConnection connection,
        string accountUid,
        string groupId,
        int limit,
        long? beforeDateMs = null,
        long? beforeRowId = null)
    {
        var table = AndroidDbSchema.GetUnifiedChatTableName(accountUid);
        var items = new List<GroupChatMessageRecord>(limit);
        using var cmd = connection.CreateCommand();
        var cursorFilter = beforeDateMs.HasValue && beforeRowId.HasValue
            ? " AND (date < $beforeDate OR (date = $beforeDate AND _id < $beforeRowId))"
            : string.Empty;
        var nowMs = PigeonChat.MobileTcp.ServerClock.NowMs();
        cmd.CommandText =
            $"""
SELECT _id, senderId, senderDisplayName, date, text, finger_print_of_protocal, send_status, msgType, readStatus, quote_fp, quote_sender_uid, quote_sender_nick, quote_status, quote_content, quote_type, finger_print_of_parent, face_replies, is_edited, expire_time, is_forward, forward_from_uid, forward_from_fp
FROM {table}
WHERE _acount_uid = $accountUid
  AND {GidEq()}
  AND (is_deleted IS NULL OR is_deleted = 0)
  AND (msgType IS NULL OR msgType != $readType)
  AND (expire_time = 0 OR expire_time > $now)
  {cursorFilter}
ORDER BY date DESC, _id DESC
LIMIT $limit
""";
        cmd.Parameters.AddWithValue("$accountUid", accountUid);
        cmd.Parameters.AddWithValue("$groupId", groupId);
        cmd.Parameters.AddWithValue("$limit", limit);
        cmd.Parameters.AddWithValue("$readType", ((int)BelneRixMessageType.MsgReadReceipt).ToString());
        cmd.Parameters.AddWithValue("$now", nowMs);
        if (beforeDateMs.HasValue && beforeRowId.HasValue)
        {
            cmd.Parameters.AddWithValue("$beforeDate", beforeDateMs.Value);
            cmd.Parameters.AddWithValue("$beforeRowId", beforeRowId.Value);
        }

        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            items.Add(ChatMessageQuoteRecordMapper.ReadGroupRow(reader, accountUid, groupId));
        }

        items.Reverse();
        return new ChatMessagePageResult<GroupChatMessageRecord>
        {
            Items = items,
            HasMoreOlder = items.Count >= limit,
        };
    }

    /// <summary>
    /// Group counterpart of LoadFriendMessagesNewerPage: it pages ascending after the cursor and
    /// sets HasMoreNewer from a full page.
    /// </summary>
    public static ChatMessagePageResult<GroupChatMessageRecord> LoadGroupMessagesNewerPage(
        SqliteConnection connection,
        string accountUid,
        string groupId,
        int limit,
        long afterDateMs,
        long afterRowId)
    {
        var table = AndroidDbSchema.GetUnifiedChatTableName(accountUid);
        var items = new List<GroupChatMessageRecord>(limit);
        using var cmd = connection.CreateCommand();
        cmd.CommandText =
            $"""
SELECT _id, senderId, senderDisplayName, date, text, finger_print_of_protocal, send_status, msgType, readStatus, quote_fp, quote_sender_uid, quote_sender_nick, quote_status, quote_content, quote_type, finger_print_of_parent, face_replies, is_edited, expire_time, is_forward, forward_from_uid, forward_from_fp
FROM {table}
WHERE _acount_uid = $accountUid
  AND {GidEq()}
  AND (is_deleted IS NULL OR is_deleted = 0)
  AND (expire_time = 0 OR expire_time > $now)
  AND (date > $afterDate OR (date = $afterDate AND _id > $afterRowId))
ORDER BY date ASC, _id ASC
LIMIT $limit
""";
        cmd.Parameters.AddWithValue("$accountUid", accountUid);
        cmd.Parameters.AddWithValue("$groupId", groupId);
        cmd.Parameters.AddWithValue("$afterDate", afterDateMs);
        cmd.Parameters.AddWithValue("$afterRowId", afterRowId);
        cmd.Parameters.AddWithValue("$limit", limit);
        cmd.Parameters.AddWithValue("$now", PigeonChat.MobileTcp.ServerClock.NowMs());

        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            items.Add(ChatMessageQuoteRecordMapper.ReadGroupRow(reader, accountUid, groupId));
        }

        return new ChatMessagePageResult<GroupChatMessageRecord>
        {
            Items = items,
            HasMoreNewer = items.Count >= limit,
        };
    }

    /// <summary>
    /// Opens a window of history centred on the friend message with the given protocol fingerprint:
    /// an older page, the anchor itself, then a newer page. A blank fingerprint, a non-positive
    /// pageSize or a missing anchor returns an empty result with both flags false. The anchor's own
    /// date and _id serve as the cursor for both sides, so the anchor appears exactly once.
    /// </summary>
    public static ChatMessagePageResult<FriendChatMessageRecord> LoadFriendMessagesAroundFingerPrint(
        SqliteConnection connection,
        string accountUid,
        string peerUid,
        string fingerPrint,
        int pageSize)
    {
        if (string.IsNullOrWhiteSpace(fingerPrint) || pageSize <= 0)
        {
            return new ChatMessagePageResult<FriendChatMessageRecord>();
        }

        if (!TryLoadFriendMessageByFingerPrint(connection, accountUid, peerUid, fingerPrint, out var anchor) ||
            anchor == null)
        {
            return new ChatMessagePageResult<FriendChatMessageRecord>();
        }

        // pageSize 10 gives 5 older and 4 newer, so at most 10 items with the anchor. The Math.Max
        // floors make pageSize 1 or 2 give 1 and 1, so small sizes can return up to 3 items.
        var olderLimit = Math.Max(1, pageSize / 2);
        var newerLimit = Math.Max(1, pageSize - olderLimit - 1);
        var older = LoadFriendMessagesPage(
            connection,
            accountUid,
            peerUid,
            olderLimit,
            beforeDateMs: anchor.DateMs,
            beforeRowId: anchor.RowId);
        var newer = LoadFriendMessagesNewerPage(
            connection,
            accountUid,
            peerUid,
            newerLimit,
            afterDateMs: anchor.DateMs,
            afterRowId: anchor.RowId);

        var items = new List<FriendChatMessageRecord>(older.Items.Count + 1 + newer.Items.Count);
        items.AddRange(older.Items);
        items.Add(anchor);
        items.AddRange(newer.Items);

        return new ChatMessagePageResult<FriendChatMessageRecord>
        {
            Items = items,
            HasMoreOlder = older.HasMoreOlder,
            HasMoreNewer = newer.HasMoreNewer,
        };
    }

    /// <summary>
    /// Same window logic for a group. Here the anchor may match either the protocol or the parent
    /// fingerprint.
    /// </summary>
    public static ChatMessagePageResult<GroupChatMessageRecord> LoadGroupMessagesAroundFingerPrint(
        SqliteConnection connection,
        string accountUid,
        string groupId,
        string fingerPrint,
        int pageSize)
    {
        if (string.IsNullOrWhiteSpace(fingerPrint) || pageSize <= 0)
        {
            return new ChatMessagePageResult<GroupChatMessageRecord>();
        }

        if (!TryLoadGroupMessageByFingerPrint(connection, accountUid, groupId, fingerPrint, out var anchor) ||
            anchor == null)
        {
            return new ChatMessagePageResult<GroupChatMessageRecord>();
        }

        var olderLimit = Math.Max(1, pageSize / 2);
        var newerLimit = Math.Max(1, pageSize - olderLimit - 1);
        var older = LoadGroupMessagesPage(
            connection,
            accountUid,
            groupId,
            olderLimit,
            beforeDateMs: anchor.DateMs,
            beforeRowId: anchor.RowId);
        var newer = LoadGroupMessagesNewerPage(
            connection,
            accountUid,
            groupId,
            newerLimit,
            afterDateMs: anchor.DateMs,
            afterRowId: anchor.RowId);

        var items = new List<GroupChatMessageRecord>(older.Items.Count + 1 + newer.Items.Count);
        items.AddRange(older.Items);
        items.Add(anchor);
        items.AddRange(newer.Items);

        return new ChatMessagePageResult<GroupChatMessageRecord>
        {
            Items = items,
            HasMoreOlder = older.HasMoreOlder,
            HasMoreNewer = newer.HasMoreNewer,
        };
    }

    /// <summary>
    /// Finds a visible friend message by protocol fingerprint only. The out record stays null
    /// whenever false is returned.
    /// </summary>
    private static bool TryLoadFriendMessageByFingerPrint(
        SqliteConnection connection,
        string accountUid,
        string peerUid,
        string fingerPrint,
        out FriendChatMessageRecord? record)
    {
        record = null;
        var table = AndroidDbSchema.GetUnifiedChatTableName(accountUid);
        using var cmd = connection.CreateCommand();
        cmd.CommandText =
            $"""
SELECT _id, senderId, senderDisplayName, date, text, finger_print_of_protocal, send_status, msgType, readStatus, quote_fp, quote_sender_uid, quote_sender_nick, quote_status, quote_content, quote_type, face_replies, is_edited, expire_time, is_forward, forward_from_uid, forward_from_fp
FROM {table}
WHERE _acount_uid = $accountUid
  AND _uid = $peerUid
  AND (_gid IS NULL OR _gid = '')
  AND finger_print_of_protocal = $fp
  AND (is_deleted IS NULL OR is_deleted = 0)
LIMIT 1
""";
        cmd.Parameters.AddWithValue("$accountUid", accountUid);
        cmd.Parameters.AddWithValue("$peerUid", peerUid);
        cmd.Parameters.AddWithValue("$fp", fingerPrint);
        using var reader = cmd.ExecuteReader();
        if (!reader.Read())
        {
            return false;
        }

        record = ChatMessageQuoteRecordMapper.ReadFriendRow(reader, accountUid, peerUid);
        return true;
    }

    /// <summary>
    /// Matches the fingerprint against both the protocol and parent columns. When more than one row
    /// matches, the newest is taken.
    /// </summary>
    private static bool TryLoadGroupMessageByFingerPrint(
        SqliteConnection connection,
        string accountUid,
        string groupId,
        string fingerPrint,
        out GroupChatMessageRecord? record)
    {
        record = null;
        var table = AndroidDbSchema.GetUnifiedChatTableName(accountUid);
        using var cmd = connection.CreateCommand();
        cmd.CommandText =
            $"""
SELECT _id, senderId, senderDisplayName, date, text, finger_print_of_protocal, send_status, msgType, readStatus, quote_fp, quote_sender_uid, quote_sender_nick, quote_status, quote_content, quote_type, finger_print_of_parent, face_replies, is_edited, expire_time, is_forward, forward_from_uid, forward_from_fp
FROM {table}
WHERE _acount_uid = $accountUid
  AND {GidEq()}
  AND (finger_print_of_protocal = $fp OR finger_print_of_parent = $fp)
  AND (is_deleted IS NULL OR is_deleted = 0)
ORDER BY date DESC, _id DESC
LIMIT 1
""";
        cmd.Parameters.AddWithValue("$accountUid", accountUid);
        cmd.Parameters.AddWithValue("$groupId", groupId);
        cmd.Parameters.AddWithValue("$fp", fingerPrint);
        using var reader = cmd.ExecuteReader();
        if (!reader.Read())
        {
            return false;
        }

        record = ChatMessageQuoteRecordMapper.ReadGroupRow(reader, accountUid, groupId);
        return true;
    }

    /// <summary>
    /// Replaces the text of a friend message and sets is_edited. Returns the number of rows
    /// changed, which is 0 when no visible row for the peer has that fingerprint.
    /// </summary>
    public static int UpdateFriendMessageText(
        SqliteConnection connection,
        string accountUid,
        string peerUid,
        string fingerPrint,
        string editedContent)
    {
        var table = AndroidDbSchema.GetUnifiedChatTableName(accountUid);
        using var cmd = connection.CreateCommand();
        cmd.CommandText =
            $"""
UPDATE {table}
SET text = $text, is_edited = 1
WHERE _acount_uid = $accountUid
  AND _uid = $peerUid
  AND finger_print_of_protocal = $fp
  AND (is_deleted IS NULL OR is_deleted = 0)
""";
        cmd.Parameters.AddWithValue("$accountUid", accountUid);
        cmd.Parameters.AddWithValue("$peerUid", peerUid);
        cmd.Parameters.AddWithValue("$fp", fingerPrint);
        cmd.Parameters.AddWithValue("$text", editedContent);
        return cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Edit path: the text changes and is_edited becomes 1.
    /// </summary>
    public static int UpdateGroupMessageText(
        SqliteConnection connection,
        string accountUid,
        string groupId,
        string fingerPrint,
        string editedContent)
    {
        return WriteGroupMessageText(connection, accountUid, groupId, fingerPrint, editedContent, markEdited: true);
    }

    /// <summary>
    /// Rewrites the stored text without touching is_edited, so the message does not become marked
    /// as edited.
    /// </summary>
    public static int RepairGroupMessagePlainText(
        SqliteConnection connection,
        string accountUid,
        string groupId,
        string fingerPrint,
        string plainText)
    {
        return WriteGroupMessageText(connection, accountUid, groupId, fingerPrint, plainText, markEdited: false);
    }

    /// <summary>
    /// Shared body of both group text writers; markEdited only chooses which of the two statements
    /// runs. Both statements match the fingerprint in either column, so a message whose protocol
    /// and parent fingerprints differ can be found by either one.
    /// </summary>
    private static int WriteGroupMessageText(
        SqliteConnection connection,
        string accountUid,
        string groupId,
        string fingerPrint,
        string text,
        bool markEdited)
    {
        var table = AndroidDbSchema.GetUnifiedChatTableName(accountUid);
        using var cmd = connection.CreateCommand();
        cmd.CommandText = markEdited
            ? $"""
UPDATE {table}
SET text = $text, is_edited = 1
WHERE _acount_uid = $accountUid
  AND {GidEq()}
  AND (finger_print_of_parent = $fp OR finger_print_of_protocal = $fp)
  AND (is_deleted IS NULL OR is_deleted = 0)
"""
            : $"""
UPDATE {table}
SET text = $text
WHERE _acount_uid = $accountUid
  AND {GidEq()}
  AND (finger_print_of_parent = $fp OR finger_print_of_protocal = $fp)
  AND (is_deleted IS NULL OR is_deleted = 0)
""";
        cmd.Parameters.AddWithValue("$accountUid", accountUid);
        cmd.Parameters.AddWithValue("$groupId", groupId);
        cmd.Parameters.AddWithValue("$fp", fingerPrint);
        cmd.Parameters.AddWithValue("$text", text);
        return cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns the raw face-reply JSON of one friend message. It returns "{}" when the row is
    /// missing or the value is NULL, blank or not a string, so ParseStore always receives an object
    /// text. Soft-deleted rows are still read.
    /// </summary>
    public static string LoadFriendFaceRepliesJson(
        SqliteConnection connection,
        string accountUid,
        string peerUid,
        string fingerPrint)
    {
        var table = AndroidDbSchema.GetUnifiedChatTableName(accountUid);
        using var cmd = connection.CreateCommand();
        cmd.CommandText =
            $"""
SELECT face_replies
FROM {table}
WHERE _acount_uid = $accountUid
  AND _uid = $peerUid
  AND finger_print_of_protocal = $fp
  AND (_gid IS NULL OR _gid = '')
LIMIT 1
""";
        cmd.Parameters.AddWithValue("$accountUid", accountUid);
        cmd.Parameters.AddWithValue("$peerUid", peerUid);
        cmd.Parameters.AddWithValue("$fp", fingerPrint);
        var raw = cmd.ExecuteScalar() as string;
        return !string.IsNullOrWhiteSpace(raw) ? raw : "{}";
    }

    /// <summary>
    /// Group version; it matches either fingerprint column and applies the same "{}" fallback.
    /// </summary>
    public static string LoadGroupFaceRepliesJson(
        SqliteConnection connection,
        string accountUid,
        string groupId,
        string fingerPrint)
    {
        var table = AndroidDbSchema.GetUnifiedChatTableName(accountUid);
        using var cmd = connection.CreateCommand();
        cmd.CommandText =
            $"""
SELECT face_replies
FROM {table}
WHERE _acount_uid = $accountUid
  AND {GidEq()}
  AND (finger_print_of_parent = $fp OR finger_print_of_protocal = $fp)
LIMIT 1
""";
        cmd.Parameters.AddWithValue("$accountUid", accountUid);
        cmd.Parameters.AddWithValue("$groupId", groupId);
        cmd.Parameters.AddWithValue("$fp", fingerPrint);
        var raw = cmd.ExecuteScalar() as string;
        return !string.IsNullOrWhiteSpace(raw) ? raw : "{}";
    }

    /// <summary>
    /// Updates the reaction map by reading it and writing it back: load the JSON, parse it, set the
    /// entry for senderUid, serialize it and write it. Because the map is keyed by sender, each
    /// sender holds one reaction; a second reaction from the same uid replaces the first along with
    /// its timestamp. The read and the write are separate statements. If the message does not
    /// exist, the UPDATE changes 0 rows and 0 is returned.
    /// </summary>
    public static int UpdateFriendFaceReply(
        SqliteConnection connection,
        string accountUid,
        string peerUid,
        string fingerPrint,
        string senderUid,
        string faceName,
        long timestampMs)
    {
        var store = ChatMessageFaceReplyHelper.ParseStore(
            LoadFriendFaceRepliesJson(connection, accountUid, peerUid, fingerPrint));
        // A null faceName is stored as an empty name rather than null.
        store[senderUid] = new FaceReplyRecord(timestampMs, faceName ?? string.Empty);
        var serialized = ChatMessageFaceReplyHelper.SerializeStore(store);

        var table = AndroidDbSchema.GetUnifiedChatTableName(accountUid);
        using var cmd = connection.CreateCommand();
        cmd.CommandText =
            $"""
UPDATE {table}
SET face_replies = $json
WHERE _acount_uid = $accountUid
  AND _uid = $peerUid
  AND finger_print_of_protocal = $fp
  AND (_gid IS NULL OR _gid = '')
""";
        cmd.Parameters.AddWithValue("$accountUid", accountUid);
        cmd.Parameters.AddWithValue("$peerUid", peerUid);
        cmd.Parameters.AddWithValue("$fp", fingerPrint);
        cmd.Parameters.AddWithValue("$json", serialized);
        return cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Group version of the same read-parse-set-write sequence, matching either fingerprint column
    /// in both the load and the UPDATE.
    /// </summary>
    public static int UpdateGroupFaceReply(
        SqliteConnection connection,
        string accountUid,
        string groupId,
        string fingerPrint,
        string senderUid,
        string faceName,
        long timestampMs)
    {
        var store = ChatMessageFaceReplyHelper.ParseStore(
            LoadGroupFaceRepliesJson(connection, accountUid, groupId, fingerPrint));
        store[senderUid] = new FaceReplyRecord(timestampMs, faceName ?? string.Empty);
        var serialized = ChatMessageFaceReplyHelper.SerializeStore(store);

        var table = AndroidDbSchema.GetUnifiedChatTableName(accountUid);
        using var cmd = connection.CreateCommand();
        cmd.CommandText =
            $"""
UPDATE {table}
SET face_replies = $json
WHERE _acount_uid = $accountUid
  AND {GidEq()}
  AND (finger_print_of_parent = $fp OR finger_print_of_protocal = $fp)
""";
        cmd.Parameters.AddWithValue("$accountUid", accountUid);
        cmd.Parameters.AddWithValue("$groupId", groupId);
        cmd.Parameters.AddWithValue("$fp", fingerPrint);
        cmd.Parameters.AddWithValue("$json", serialized);
        return cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// True when a visible row for the peer carries this protocol fingerprint. ExecuteScalar
    /// returns null when SELECT 1 matches nothing.
    /// </summary>
    public static bool FriendMessageExists(
        SqliteConnection connection,
        string accountUid,
        string peerUid,
        string fingerPrint)
    {
        var table = AndroidDbSchema.GetUnifiedChatTableName(accountUid);
        using var cmd = connection.CreateCommand();
        cmd.CommandText =
            $"""
SELECT 1
FROM {table}
WHERE _acount_uid = $accountUid
  AND _uid = $peerUid
  AND finger_print_of_protocal = $fp
  AND (is_deleted IS NULL OR is_deleted = 0)
LIMIT 1
""";
        cmd.Parameters.AddWithValue("$accountUid", accountUid);
        cmd.Parameters.AddWithValue("$peerUid", peerUid);
        cmd.Parameters.AddWithValue("$fp", fingerPrint);
        return cmd.ExecuteScalar() != null;
    }

    /// <summary>
    /// Group existence check; the fingerprint may sit in either the parent or the protocol column.
    /// </summary>
    public static bool GroupMessageExists(
        SqliteConnection connection,
        string accountUid,
        string groupId,
        string fingerPrint)
    {
        var table = AndroidDbSchema.GetUnifiedChatTableName(accountUid);
        using var cmd = connection.CreateCommand();
        cmd.CommandText =
            $"""
SELECT 1
FROM {table}
WHERE _acount_uid = $accountUid
  AND {GidEq()}
  AND (finger_print_of_parent = $fp OR finger_print_of_protocal = $fp)
  AND (is_deleted IS NULL OR is_deleted = 0)
LIMIT 1
""";
        cmd.Parameters.AddWithValue("$accountUid", accountUid);
        cmd.Parameters.AddWithValue("$groupId", groupId);
        cmd.Parameters.AddWithValue("$fp", fingerPrint);
        return cmd.ExecuteScalar() != null;
    }

    /// <summary>
    /// Not scoped to any session. Every visible row of the account whose protocol or parent
    /// fingerprint matches gets the new status, so one call covers both chat kinds. A blank
    /// fingerprint returns 0 without running SQL.
    /// </summary>
    public static int UpdateSendStatusByFingerPrint(
        SqliteConnection connection,
        string accountUid,
        string fingerPrint,
        int sendStatus)
    {
        if (string.IsNullOrWhiteSpace(fingerPrint))
        {
            return 0;
        }

        var table = AndroidDbSchema.GetUnifiedChatTableName(accountUid);
        using var cmd = connection.CreateCommand();
        cmd.CommandText =
            $"""
UPDATE {table}
SET send_status = $sendStatus
WHERE _acount_uid = $accountUid
  AND (finger_print_of_protocal = $fp OR finger_print_of_parent = $fp)
  AND (is_deleted IS NULL OR is_deleted = 0)
""";
        cmd.Parameters.AddWithValue("$sendStatus", sendStatus);
        cmd.Parameters.AddWithValue("$accountUid", accountUid);
        cmd.Parameters.AddWithValue("$fp", fingerPrint);
        return cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Also rewrites date, which moves the message in every date-ordered query and in cursor
    /// paging. Only the protocol fingerprint is matched. A blank fingerprint or a non-positive date
    /// returns 0.
    /// </summary>
    public static int UpdateSendStatusAndDateByFingerPrint(
        SqliteConnection connection,
        string accountUid,
        string fingerPrint,
        int sendStatus,
        long dateMs)
    {
        if (string.IsNullOrWhiteSpace(fingerPrint) || dateMs <= 0)
        {
            return 0;
        }

        var table = AndroidDbSchema.GetUnifiedChatTableName(accountUid);
        using var cmd = connection.CreateCommand();
        cmd.CommandText =
            $"""
UPDATE {table}
SET send_status = $sendStatus,
    date = $date
WHERE _acount_uid = $accountUid
  AND finger_print_of_protocal = $fp
  AND (is_deleted IS NULL OR is_deleted = 0)
""";
        cmd.Parameters.AddWithValue("$sendStatus", sendStatus);
        cmd.Parameters.AddWithValue("$date", dateMs);
        cmd.Parameters.AddWithValue("$accountUid", accountUid);
        cmd.Parameters.AddWithValue("$fp", fingerPrint);
        return cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Marks the listed messages deleted without removing their rows. Rows already deleted are
    /// excluded, so the return value counts only new deletions. An empty list returns 0 early,
    /// which also avoids building an empty IN () list.
    /// </summary>
    public static int SoftDeleteFriendMessagesByFingerPrints(
        SqliteConnection connection,
        string accountUid,
        string peerUid,
        IReadOnlyList<string> fingerPrints)
    {
        if (fingerPrints.Count == 0)
        {
            return 0;
        }

        var table = AndroidDbSchema.GetUnifiedChatTableName(accountUid);
        var inClause = BuildInClause(fingerPrints, "fp", out var parameters);
        using var cmd = connection.CreateCommand();
        cmd.CommandText =
            $"""
UPDATE {table}
SET is_deleted = 1
WHERE _acount_uid = $accountUid
  AND _uid = $peerUid
  AND finger_print_of_protocal IN ({inClause})
  AND (is_deleted IS NULL OR is_deleted = 0)
""";
        cmd.Parameters.AddWithValue("$accountUid", accountUid);
        cmd.Parameters.AddWithValue("$peerUid", peerUid);
        foreach (var kv in parameters)
        {
            cmd.Parameters.AddWithValue(kv.Key, kv.Value);
        }

        return cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// The same numbered parameters appear in both IN lists. They are bound once, because a named
    /// parameter has one value at every place it appears in the statement.
    /// </summary>
    public static int SoftDeleteGroupMessagesByFingerPrints(
        SqliteConnection connection,
        string accountUid,
        string groupId,
        IReadOnlyList<string> fingerPrints)
    {
        if (fingerPrints.Count == 0)
        {
            return 0;
        }

        var table = AndroidDbSchema.GetUnifiedChatTableName(accountUid);
        var inClause = BuildInClause(fingerPrints, "fp", out var parameters);
        using var cmd = connection.CreateCommand();
        cmd.CommandText =
            $"""
UPDATE {table}
SET is_deleted = 1
WHERE _acount_uid = $accountUid
  AND {GidEq()}
  AND (finger_print_of_parent IN ({inClause}) OR finger_print_of_protocal IN ({inClause}))
  AND (is_deleted IS NULL OR is_deleted = 0)
""";
        cmd.Parameters.AddWithValue("$accountUid", accountUid);
        cmd.Parameters.AddWithValue("$groupId", groupId);
        foreach (var kv in parameters)
        {
            cmd.Parameters.AddWithValue(kv.Key, kv.Value);
        }

        return cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Deletes the cached media files of the listed messages; the caller runs it before removing
    /// their rows. Any exception, whether from the query or from file cleanup, is logged and
    /// swallowed, so a cleanup failure never stops the caller's delete.
    /// </summary>
    public static void CleanupMediaByFingerPrints(
        SqliteConnection connection,
        string accountUid,
        string sessionId,
        bool isGroup,
        IReadOnlyList<string> fingerPrints)
    {
        try
        {
            var payloads = LoadMediaPayloadsByFingerPrints(
                connection,
                accountUid,
                sessionId,
                isGroup,
                fingerPrints);
            if (payloads.Count == 0)
            {
                return;
            }

            PigeonChat.MobileTcp.ConversationMediaCleanup.DeleteCachedMediaForPayloads(payloads);
        }
        catch (Exception ex)
        {
            PigeonChat.MobileTcp.MobileTcpDebugLoginService.LogStatic("fingerprint media pre-delete failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns (msgType, text) pairs for the image, voice, file, video and location rows among the
    /// listed fingerprints; ConversationMediaCleanup consumes these pairs. Soft-deleted rows are
    /// included because is_deleted is not filtered. An empty list returns an empty result.
    /// </summary>
    private static List<(int MsgType, string? Text)> LoadMediaPayloadsByFingerPrints(
        SqliteConnection connection,
        string accountUid,
        string sessionId,
        bool isGroup,
        IReadOnlyList<string> fingerPrints)
    {
        var list = new List<(int MsgType, string? Text)>();
        if (fingerPrints.Count == 0)
        {
            return list;
        }

        var table = AndroidDbSchema.GetUnifiedChatTableName(accountUid);
        var inClause = BuildInClause(fingerPrints, "fp", out var parameters);
        using var cmd = connection.CreateCommand();
        if (isGroup)
        {
            cmd.CommandText =
                $"""
SELECT msgType, text
FROM {table}
WHERE _acount_uid = $accountUid
  AND {GidEq("$sessionId")}
  AND (finger_print_of_parent IN ({inClause}) OR finger_print_of_protocal IN ({inClause}))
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
  AND finger_print_of_protocal IN ({inClause})
  AND msgType IN ($tImage, $tVoice, $tFile, $tVideo, $tLocation)
""";
        }

        cmd.Parameters.AddWithValue("$accountUid", accountUid);
        cmd.Parameters.AddWithValue("$sessionId", sessionId);
        cmd.Parameters.AddWithValue("$tImage", ((int)BelneRixMessageType.MsgTypeImage).ToString());
        cmd.Parameters.AddWithValue("$tVoice", ((int)BelneRixMessageType.MsgVoice).ToString());
        cmd.Parameters.AddWithValue("$tFile", ((int)BelneRixMessageType.MsgTypeCommonFile).ToString());
        cmd.Parameters.AddWithValue("$tVideo", ((int)BelneRixMessageType.MsgTypeVideoFile).ToString());
        cmd.Parameters.AddWithValue("$tLocation", ((int)BelneRixMessageType.MsgLocation).ToString());
        foreach (var kv in parameters)
        {
            cmd.Parameters.AddWithValue(kv.Key, kv.Value);
        }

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
    /// Sets quote_status to 1 on every message in the session whose quote_fp is one of the deleted
    /// fingerprints. The scope column is one of two fixed names chosen by isGroup and is compared
    /// by plain equality. An empty list returns 0 before any SQL runs.
    /// </summary>
    public static int MarkQuotesUnavailableByQuoteFingerPrints(
        SqliteConnection connection,
        string accountUid,
        string sessionId,
        bool isGroup,
        IReadOnlyList<string> deletedFingerPrints)
    {
        if (deletedFingerPrints.Count == 0)
        {
            return 0;
        }

        var table = AndroidDbSchema.GetUnifiedChatTableName(accountUid);
        var inClause = BuildInClause(deletedFingerPrints, "qfp", out var parameters);
        var scopeColumn = isGroup ? "_gid" : "_uid";
        using var cmd = connection.CreateCommand();
        cmd.CommandText =
            $"""
UPDATE {table}
SET quote_status = 1
WHERE _acount_uid = $accountUid
  AND {scopeColumn} = $sessionId
  AND quote_fp IN ({inClause})
""";
        cmd.Parameters.AddWithValue("$accountUid", accountUid);
        cmd.Parameters.AddWithValue("$sessionId", sessionId);
        foreach (var kv in parameters)
        {
            cmd.Parameters.AddWithValue(kv.Key, kv.Value);
        }

        return cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Produces one hit per conversation whose text messages contain the keyword, with friend and
    /// group hits merged and sorted newest first. limit applies per kind in SQL and again after the
    /// merge: with limit 5, up to 5 friend and 5 group hits are fetched and the 5 newest are kept.
    /// A limit of 0 or less means unlimited. A blank account or keyword returns an empty list.
    /// </summary>
    public static IReadOnlyList<ChatHistorySummaryHit> SearchMessagesSummary(
        SqliteConnection connection,
        string accountUid,
        string keyword,
        int limit = 0)
    {
        var list = new List<ChatHistorySummaryHit>();
        if (string.IsNullOrWhiteSpace(accountUid) || string.IsNullOrWhiteSpace(keyword))
        {
            return list;
        }

        AppendSummaryHits(connection, accountUid, keyword, isGroup: false, limit, list);
        AppendSummaryHits(connection, accountUid, keyword, isGroup: true, limit, list);
        list.Sort((a, b) => b.DateMs.CompareTo(a.DateMs));
        if (limit > 0 && list.Count > limit)
        {
            list.RemoveRange(limit, list.Count - limit);
        }

        return list;
    }

    /// <summary>
    /// Groups matching plain-text messages by session and reports the match count. SQLite fills
    /// date, text and fingerprint from one row of each group, since those columns are not
    /// aggregated. The keyword is trimmed before it is escaped.
    /// </summary>
    private static void AppendSummaryHits(
        SqliteConnection connection,
        string accountUid,
        string keyword,
        bool isGroup,
        int limit,
        List<ChatHistorySummaryHit> hits)
    {
        var table = AndroidDbSchema.GetUnifiedChatTableName(accountUid);
        var pattern = EscapeLikePattern(keyword.Trim());
        using var cmd = connection.CreateCommand();
        if (isGroup)
        {
            cmd.CommandText =
                $"""
SELECT count(_gid) AS cnt, _gid AS dataId, date, text, finger_print_of_protocal AS fp
FROM {table}
WHERE _acount_uid = $accountUid
  AND _gid IS NOT NULL AND _gid != ''
  AND msgType = $textType
  AND text LIKE $pattern ESCAPE '\'
  AND (is_deleted IS NULL OR is_deleted = 0)
GROUP BY _gid
ORDER BY date DESC
""";
        }
        else
        {
            cmd.CommandText =
                $"""
SELECT count(_uid) AS cnt, _uid AS dataId, date, text, finger_print_of_protocal AS fp
FROM {table}
WHERE _acount_uid = $accountUid
  AND _uid IS NOT NULL AND _uid != ''
  AND (_gid IS NULL OR _gid = '')
  AND msgType = $textType
  AND text LIKE $pattern ESCAPE '\'
  AND (is_deleted IS NULL OR is_deleted = 0)
GROUP BY _uid
ORDER BY date DESC
""";
        }

        if (limit > 0)
        {
            // limit is an int, so it is placed directly into the SQL text; a value of 0 or less
            // adds no LIMIT.
            cmd.CommandText += $"\nLIMIT {limit}";
        }

        cmd.Parameters.AddWithValue("$accountUid", accountUid);
        cmd.Parameters.AddWithValue("$textType", ((int)BelneRixMessageType.MsgTypeText).ToString());
        // Wrapping the escaped keyword in % makes it a substring match anywhere in the text.
        cmd.Parameters.AddWithValue("$pattern", "%" + pattern + "%");

        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // Groups with no count and rows with a blank session id are skipped, so every hit
            // names a session.
            var count = reader.IsDBNull(0) ? 0 : reader.GetInt32(0);
            if (count <= 0)
            {
                continue;
            }

            var sessionId = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
            if (string.IsNullOrWhiteSpace(sessionId))
            {
                continue;
            }

            hits.Add(new ChatHistorySummaryHit
            {
                IsGroup = isGroup,
                SessionId = sessionId,
                ResultCount = count,
                DateMs = reader.IsDBNull(2) ? 0 : reader.GetInt64(2),
                Text = reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
                FingerPrint = reader.IsDBNull(4) ? string.Empty : reader.GetString(4),
            });
        }
    }

    /// <summary>
    /// Lists every matching text message in one session, newest first, with no limit. A blank
    /// account, session or keyword returns an empty list.
    /// </summary>
    public static IReadOnlyList<ChatHistorySearchHit> SearchMessagesDetail(
        SqliteConnection connection,
        string accountUid,
        bool isGroup,
        string sessionId,
        string keyword)
    {
        var list = new List<ChatHistorySearchHit>();
        if (string.IsNullOrWhiteSpace(accountUid)
            || string.IsNullOrWhiteSpace(sessionId)
            || string.IsNullOrWhiteSpace(keyword))
        {
            return list;
        }

        var table = AndroidDbSchema.GetUnifiedChatTableName(accountUid);
        var pattern = EscapeLikePattern(keyword.Trim());
        using var cmd = connection.CreateCommand();
        if (isGroup)
        {
            cmd.CommandText =
                $"""
SELECT _gid, senderId, senderDisplayName, date, text, finger_print_of_protocal
FROM {table}
WHERE _acount_uid = $accountUid
  AND {GidEq("$sessionId")}
  AND msgType = $textType
  AND text LIKE $pattern ESCAPE '\'
  AND (is_deleted IS NULL OR is_deleted = 0)
ORDER BY date DESC, _id DESC
""";
        }
        else
        {
            cmd.CommandText =
                $"""
SELECT _uid, senderId, senderDisplayName, date, text, finger_print_of_protocal
FROM {table}
WHERE _acount_uid = $accountUid
  AND _uid = $sessionId
  AND (_gid IS NULL OR _gid = '')
  AND msgType = $textType
  AND text LIKE $pattern ESCAPE '\'
  AND (is_deleted IS NULL OR is_deleted = 0)
ORDER BY date DESC, _id DESC
""";
        }

        cmd.Parameters.AddWithValue("$accountUid", accountUid);
        cmd.Parameters.AddWithValue("$sessionId", sessionId);
        cmd.Parameters.AddWithValue("$textType", ((int)BelneRixMessageType.MsgTypeText).ToString());
        cmd.Parameters.AddWithValue("$pattern", "%" + pattern + "%");

        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            list.Add(new ChatHistorySearchHit
            {
                IsGroup = isGroup,
                SessionId = reader.IsDBNull(0) ? sessionId : reader.GetString(0),
                SenderId = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                SenderDisplayName = reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                DateMs = reader.IsDBNull(3) ? 0 : reader.GetInt64(3),
                Text = reader.IsDBNull(4) ? string.Empty : reader.GetString(4),
                FingerPrint = reader.IsDBNull(5) ? string.Empty : reader.GetString(5),
            });
        }

        return list;
    }

    /// <summary>
    /// Makes LIKE treat %, _ and backslash literally, matching the ESCAPE '\' clause in the
    /// queries. Backslashes are doubled first, so the escapes added for % and _ are not escaped
    /// again. Example: 50%_off becomes 50\%\_off and is searched as %50\%\_off%.
    /// </summary>
    private static string EscapeLikePattern(string value)
    {
        return value
            .Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("%", "\\%", StringComparison.Ordinal)
            .Replace("_", "\\_", StringComparison.Ordinal);
    }

    /// <summary>
    /// Turns a list into numbered placeholders plus the matching name/value pairs for the caller to
    /// bind. Example: ["a", "b"] with prefix "fp" returns "$fp0, $fp1" with pairs ($fp0, "a") and
    /// ($fp1, "b"). An empty list returns an empty string, so callers check Count first.
    /// </summary>
    private static string BuildInClause(
        IReadOnlyList<string> values,
        string prefix,
        out List<KeyValuePair<string, string>> parameters)
    {
        parameters = new List<KeyValuePair<string, string>>(values.Count);
        var names = new string[values.Count];
        for (var i = 0; i < values.Count; i++)
        {
            var name = $"${prefix}{i}";
            names[i] = name;
            parameters.Add(new KeyValuePair<string, string>(name, values[i]));
        }

        return string.Join(", ", names);
    }
}
