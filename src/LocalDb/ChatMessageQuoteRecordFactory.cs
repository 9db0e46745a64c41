/*
 * Attaches quote and forward metadata to friend and group chat-message records. When both metadata
 * arguments are null, the input record is returned as the same instance. Otherwise a new record is
 * built, copying the fields listed in the initializer from the input and filling the quote and
 * forward fields from the metadata. The input record itself is never changed. The two overloads
 * behave the same, except that the group version also copies ProtocolFingerPrint and GroupId
 * instead of PeerUid.
 */
using PigeonChat.MobileTcp.Models;

namespace PigeonChat.LocalDb
{
    internal static class ChatMessageQuoteRecordFactory
    {
        /// <summary>
        /// If only forwardMeta is given, the quote fields are still rebuilt from the null
        /// quoteMeta, becoming null with QuoteStatus and QuoteType 0; any quote data on the input
        /// record is dropped. The reverse holds for forward fields, with IsForward false. Any
        /// property of the record type not assigned here takes its default in the new record.
        /// </summary>
        internal static FriendChatMessageRecord WithBodyMeta(FriendChatMessageRecord record, QuoteMeta? quoteMeta, ForwardMeta? forwardMeta)
        {
            if (quoteMeta == null && forwardMeta == null)
                return record;

            return new FriendChatMessageRecord
            {
                AccountUid = record.AccountUid,
                PeerUid = record.PeerUid,
                SenderId = record.SenderId,
                SenderDisplayName = record.SenderDisplayName,
                DateMs = record.DateMs,
                Text = record.Text,
                FingerPrint = record.FingerPrint,
                SendStatus = record.SendStatus,
                ReadStatus = record.ReadStatus,
                MsgType = record.MsgType,
                RowId = record.RowId,
                ExpireTime = record.ExpireTime,
                QuoteFp = quoteMeta?.QuoteFp,
                QuoteSenderUid = quoteMeta?.QuoteSenderUid,
                QuoteSenderNick = quoteMeta?.QuoteSenderNick,
                QuoteStatus = quoteMeta?.QuoteStatus ?? 0,
                QuoteContent = quoteMeta?.QuoteContent,
                QuoteType = quoteMeta?.QuoteType ?? 0,
                IsForward = forwardMeta?.IsForward ?? false,
                ForwardFromUid = forwardMeta?.ForwardFromUid,
                ForwardFromFp = forwardMeta?.ForwardFromFp
            };
        }

        /// <summary>
        /// Same rules as the friend overload: returns the same instance when both metadata
        /// arguments are null; otherwise it copies the listed fields and resets whichever metadata
        /// side is null to null, 0 or false.
        /// </summary>
        internal static GroupChatMessageRecord WithBodyMeta(GroupChatMessageRecord record, QuoteMeta? quoteMeta, ForwardMeta? forwardMeta)
        {
            if (quoteMeta == null && forwardMeta == null)
                return record;

            return new GroupChatMessageRecord
            {
                AccountUid = record.AccountUid,
                GroupId = record.GroupId,
                SenderId = record.SenderId,
                SenderDisplayName = record.SenderDisplayName,
                DateMs = record.DateMs,
                Text = record.Text,
                FingerPrint = record.FingerPrint,
                ProtocolFingerPrint = record.ProtocolFingerPrint,
                SendStatus = record.SendStatus,
                ReadStatus = record.ReadStatus,
                MsgType = record.MsgType,
                RowId = record.RowId,
                ExpireTime = record.ExpireTime,
                QuoteFp = quoteMeta?.QuoteFp,
                QuoteSenderUid = quoteMeta?.QuoteSenderUid,
                QuoteSenderNick = quoteMeta?.QuoteSenderNick,
                QuoteStatus = quoteMeta?.QuoteStatus ?? 0,
                QuoteContent = quoteMeta?.QuoteContent,
                QuoteType = quoteMeta?.QuoteType ?? 0,
                IsForward = forwardMeta?.IsForward ?? false,
                ForwardFromUid = forwardMeta?.ForwardFromUid,
                ForwardFromFp = forwardMeta?.ForwardFromFp
            };
        }
    }
}
