/*
 * Turns a preview or title into one line for the conversation list. Null or all-whitespace input
 * gives an empty string. Any run of whitespace or Unicode line and paragraph separators becomes
 * one space. Text longer than the limit is cut and given an ellipsis, so the result can be one
 * character over the limit.
 */
namespace PigeonChat.Services;

/// <summary>将会话预览/标题规范为列表栏可用的单行短文本（换行压成空格，截断加省略号）。</summary>
public static class ConversationPreviewHelper
{
    public const int MaxPreviewLength = 80;
    public const int MaxTitleLength = 64;

    public static string ToSingleLinePreview(string? source) =>
        ToSingleLine(source, MaxPreviewLength);

    public static string ToSingleLineTitle(string? source) =>
        ToSingleLine(source, MaxTitleLength);

    public static string ToSingleLine(string? source, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(source))
        {
            return string.Empty;
        }

        var builder = new System.Text.StringBuilder(source.Length);
        var pendingSpace = false;
        foreach (var ch in source.Trim())
        {
            if (IsLineBreakOrSpace(ch))
            {
                // A break only schedules a space once text exists, and the space is written only
                // before a later visible character. So "a\r\n\tb" becomes "a b", and breaks never
                // lead or trail.
                pendingSpace = builder.Length > 0;
                continue;
            }

            if (pendingSpace)
            {
                builder.Append(' ');
                pendingSpace = false;
            }

            builder.Append(ch);
        }

        var collapsed = builder.ToString();
        if (collapsed.Length > maxLength)
        {
            // Example: 100 collapsed characters with limit 80 return the first 80 plus "…", 81
            // characters in all.
            return collapsed[..maxLength] + "…";
        }

        return collapsed;
    }

    private static bool IsLineBreakOrSpace(char ch) =>
        char.IsWhiteSpace(ch) || ch is '\u0085' or '\u2028' or '\u2029';
}
