using System.Text;

namespace PigeonChat.Utils;

/// <summary>聊天文本消息共用的剪裁、长度判断等逻辑。</summary>
public static class ChatMessageTextHelper
{
    /// <summary>与 Web <c>sendMessage</c> 一致：trim 后拒绝空串。</summary>
    public static string TrimMessageContent(string? text) =>
        string.IsNullOrEmpty(text) ? "" : text.Trim();

    /// <summary>与 Web <c>MAX_CHARS</c> 一致：超过 4096 字符不可发送。</summary>
    public static bool IsOutgoingTextTooLong(string? text) =>
        (text?.Length ?? 0) > MaxOutgoingTextLength;

    /// <summary>线路层字节上限保护；字符数 ≤4096 时多数正常文本不会触发。</summary>
    public static bool IsOutgoingTextTooLargeUtf8(string? text, int maxUtf8Bytes = 12288)
    {
        if (string.IsNullOrEmpty(text))
            return false;
        // Counts encoded bytes, so 4096 characters of three-byte UTF-8 text reach exactly 12288
        // and still pass.
        return Encoding.UTF8.GetByteCount(text) > maxUtf8Bytes;
    }

    public const int MaxOutgoingTextLength = 4096;

    /// <summary>超过该长度的单条文本气泡在滚动时适当短暂冻结光栅缓存。</summary>
    public const int HeavyTextLengthForScroll = 400;

    /// <summary>短纯文本优先用 WPF 排版，避免 COLR 逐段 DrawingVisual。</summary>
    public const int PreferPlainTextLength = 180;
}
