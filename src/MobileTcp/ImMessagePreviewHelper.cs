/*
 * Builds the one-line conversation preview for a message from its type code and raw text.
 * BuildPreview switches on the type: plain text passes through, and most media and control kinds
 * map to localized labels or fixed constants. Voice, contact, location and call-record kinds hand
 * the text to small private helpers that read metadata from it. The contact and location helpers
 * fall back to a generic label when their metadata parses to null.
 */
using PigeonChat.Localization;
using PigeonChat.MobileTcp.Models;

namespace PigeonChat.MobileTcp;

/// <summary>IM 消息类型 → 会话预览文案。</summary>
public static class ImMessagePreviewHelper
{
    /// <summary>
    /// Specific type constants are matched first, so the gift check applies only to codes none of
    /// them claim. Any remaining type shows its text, or a generic label when the text is null or
    /// whitespace. VoIP-control and read-receipt types yield an empty string. For a text message
    /// with null text, the result is "".
    /// </summary>
    public static string BuildPreview(string text, int msgType)
    {
        return msgType switch
        {
            MobileTcpConst.MsgTypeText => text ?? string.Empty,
            MobileTcpConst.MsgTypeImage => L10n.S("Preview_Image"),
            MobileTcpConst.MsgTypeVoice => BuildVoicePreview(text),
            MobileTcpConst.MsgTypeFile => L10n.S("Preview_File"),
            MobileTcpConst.MsgTypeVideo => L10n.S("Preview_Video"),
            MobileTcpConst.MsgTypeContact => BuildContactPreview(text),
            MobileTcpConst.MsgTypeLocation => BuildLocationPreview(text),
            MobileTcpConst.MsgTypeRtcRecord => BuildVoipPreview(text),
            MobileTcpConst.MsgTypeRichText => MobileTcpConst.UnsupportedRichTextMessageText,
            MobileTcpConst.MsgTypeEmotion => L10n.S("Preview_Sticker"),
            MobileTcpConst.MsgTypeSend => MobileTcpConst.UnsupportedSendMessageText,
            MobileTcpConst.MsgTypeAutoClear => L10n.S("Preview_AutoClear"),
            MobileTcpConst.MsgTypeRedEnvelope => MobileTcpConst.UnsupportedRedEnvelopeMessageText,
            MobileTcpConst.MsgTypePromptSystem => string.IsNullOrWhiteSpace(text) ? L10n.S("Preview_System") : text,
            MobileTcpConst.MsgTypeGroupVoipRecord => GroupVoipRecordMeta.FormatDisplayText(
                text,
                MobileTcpDebugLoginSettings.LoginUserId),
            MobileTcpConst.MsgTypeRevokePlaceholder => L10n.S("Preview_Revoked"),
            MobileTcpConst.MsgTypeEditPlaceholder => L10n.S("Preview_Edited"),
            MobileTcpConst.MsgTypeVoipControl => string.Empty,
            MobileTcpConst.MsgTypeReadReceiptControl => string.Empty,
            _ when MobileTcpConst.IsGiftMessageType(msgType) => L10n.S("Preview_UnsupportedGift"),
            _ => string.IsNullOrWhiteSpace(text) ? L10n.S("Preview_Message") : text
        };
    }

    private static string BuildVoicePreview(string? text)
    {
        // The seconds value resolved from the text fills the voice format string.
        var sec = VoiceMeta.ResolveDurationSecForUi(text);
        return L10n.F("Preview_VoiceFormat", sec);
    }

    private static string BuildVoipPreview(string? text)
    {
        var meta = VoipRecordMeta.FromJson(text);
        return VoipRecordMeta.FormatPreviewText(meta);
    }

    private static string BuildContactPreview(string? text)
    {
        var meta = ContactMeta.FromJson(text);
        if (meta == null)
        {
            return L10n.S("Preview_ContactCard");
        }

        // The resolved type text is wrapped in square brackets, so a type text of T becomes "[T]".
        return $"[{ContactMeta.ResolveTypeText(meta.Type)}]";
    }

    private static string BuildLocationPreview(string? text)
    {
        var meta = LocationMeta.FromJson(text);
        if (meta == null)
        {
            return L10n.S("Preview_Location");
        }

        var title = LocationMeta.ResolveTitle(meta);
        // When the resolved title is exactly (ordinal) the localized default location title, the
        // plain location label is shown. This avoids repeating the default title inside the "with
        // title" format.
        return string.Equals(title, L10n.S("Preview_LocationTitle"), StringComparison.Ordinal)
            ? L10n.S("Preview_Location")
            : L10n.F("Preview_LocationWithTitle", title);
    }
}
