/*
 * Copies the six quote fields from a QuoteMeta or a stored quote record onto a Message, reads them
 * back, or clears them. A blank QuoteContent is the single test for whether a quote exists: Apply
 * and ApplyFromRecord clear the message instead of copying, and ToQuoteMeta returns null. Each
 * write path ends with one NotifyQuoteFieldsChanged call after all six fields are set.
 */
using PigeonChat.LocalDb;
using PigeonChat.Models;
using PigeonChat.MobileTcp.Models;

namespace PigeonChat.MobileTcp;

/// <summary>消息气泡上方引用条 UI 映射。</summary>
public static class ChatMessageQuoteUiHelper
{
    public static void Apply(Message message, QuoteMeta? quoteMeta)
    {
        if (quoteMeta == null || string.IsNullOrWhiteSpace(quoteMeta.QuoteContent))
        {
            Clear(message);
            return;
        }

        message.QuoteFp = quoteMeta.QuoteFp;
        message.QuoteSenderUid = quoteMeta.QuoteSenderUid;
        message.QuoteSenderNick = quoteMeta.QuoteSenderNick;
        message.QuoteStatus = quoteMeta.QuoteStatus;
        message.QuoteContent = quoteMeta.QuoteContent;
        message.QuoteType = quoteMeta.QuoteType;
        message.NotifyQuoteFieldsChanged();
    }

    public static void ApplyFromRecord(Message message, IChatMessageQuoteRecord record)
    {
        if (string.IsNullOrWhiteSpace(record.QuoteContent))
        {
            Clear(message);
            return;
        }

        message.QuoteFp = record.QuoteFp;
        message.QuoteSenderUid = record.QuoteSenderUid;
        message.QuoteSenderNick = record.QuoteSenderNick;
        message.QuoteStatus = record.QuoteStatus;
        message.QuoteContent = record.QuoteContent;
        message.QuoteType = record.QuoteType;
        message.NotifyQuoteFieldsChanged();
    }

    /// <summary>
    /// This reverses Apply: a message whose quote was cleared, or never set, yields null.
    /// </summary>
    public static QuoteMeta? ToQuoteMeta(Message message)
    {
        if (string.IsNullOrWhiteSpace(message.QuoteContent))
        {
            return null;
        }

        return new QuoteMeta
        {
            QuoteFp = message.QuoteFp,
            QuoteSenderUid = message.QuoteSenderUid,
            QuoteSenderNick = message.QuoteSenderNick,
            QuoteStatus = message.QuoteStatus,
            QuoteContent = message.QuoteContent,
            QuoteType = message.QuoteType
        };
    }

    public static void Clear(Message message)
    {
        message.QuoteFp = null;
        message.QuoteSenderUid = null;
        message.QuoteSenderNick = null;
        // Clearing resets the status to Normal and the type to 0 rather than leaving the previous
        // values.
        message.QuoteStatus = ChatQuoteStatus.Normal;
        message.QuoteContent = null;
        message.QuoteType = 0;
        message.NotifyQuoteFieldsChanged();
    }
}
