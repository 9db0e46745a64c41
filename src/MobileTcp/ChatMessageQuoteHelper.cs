/*
 * Builds the quote data for a chat message and the preview text shown for an existing quote.
 * TryCreateQuoteMeta checks the menu rule first, then resolves a fingerprint, a message type and
 * type-specific content, and returns null as soon as the fingerprint or the content is blank. The
 * sender uid and nick depend on whether the message is outgoing. Content is chosen per message
 * type: a stored payload if there is one, otherwise a meta JSON rebuilt from the message's parsed
 * fields, otherwise the plain Content. BuildInputPreview goes through the same content path, so
 * the preview matches the stored quote.
 */
using PigeonChat.Models;
using PigeonChat.MobileTcp.Models;

namespace PigeonChat.MobileTcp;

/// <summary>聊天消息 Quote 引用构建。</summary>
public static class ChatMessageQuoteHelper
{
    /// <summary>菜单「引用」入口：按 <see cref="ChatMessageMenuRules.ShouldShowQuote"/> 判断后构建 quoteMeta。</summary>
    public static QuoteMeta? TryCreateQuoteMeta(Message message, ChatMessageMenuContext context)
    {
        // This runs first, so a message the menu would not offer for quoting returns null before
        // any other field is read.
        if (!ChatMessageMenuRules.ShouldShowQuote(message))
        {
            return null;
        }

        // Room chats quote by the parent fingerprint when one is present; every other chat type
        // uses the message's own fingerprint.
        var quoteFp = ResolveQuoteFingerPrint(message, context.ChatType == MobileTcpConst.NormalChatTypeRoom);
        // ChatMessageQuoteNavigationHelper finds the original message by this fingerprint, so a
        // quote without one is refused.
        if (string.IsNullOrWhiteSpace(quoteFp))
        {
            return null;
        }

        var quoteType = ChatMessageMenuRules.ResolveMsgType(message);
        var quoteContent = ResolveQuoteContent(message, quoteType);
        // Blank content is also refused, because ChatMessageQuoteUiHelper treats a blank
        // QuoteContent as no quote at all.
        if (string.IsNullOrWhiteSpace(quoteContent))
        {
            return null;
        }

        return new QuoteMeta
        {
            QuoteFp = quoteFp,
            QuoteSenderUid = ResolveQuoteSenderUid(message, context.LocalUserId),
            QuoteSenderNick = ResolveQuoteSenderNick(message, context),
            QuoteStatus = ChatQuoteStatus.Normal,
            QuoteContent = quoteContent,
            QuoteType = quoteType
        };
    }

    /// <summary>已有引用条预览文案（底部引用条、引用标题气泡内正文）。</summary>
    public static string BuildInputPreview(Message message, ChatMessageMenuContext context)
    {
        var msgType = ChatMessageMenuRules.ResolveMsgType(message);
        var content = ResolveQuoteContent(message, msgType);
        var bodyPreview = ImMessagePreviewHelper.BuildPreview(content, msgType);
        var senderLabel = ResolveQuoteSenderNick(message, context);
        // A non-blank sender label is joined to the body preview with a full-width colon, so nick
        // A and body hello give A：hello. With no label, only the body preview is returned.
        return string.IsNullOrWhiteSpace(senderLabel)
            ? bodyPreview
            : senderLabel + "：" + bodyPreview;
    }

    /// <summary>
    /// 群聊取 <c>parentFingerPrint</c>，否则取 fingerPrint。
    /// </summary>
    public static string ResolveQuoteFingerPrint(Message message, bool isGroupChat)
    {
        // A parent fingerprint that is only whitespace counts as missing and falls back to
        // FingerPrint. A null FingerPrint becomes an empty string, which TryCreateQuoteMeta then
        // rejects.
        if (isGroupChat && !string.IsNullOrWhiteSpace(message.ParentFingerPrint))
        {
            return message.ParentFingerPrint;
        }

        return message.FingerPrint ?? string.Empty;
    }

    private static string ResolveQuoteSenderUid(Message message, string localUserId)
    {
        if (ChatMessageMenuRules.IsOutgoing(message))
        {
            // For an outgoing message, the local user id from the context is used instead of the
            // message's SenderId.
            return localUserId;
        }

        return message.SenderId ?? string.Empty;
    }

    private static string ResolveQuoteSenderNick(Message message, ChatMessageMenuContext context)
    {
        if (ChatMessageMenuRules.IsOutgoing(message))
        {
            // Outgoing messages use the local display name, then Username. Incoming messages use
            // Username, then the raw SenderId. The result is an empty string only when every
            // candidate is null.
            return context.LocalDisplayName ?? message.Username ?? string.Empty;
        }

        return message.Username ?? message.SenderId ?? string.Empty;
    }

    public static string ResolveQuoteContent(Message message, int msgType)
    {
        // Text, and any type without its own branch, quotes the raw Content, or an empty string
        // when it is null.
        return msgType switch
        {
            MobileTcpConst.ChatMsgTypeText => message.Content ?? string.Empty,
            MobileTcpConst.ChatMsgTypeVoice => ResolveVoiceQuoteContent(message),
            MobileTcpConst.ChatMsgTypeImage => ResolveImageQuoteContent(message),
            MobileTcpConst.ChatMsgTypeVideo => ResolveVideoQuoteContent(message),
            MobileTcpConst.ChatMsgTypeFile => ResolveAttachFileQuoteContent(message),
            MobileTcpConst.ChatMsgTypeLottie => ResolveLottieQuoteContent(message),
            MobileTcpConst.ChatMsgTypeContact => ResolveContactQuoteContent(message),
            _ => message.Content ?? string.Empty
        };
    }

    private static string ResolveVoiceQuoteContent(Message message)
    {
        // A stored VoicePayload is passed through unchanged. A VoiceMeta is rebuilt only when the
        // payload is missing and a file name exists.
        if (!string.IsNullOrWhiteSpace(message.VoicePayload))
        {
            return message.VoicePayload!;
        }

        if (!string.IsNullOrWhiteSpace(message.VoiceFileName))
        {
            // Seconds are widened to long before the multiplication, so 7 s becomes 7000 ms. The
            // third VoiceMeta argument is always 0 here.
            var durationMs = (long)message.VoiceDurationSec * 1000;
            return VoiceMeta.Create(message.VoiceFileName!, durationMs, 0).ToJson();
        }

        return message.Content ?? string.Empty;
    }

    private static string ResolveImageQuoteContent(Message message)
    {
        if (!string.IsNullOrWhiteSpace(message.ImagePhotoName))
        {
            // Non-positive dimensions fall back to 500 each. For example, width 0 and height 300
            // give 500 by 300.
            var meta = new ImageMeta
            {
                PhotoName = message.ImagePhotoName!,
                PhotoWidth = message.ImageWidth > 0 ? message.ImageWidth : 500,
                PhotoHeight = message.ImageHeight > 0 ? message.ImageHeight : 500
            };
            return meta.ToJson();
        }

        return message.Content ?? string.Empty;
    }

    private static string ResolveVideoQuoteContent(Message message)
    {
        // The order matches voice: the stored payload first, then a FileMeta rebuilt from name,
        // md5, length, size and duration, then Content.
        if (!string.IsNullOrWhiteSpace(message.VideoPayload))
        {
            return message.VideoPayload!;
        }

        if (!string.IsNullOrWhiteSpace(message.VideoFileName))
        {
            var meta = new FileMeta
            {
                FileName = message.VideoFileName!,
                FileMd5 = message.VideoFileMd5,
                FileLength = message.VideoFileLength,
                VideoWidth = message.VideoWidth,
                VideoHeight = message.VideoHeight,
                DurationMs = message.VideoDurationMs
            };
            return meta.ToJson();
        }

        return message.Content ?? string.Empty;
    }

    private static string ResolveAttachFileQuoteContent(Message message)
    {
        // A rebuilt file quote carries only name, md5 and length, unlike video, which also carries
        // size and duration.
        if (!string.IsNullOrWhiteSpace(message.AttachFilePayload))
        {
            return message.AttachFilePayload!;
        }

        if (!string.IsNullOrWhiteSpace(message.AttachFileName))
        {
            var meta = new FileMeta
            {
                FileName = message.AttachFileName!,
                FileMd5 = message.AttachFileMd5,
                FileLength = message.AttachFileLength
            };
            return meta.ToJson();
        }

        return message.Content ?? string.Empty;
    }

    private static string ResolveLottieQuoteContent(Message message)
    {
        if (!string.IsNullOrWhiteSpace(message.LottieName))
        {
            // The display name falls back to the lottie name when it is null.
            return LottieMeta.FromEntry(message.LottieName!, message.LottieDisplayName ?? message.LottieName!).ToJson();
        }

        return message.Content ?? string.Empty;
    }

    private static string ResolveContactQuoteContent(Message message)
    {
        // Contact quotes have no rebuild step: the payload is used, else Content, else an empty
        // string.
        return message.ContactCardPayload ?? message.Content ?? string.Empty;
    }
}
