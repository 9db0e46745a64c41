/*
 * Finds the original message of a quote among the loaded messages by comparing fingerprints
 * ordinally. It returns the first match in list order, or null if nothing matches.
 */
using PigeonChat.Models;

namespace PigeonChat.MobileTcp;

/// <summary>引用跳转定位。</summary>
public static class ChatMessageQuoteNavigationHelper
{
    /// <summary>在已加载消息中查找被引用的原消息；群聊匹配 parentFingerPrint 或 fp，单聊取 fp；失败返回 null。</summary>
    public static Message? FindQuotedTarget(IList<Message> messages, string quoteFp, bool isGroupChat)
    {
        // A blank fingerprint never matches, so null is returned without scanning the list.
        if (string.IsNullOrWhiteSpace(quoteFp))
        {
            return null;
        }

        foreach (var item in messages)
        {
            if (MatchesQuoteFingerPrint(item, quoteFp, isGroupChat))
            {
                return item;
            }
        }

        return null;
    }

    public static bool MatchesQuoteFingerPrint(Message message, string quoteFp, bool isGroupChat)
    {
        if (string.IsNullOrWhiteSpace(quoteFp))
        {
            return false;
        }

        if (isGroupChat)
        {
            // Group chats accept either fingerprint, since ResolveQuoteFingerPrint stores the
            // parent fingerprint when present and the message's own fingerprint otherwise.
            return string.Equals(message.ParentFingerPrint, quoteFp, StringComparison.Ordinal)
                || string.Equals(message.FingerPrint, quoteFp, StringComparison.Ordinal);
        }

        return string.Equals(message.FingerPrint, quoteFp, StringComparison.Ordinal);
    }
}
