/*
 * Finds links and e-mail addresses in chat text and opens them through the shell. FindMatches
 * returns ranges in the original text, TryGetMatchAt hit-tests an index against them, and
 * TryOpenInDefaultBrowser turns a value into an http(s) or mailto target before starting it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;
using PigeonChat.MobileTcp;

namespace PigeonChat.Utils;

/// <summary>聊天文本内链接/邮箱识别与默认浏览器打开。</summary>
public static class ChatMessageUrlHelper
{
    private static readonly Regex UrlOrEmailRegex = new(
        @"(?:(?:https?://|www\.)[^\s<>""'\[\]（）()]+)|(?:[a-zA-Z0-9._%+\-]+@[a-zA-Z0-9.\-]+\.[a-zA-Z]{2,})",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly char[] TrailingTrimChars =
    {
        '.', ',', ';', ':', '!', '?', ')', ']', '}', '"', '\'',
        '，', '。', '；', '！', '？', '）', '】', '」', '』',
    };

    /// <summary>
    /// This struct shares its name with the regex Match type, which is why FindMatches spells that
    /// type out in full. End is exclusive in Contains.
    /// </summary>
    public readonly struct Match
    {
        public Match(int start, int length, string value, bool isEmail)
        {
            Start = start;
            Length = length;
            Value = value;
            IsEmail = isEmail;
        }

        public int Start { get; }
        public int Length { get; }
        public int End => Start + Length;
        public string Value { get; }
        public bool IsEmail { get; }

        public bool Contains(int index) => index >= Start && index < End;
    }

    public static IReadOnlyList<Match> FindMatches(string? text)
    {
        if (string.IsNullOrEmpty(text))
            return Array.Empty<Match>();

        var list = new List<Match>();
        foreach (System.Text.RegularExpressions.Match m in UrlOrEmailRegex.Matches(text))
        {
            if (!m.Success || m.Length == 0)
                continue;

            var raw = m.Value;
            var start = m.Index;
            var trimLen = raw.Length;
            while (trimLen > 0 && IsTrailingTrimChar(raw[trimLen - 1]))
                trimLen--;

            if (trimLen <= 0)
                continue;

            raw = raw[..trimLen];
            // Something containing "@" but no scheme and no leading "www." counts as an e-mail, so a
            // URL with "@" in its path stays a link.
            var isEmail = raw.Contains('@', StringComparison.Ordinal)
                && !raw.Contains("://", StringComparison.OrdinalIgnoreCase)
                && !raw.StartsWith("www.", StringComparison.OrdinalIgnoreCase);
            list.Add(new Match(start, trimLen, raw, isEmail));
        }

        return list;
    }

    public static bool TryGetMatchAt(IReadOnlyList<Match>? matches, int index, out Match match)
    {
        if (matches is not null)
        {
            // A linear scan that returns the first range containing the index.
            for (var i = 0; i < matches.Count; i++)
            {
                if (matches[i].Contains(index))
                {
                    match = matches[i];
                    return true;
                }
            }
        }

        match = default;
        return false;
    }

    public static bool TryNormalizeNavigableUrl(string? raw, bool isEmail, out string url)
    {
        url = string.Empty;
        if (string.IsNullOrWhiteSpace(raw))
            return false;

        var trimmed = raw.Trim();
        // Anything flagged as e-mail, or shaped like one, gets mailto: unless it already has it.
        // It is accepted without further checks.
        if (isEmail || (trimmed.Contains('@', StringComparison.Ordinal)
            && !trimmed.Contains("://", StringComparison.OrdinalIgnoreCase)
            && !trimmed.StartsWith("www.", StringComparison.OrdinalIgnoreCase)))
        {
            if (trimmed.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
            {
                url = trimmed;
                return true;
            }

            url = "mailto:" + trimmed;
            return true;
        }

        if (trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            url = trimmed;
            return Uri.TryCreate(url, UriKind.Absolute, out _);
        }

        if (trimmed.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
        {
            url = "https://" + trimmed;
            return Uri.TryCreate(url, UriKind.Absolute, out _);
        }

        return false;
    }

    public static bool TryOpenInDefaultBrowser(string? raw, bool isEmail = false)
    {
        if (!TryNormalizeNavigableUrl(raw, isEmail, out var target))
            return false;

        try
        {
            // UseShellExecute hands the target to the shell, which chooses the registered browser
            // or mail client. Failures are logged and return false.
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic($"open chat url failed: {ex.Message}");
            return false;
        }
    }

    private static bool IsTrailingTrimChar(char c)
    {
        for (var i = 0; i < TrailingTrimChars.Length; i++)
        {
            if (TrailingTrimChars[i] == c)
                return true;
        }

        return false;
    }
}
