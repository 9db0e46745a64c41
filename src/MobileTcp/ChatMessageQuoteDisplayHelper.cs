/*
 * Decides whether and how a bubble shows its quote block. A quote exists when QuoteContent is
 * non-blank or QuoteStatus is Unavailable. Navigating to a quote also requires that it be
 * available and have a QuoteFp.
 */
using PigeonChat.Models;
using PigeonChat.Localization;

namespace PigeonChat.MobileTcp;

/// <summary>
/// 气泡内引用块展示判定（对齐 MessageHandler.parseReocrdQuote / dispatchForShow）
/// </summary>
public static class ChatMessageQuoteDisplayHelper
{
    public static bool HasQuote(Message message)
    {
        return !string.IsNullOrWhiteSpace(message.QuoteContent)
               || message.QuoteStatus == ChatQuoteStatus.Unavailable;
    }

    public static bool IsQuoteUnavailable(Message message)
    {
        return message.QuoteStatus == ChatQuoteStatus.Unavailable;
    }

    public static bool IsQuoteNavigationEnabled(Message message)
    {
        return HasQuote(message)
               && !IsQuoteUnavailable(message)
               && !string.IsNullOrWhiteSpace(message.QuoteFp);
    }

    /// <summary>
    /// An unavailable quote shows localized text, and a blank one shows nothing. Otherwise the
    /// preview gets a nickname prefix joined by a full-width colon, so nick "N" with body "hi"
    /// gives "N：hi".
    /// </summary>
    public static string BuildBubblePreview(Message message)
    {
        if (IsQuoteUnavailable(message))
            return L10n.S("ChatMessageQuote_Unavailable");

        if (string.IsNullOrWhiteSpace(message.QuoteContent))
            return string.Empty;

        var body = ImMessagePreviewHelper.BuildPreview(message.QuoteContent, message.QuoteType);
        var nick = message.QuoteSenderNick;
        if (!string.IsNullOrWhiteSpace(nick))
            return nick + "：" + body;
        return body;
    }
}
