/*
 * Read-only getters for the quote stored with a message: its QuoteFp, sender uid and nick, status,
 * content and integer type.
 */
using PigeonChat.Models;

namespace PigeonChat.LocalDb;

/// <summary>引用消息历史记录接口，对齐 Android QuoteMetaDataRecord。</summary>
public interface IChatMessageQuoteRecord
{
    string QuoteFp { get; }
    string QuoteSenderUid { get; }
    string QuoteSenderNick { get; }
    int QuoteStatus { get; }
    string QuoteContent { get; }
    int QuoteType { get; }
}
