/*
 * Reads values from rows of a local SQLite full-message query, where each row is a list of strings
 * indexed by column position. Accessors take typed values from fixed columns: chat type 6, message
 * type 7, date 11, valid time 13, fingerprints 14 or 15, quote 17 to 22, forward 23 to 25. They
 * return defaults or null when a row is too short or a value does not parse. Cursor helpers take a
 * batch's last row as the paging position, and classifier methods choose the session id, the alarm
 * type, and whether a type is a sync command. A small init-only profile type closes the file.
 */
using System.Collections.Generic;
using System;
using PigeonChat.MobileTcp.Models;
using PigeonChat.Services;
using PigeonChat.Utils;

namespace PigeonChat.MobileTcp
{
    /// <summary>本地 SQLite 全量消息查询行的共用解析；真实库加载与开发者测试模式共用一套口径。</summary>
    public static class ImHistoryMessageRowParser
    {
        /// <summary>
        /// An out-of-range index returns false with an empty string. A null cell returns true, also
        /// with an empty string, so callers cannot tell null from empty.
        /// </summary>
        public static bool TryGetString(IReadOnlyList<string> row, int index, out string value)
        {
            value = string.Empty;
            if (index < 0 || index >= row.Count) return false;
            value = row[index] ?? string.Empty;
            return true;
        }

        /// <summary>
        /// For groups the session id is the receiver. Otherwise it is whichever side is not the
        /// account: with account A, sender A and receiver B gives B, and sender B with receiver A
        /// also gives B.
        /// </summary>
        public static string GetSessionId(int chatType, string accountUid, string senderId, string receiverId)
            => chatType == MobileTcpConst.ChatTypeGroupInt ? receiverId : PeerSessionIdHelper.Equals(accountUid, senderId) ? receiverId : senderId;

        /// <summary>不应以普通聊天气泡展示的协议/同步命令消息。</summary>
        public static bool IsSyncCommandMessageType(int msgType)
            => msgType == (int)MobileMessageType.ReadSync
            || msgType == (int)MobileMessageType.EditMessage
            || msgType == (int)MobileMessageType.MultiMessageDeletions
            || msgType == (int)MobileMessageType.UnreadCount
            || msgType == (int)MobileMessageType.EditRosterReq
            || msgType == (int)MobileMessageType.ClearMessage
            || msgType == (int)MobileMessageType.DelConversation
            || msgType == MobileTcpConst.MsgTypeDeleteFriend
            || msgType == (int)MobileMessageType.InputStatus
            || msgType == (int)MobileMessageType.FaceReply;

        /// <summary>
        /// Group chats map to the group alarm; other chats map to friend when the peer is in the
        /// roster, and to guest otherwise.
        /// </summary>
        public static int ResolveAlarmType(int chatType, bool isInRoster)
            => chatType == MobileTcpConst.ChatTypeGroupInt ? MobileTcpConst.AlarmTypeGroupChat : isInRoster ? MobileTcpConst.AlarmTypeFriendChat : MobileTcpConst.AlarmTypeGuestChat;

        /// <summary>
        /// A non-group chat with a system account as peer counts as a friend chat even when the
        /// peer is not in the roster.
        /// </summary>
        public static int ResolveAlarmType(int chatType, bool isInRoster, string? peerUid)
            => chatType != MobileTcpConst.ChatTypeGroupInt && PeerRelationHelper.IsSystemAccount(peerUid)
                ? MobileTcpConst.AlarmTypeFriendChat
                : ResolveAlarmType(chatType, isInRoster);

        public static bool TryGetChatType(IReadOnlyList<string> row, out int chatType)
        {
            chatType = 0;
            // Returns false with 0 when the row has fewer than 7 columns or column 6 is not an
            // integer; message type and date follow the same pattern.
            return row.Count > 6 && int.TryParse(row[6], out chatType);
        }

        public static bool TryGetMsgType(IReadOnlyList<string> row, out int msgType)
        {
            msgType = 0;
            return row.Count > 7 && int.TryParse(row[7], out msgType);
        }

        public static long GetMessageDate(IReadOnlyList<string> row)
            => row.Count > 11 && long.TryParse(row[11], out var v) ? v : 0L;

        public static long? TryGetValidTime(IReadOnlyList<string> row)
        {
            if (row.Count <= 13)
            {
                return null;
            }

            var raw = row[13];
            // A blank cell or the literal text null means no valid time. So does a zero or
            // negative value, which the final check maps to null.
            if (string.IsNullOrWhiteSpace(raw) || string.Equals(raw, "null", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return long.TryParse(raw, out var validTime) && validTime > 0 ? validTime : null;
        }

        /// <summary>联系人/临时取列 14 的协议 fp；群（2）取列 15。</summary>
        public static string? GetFingerPrint(IReadOnlyList<string> row)
        {
            if (!TryGetChatType(row, out var chatType))
            {
                return null;
            }

            // Group rows take the fingerprint from column 15, others from column 14. Blank cells
            // become null, and so does any row without a parsable chat type.
            if (chatType == (int)MobileChatType.Group)
            {
                return row.Count > 15 ? NullIfEmpty(row[15]) : null;
            }

            return row.Count > 14 ? NullIfEmpty(row[14]) : null;
        }

        /// <summary>群聊请求 fn 用的协议 fp（列 14）。</summary>
        public static string? GetGroupProtocolFingerPrint(IReadOnlyList<string> row)
            => row.Count > 14 ? NullIfEmpty(row[14]) : null;

        /// <summary>解析引用回复元数据（col 17-22）。</summary>
        public static QuoteMeta? TryGetQuoteMeta(IReadOnlyList<string> row)
        {
            // Quote content in column 21 decides whether a quote exists at all. The other quote
            // columns are optional, and an unparsable status or type stays 0.
            if (!TryGetString(row, 21, out var quoteContent) || string.IsNullOrWhiteSpace(quoteContent))
            {
                return null;
            }

            TryGetString(row, 17, out var quoteFp);
            TryGetString(row, 18, out var quoteSenderUid);
            TryGetString(row, 19, out var quoteSenderNick);
            var quoteStatus = 0;
            if (TryGetString(row, 20, out var quoteStatusText))
            {
                int.TryParse(quoteStatusText, out quoteStatus);
            }

            var quoteType = 0;
            if (TryGetString(row, 22, out var quoteTypeText))
            {
                int.TryParse(quoteTypeText, out quoteType);
            }

            return new QuoteMeta
            {
                QuoteFp = quoteFp,
                QuoteSenderUid = quoteSenderUid,
                QuoteSenderNick = quoteSenderNick,
                QuoteStatus = quoteStatus,
                QuoteContent = quoteContent,
                QuoteType = quoteType,
            };
        }

        /// <summary>转发元数据（col 23-25）；仅当 is_forward 为 true 或 1 时视为转发。</summary>
        public static ForwardMeta? TryGetForwardMeta(IReadOnlyList<string> row)
        {
            if (!TryParseForwardFlag(row, 23))
            {
                return null;
            }

            TryGetString(row, 24, out var forwardFromUid);
            // Blank or literal-null source uid and fingerprint become null, while IsForward is
            // always true once the flag passes.
            TryGetString(row, 25, out var forwardFromFp);
            return new ForwardMeta
            {
                IsForward = true,
                ForwardFromUid = NullIfEmptyOrLiteralNull(forwardFromUid),
                ForwardFromFp = NullIfEmptyOrLiteralNull(forwardFromFp),
            };
        }
        /// <summary>
        /// The last row of the batch is treated as the latest, and an empty batch gives null.
        /// </summary>
        public static string? GetLatestFingerPrintFromBatch(IReadOnlyList<IReadOnlyList<string>> rows)
            => rows.Count > 0 ? GetFingerPrint(rows[rows.Count - 1]) : null;

        public static (string? fingerPrint, long messageDate) GetLatestCursorFromBatch(IReadOnlyList<IReadOnlyList<string>> rows)
        {
            if (rows.Count == 0)
            {
                return (null, 0L);
            }

            var lastRow = rows[rows.Count - 1];
            return (GetFingerPrint(lastRow), GetMessageDate(lastRow));
        }


        /// <summary>判断是否需要继续全表分页：当前页读满 10000 行时继续。</summary>
        public static bool ShouldContinueBatch(int rowCount, int requestedRowCount = 0)
            => rowCount >= MobileTcpConst.HistoryServerBatchLimit;

        private static string? NullIfEmpty(string? value)
            => string.IsNullOrWhiteSpace(value) ? null : value;

        /// <summary>
        /// True for any casing of true, or the exact string 1. Anything else, including 0, blank
        /// cells and the literal null, is not a forward.
        /// </summary>
        private static bool TryParseForwardFlag(IReadOnlyList<string> row, int index)
        {
            if (!TryGetString(row, index, out var raw) || string.IsNullOrWhiteSpace(raw))
            {
                return false;
            }

            if (string.Equals(raw, "null", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (bool.TryParse(raw, out var parsed))
            {
                return parsed;
            }

            return raw == "1";
        }

        private static string? NullIfEmptyOrLiteralNull(string? value)
            => string.IsNullOrWhiteSpace(value) || string.Equals(value, "null", StringComparison.OrdinalIgnoreCase)
                ? null
                : value;
    }

    /// <summary>
    /// Init-only profile record. UserId and Nickname default to empty strings, while the remaining
    /// fields may be null.
    /// </summary>
    public sealed class ImFriendProfile
    {
        public string UserId { get; init; } = string.Empty;
        public string Nickname { get; init; } = string.Empty;
        public string? PublicKey { get; init; }
        public string? AvatarFileName { get; init; }
        public string? WhatsUp { get; init; }
        public string? Sex { get; init; }
    }
}
