/*
 * Converts rows of the friend and group chat-message tables into record objects, and binds the
 * quote and forward values for writes. Each row reader expects a SqliteDataReader positioned on a
 * row laid out exactly as the matching projection string. It reads fixed ordinals, checks
 * FieldCount before each trailing column, and gathers the quote block through ReadQuoteFields. It
 * then passes everything to BuildFriendRecord or BuildGroupRecord. A projection string and its
 * reader's ordinals must be changed together, or values land in the wrong fields.
 */
using Microsoft.Data.Sqlite;

namespace PigeonChat.LocalDb;

/// <summary>
/// Shared read/write helpers for the quote_* columns across the friend and group
/// chat-message tables.
///
/// SQL column projections deliberately differ between the two tables (the group
/// table also stores finger_print_of_parent), so each table has its own projection
/// and row reader here.
/// </summary>
internal static class ChatMessageQuoteRecordMapper
{
    /// <summary>Common quote column projection.</summary>
    internal const string QuoteSelectColumns =
        "quote_fp, quote_sender_uid, quote_sender_nick, quote_status, quote_content, quote_type";

    /// <summary>Friend-table column projection, in the order ReadFriendRow expects.</summary>
    internal const string FriendMessageSelectColumns =
        "_id, senderId, senderDisplayName, date, text, finger_print_of_protocal, send_status, msgType, readStatus, quote_fp, quote_sender_uid, quote_sender_nick, quote_status, quote_content, quote_type, face_replies, is_edited, expire_time, is_forward, forward_from_uid, forward_from_fp";

    /// <summary>Group-table column projection, in the order ReadGroupRow expects.</summary>
    internal const string GroupMessageSelectColumns =
        "_id, senderId, senderDisplayName, date, text, finger_print_of_protocal, send_status, msgType, readStatus, quote_fp, quote_sender_uid, quote_sender_nick, quote_status, quote_content, quote_type, finger_print_of_parent, face_replies, is_edited, expire_time, is_forward, forward_from_uid, forward_from_fp";

    /// <summary>
    /// Bind the quote and forward columns of an INSERT/UPSERT.
    /// </summary>
    internal static void BindQuoteInsertParameters(SqliteCommand cmd, IChatMessageBodyExtrasRecord record)
    {
        // Null strings are bound as empty strings, so a null written here reads back as "" rather
        // than null, because the readers only produce null for a database NULL. The command text
        // must use these exact parameter names.
        cmd.Parameters.AddWithValue("$quoteFp", record.QuoteFp ?? string.Empty);
        cmd.Parameters.AddWithValue("$quoteSenderUid", record.QuoteSenderUid ?? string.Empty);
        cmd.Parameters.AddWithValue("$quoteSenderNick", record.QuoteSenderNick ?? string.Empty);
        cmd.Parameters.AddWithValue("$quoteStatus", record.QuoteStatus);
        cmd.Parameters.AddWithValue("$quoteContent", record.QuoteContent ?? string.Empty);
        cmd.Parameters.AddWithValue("$quoteType", record.QuoteType);
        // Stored as integer 1 or 0; any value other than false is written as 1.
        cmd.Parameters.AddWithValue("$isForward", record.IsForward != false ? 1 : 0);
        cmd.Parameters.AddWithValue("$forwardFromUid", record.ForwardFromUid ?? string.Empty);
        cmd.Parameters.AddWithValue("$forwardFromFp", record.ForwardFromFp ?? string.Empty);
    }

    /// <summary>
    /// Init-only carrier that passes the quote columns from a row reader to a Build method. Unset
    /// properties stay null, 0 or false. ReadQuoteFields fills only the six quote properties. The
    /// forward values reach the Build methods as separate arguments instead.
    /// </summary>
    internal sealed class QuoteFields
    {
        public string? QuoteFp { get; init; }
        public string? QuoteSenderUid { get; init; }
        public string? QuoteSenderNick { get; init; }
        public int QuoteStatus { get; init; }
        public string? QuoteContent { get; init; }
        public int QuoteType { get; init; }
        public bool IsForward { get; init; }
        public string? ForwardFromUid { get; init; }
        public string? ForwardFromFp { get; init; }
    }

    /// <summary>
    /// Reads six consecutive columns in QuoteSelectColumns order, starting at startIndex; for
    /// example, startIndex 9 reads ordinals 9 through 14. A NULL text column becomes null and a
    /// NULL integer column becomes 0. The caller must ensure all six ordinals exist.
    /// </summary>
    internal static QuoteFields ReadQuoteFields(SqliteDataReader reader, int startIndex)
    {
        return new QuoteFields
        {
            QuoteFp = reader.IsDBNull(startIndex) ? null : reader.GetString(startIndex),
            QuoteSenderUid = reader.IsDBNull(startIndex + 1) ? null : reader.GetString(startIndex + 1),
            QuoteSenderNick = reader.IsDBNull(startIndex + 2) ? null : reader.GetString(startIndex + 2),
            QuoteStatus = reader.IsDBNull(startIndex + 3) ? 0 : reader.GetInt32(startIndex + 3),
            QuoteContent = reader.IsDBNull(startIndex + 4) ? null : reader.GetString(startIndex + 4),
            QuoteType = reader.IsDBNull(startIndex + 5) ? 0 : reader.GetInt32(startIndex + 5)
        };
    }

    /// <summary>
    /// Read a friend-table row using the FriendMessageSelectColumns projection. The repository
    /// passes the surrounding context (accountUid/peerUid) since the row alone
    /// doesn't carry those.
    /// </summary>
    internal static FriendChatMessageRecord ReadFriendRow(SqliteDataReader reader, string accountUid, string peerUid)
    {
        // msgType is read as a string and parsed. NULL or non-numeric text leaves 0; for example
        // "3" gives 3 and "x" gives 0.
        var msgType = 0;
        if (!reader.IsDBNull(7) && int.TryParse(reader.GetString(7), out var mt))
        {
            msgType = mt;
        }

        // Quote fields live at offset 9..14 (after _id,senderId,senderDisplayName,date,text,fp,send_status,msgType,readStatus);
        // faceReplies sits at 15 because the friend projection lists it right after the quote block.
        // reader.FieldCount is guarded so shorter projections keep working.
        var quote = reader.FieldCount >= 15
            ? ReadQuoteFields(reader, 9)
            : new QuoteFields();

        // A FieldCount of at least 16 means ordinal 15 exists. A missing or NULL column falls back
        // to the empty JSON object "{}".
        var faceRepliesJson = reader.FieldCount >= 16 && !reader.IsDBNull(15)
            ? reader.GetString(15)
            : "{}";

        // Any nonzero is_edited counts as edited. A missing or NULL expire_time becomes 0.
        var isEdited = reader.FieldCount >= 17 && !reader.IsDBNull(16) && reader.GetInt32(16) != 0;
        var expireTime = reader.FieldCount >= 18 && !reader.IsDBNull(17) ? reader.GetInt64(17) : 0L;

        // is_forward 0/非 0 → bool；缺失字段（旧投影）保持默认 false
        var isForward = reader.FieldCount >= 19 && !reader.IsDBNull(18) && reader.GetInt32(18) != 0;
        // Unlike the quote strings, a missing or NULL forward uid or fingerprint stays null.
        var forwardFromUid = reader.FieldCount >= 20 && !reader.IsDBNull(19) ? reader.GetString(19) : null;
        var forwardFromFp = reader.FieldCount >= 21 && !reader.IsDBNull(20) ? reader.GetString(20) : null;

        // Ordinals 0, 1 and 3 are read without a NULL check, so those columns must hold values. A
        // NULL send_status defaults to 1. Ordinal 8 is decoded by
        // ChatMessageRepository.ReadReadStatus.
        return BuildFriendRecord(
            accountUid: accountUid,
            peerUid: peerUid,
            rowId: reader.GetInt64(0),
            senderId: reader.GetString(1),
            senderDisplayName: reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
            dateMs: reader.GetInt64(3),
            text: reader.IsDBNull(4) ? string.Empty : reader.GetString(4),
            fingerPrint: reader.IsDBNull(5) ? string.Empty : reader.GetString(5),
            sendStatus: reader.IsDBNull(6) ? 1 : reader.GetInt32(6),
            msgType: msgType,
            readStatus: ChatMessageRepository.ReadReadStatus(reader, 8),
            quote: quote,
            faceRepliesJson: faceRepliesJson,
            isEdited: isEdited,
            expireTime: expireTime,
            isForward: isForward,
            forwardFrom: forwardFromUid,
            forwardFromFp: forwardFromFp);
    }

    /// <summary>Read a group-table row using the GroupMessageSelectColumns projection.</summary>
    internal static GroupChatMessageRecord ReadGroupRow(SqliteDataReader reader, string accountUid, string groupId)
    {
        // Same msgType rule as ReadFriendRow: NULL or unparsable text gives 0.
        var msgType = 0;
        if (!reader.IsDBNull(7) && int.TryParse(reader.GetString(7), out var mt))
        {
            msgType = mt;
        }

        // The protocol fingerprint is read first because it is the fallback for the parent
        // fingerprint.
        var protocolFp = reader.IsDBNull(5) ? string.Empty : reader.GetString(5);
        // The parent fingerprint falls back to the protocol one when column 15 is absent or NULL.
        var parentFp = reader.FieldCount >= 16 && !reader.IsDBNull(15)
            ? reader.GetString(15)
            : protocolFp;

        // A present but blank parent also falls back. For example, protocol "abc" with parent "  "
        // yields "abc", so parentFp is empty only if the protocol fingerprint is empty too.
        if (string.IsNullOrWhiteSpace(parentFp))
        {
            parentFp = protocolFp;
        }

        // Quote fields occupy offsets 9..14 in the group projection too (group inserts a
        // finger_print_of_parent at offset 15, then faceReplies at 16).
        var quote = reader.FieldCount >= 15
            ? ReadQuoteFields(reader, 9)
            : new QuoteFields();

        // Every trailing ordinal and FieldCount threshold here is one higher than in
        // ReadFriendRow, because of the extra finger_print_of_parent column.
        var faceRepliesJson = reader.FieldCount >= 17 && !reader.IsDBNull(16)
            ? reader.GetString(16)
            : "{}";

        // Same defaults as the friend row: nonzero means edited, and a missing expire_time is 0.
        var isEdited = reader.FieldCount >= 18 && !reader.IsDBNull(17) && reader.GetInt32(17) != 0;
        var expireTime = reader.FieldCount >= 19 && !reader.IsDBNull(18) ? reader.GetInt64(18) : 0L;

        // The forward columns sit at 19 through 21; missing or NULL columns give false and null.
        var isForward = reader.FieldCount >= 20 && !reader.IsDBNull(19) && reader.GetInt32(19) != 0;
        var forwardFromUid = reader.FieldCount >= 21 && !reader.IsDBNull(20) ? reader.GetString(20) : null;
        var forwardFromFp = reader.FieldCount >= 22 && !reader.IsDBNull(21) ? reader.GetString(21) : null;

        // The resolved parent fingerprint becomes the record's FingerPrint, and the raw column 5
        // value becomes ProtocolFingerPrint.
        return BuildGroupRecord(
            accountUid: accountUid,
            groupId: groupId,
            rowId: reader.GetInt64(0),
            senderId: reader.GetString(1),
            senderDisplayName: reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
            dateMs: reader.GetInt64(3),
            text: reader.IsDBNull(4) ? string.Empty : reader.GetString(4),
            parentFingerPrint: parentFp,
            protocolFingerPrint: protocolFp,
            sendStatus: reader.IsDBNull(6) ? 1 : reader.GetInt32(6),
            msgType: msgType,
            readStatus: ChatMessageRepository.ReadReadStatus(reader, 8),
            quote: quote,
            faceRepliesJson: faceRepliesJson,
            isEdited: isEdited,
            expireTime: expireTime,
            isForward: isForward,
            forwardFrom: forwardFromUid,
            forwardFromFp: forwardFromFp);
    }

    /// <summary>
    /// Assembles a friend record from already-read values, and can also be called with values that
    /// do not come from a reader. The trailing parameters default to an empty reaction set, not
    /// edited, no expiry and not forwarded. A blank faceRepliesJson such as "" or "  " is stored as
    /// "{}".
    /// </summary>
    internal static FriendChatMessageRecord BuildFriendRecord(
        string accountUid, string peerUid, long rowId, string senderId, string senderDisplayName,
        long dateMs, string text, string fingerPrint, int sendStatus, int msgType, int readStatus,
        QuoteFields quote,
        string faceRepliesJson = "{}",
        bool isEdited = false,
        long expireTime = 0L,
        bool isForward = false,
        string? forwardFrom = null,
        string? forwardFromFp = null)
    {
        // The six quote properties are copied from quote. The forward properties come from the
        // explicit arguments, not from the forward properties of quote.
        return new FriendChatMessageRecord
        {
            AccountUid = accountUid,
            PeerUid = peerUid,
            RowId = rowId,
            SenderId = senderId,
            SenderDisplayName = senderDisplayName,
            DateMs = dateMs,
            Text = text,
            FingerPrint = fingerPrint,
            SendStatus = sendStatus,
            MsgType = msgType,
            ReadStatus = readStatus,
            ExpireTime = expireTime,
            QuoteFp = quote.QuoteFp,
            QuoteSenderUid = quote.QuoteSenderUid,
            QuoteSenderNick = quote.QuoteSenderNick,
            QuoteStatus = quote.QuoteStatus,
            QuoteContent = quote.QuoteContent,
            QuoteType = quote.QuoteType,
            IsForward = isForward,
            ForwardFromUid = forwardFrom,
            ForwardFromFp = forwardFromFp,
            FaceRepliesJson = string.IsNullOrWhiteSpace(faceRepliesJson) ? "{}" : faceRepliesJson,
            IsEdited = isEdited
        };
    }

    /// <summary>
    /// Group counterpart of BuildFriendRecord. The blank-parent fallback to the protocol
    /// fingerprint happens only in ReadGroupRow, so a direct caller must pass the parent
    /// fingerprint it wants stored.
    /// </summary>
    internal static GroupChatMessageRecord BuildGroupRecord(
        string accountUid, string groupId, long rowId, string senderId, string senderDisplayName,
        long dateMs, string text, string parentFingerPrint, string protocolFingerPrint,
        int sendStatus, int msgType, int readStatus,
        QuoteFields quote,
        string faceRepliesJson = "{}",
        bool isEdited = false,
        long expireTime = 0L,
        bool isForward = false,
        string? forwardFrom = null,
        string? forwardFromFp = null)
    {
        // FingerPrint holds the parent fingerprint, while ProtocolFingerPrint keeps the protocol
        // value. Blank reaction JSON is normalized to "{}" as in the friend builder.
        return new GroupChatMessageRecord
        {
            AccountUid = accountUid,
            GroupId = groupId,
            RowId = rowId,
            SenderId = senderId,
            SenderDisplayName = senderDisplayName,
            DateMs = dateMs,
            Text = text,
            FingerPrint = parentFingerPrint,
            ProtocolFingerPrint = protocolFingerPrint,
            SendStatus = sendStatus,
            MsgType = msgType,
            ReadStatus = readStatus,
            ExpireTime = expireTime,
            QuoteFp = quote.QuoteFp,
            QuoteSenderUid = quote.QuoteSenderUid,
            QuoteSenderNick = quote.QuoteSenderNick,
            QuoteStatus = quote.QuoteStatus,
            QuoteContent = quote.QuoteContent,
            QuoteType = quote.QuoteType,
            IsForward = isForward,
            ForwardFromUid = forwardFrom,
            ForwardFromFp = forwardFromFp,
            FaceRepliesJson = string.IsNullOrWhiteSpace(faceRepliesJson) ? "{}" : faceRepliesJson,
            IsEdited = isEdited
        };
    }
}
