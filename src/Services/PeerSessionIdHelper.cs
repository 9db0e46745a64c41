/*
 * Treats friend and group ids made only of digits as the same number, so "0123" and "123" name one
 * session. Canonicalize trims the id and strips leading zeros. Equals, the dictionary helpers and
 * AnyDigitIdEquals all build on it, and SqlDigitIdEquals expresses the same rule as a SQLite
 * condition, where a parameter with integer value 0 can match only by exact equality.
 */
using System;
using System.Collections.Generic;

namespace PigeonChat.Services;

/// <summary>
/// 好友 / 群 id 解析与比较：避免「123」与「0123」被当成两个会话，导致自己消息无法落库、联系人无法点开。
/// </summary>
public static class PeerSessionIdHelper
{
    /// <summary>SQLite：列与参数按**同一数字**比较（跳过 trim 不了的前导 0）。</summary>
    public static string SqlDigitIdEquals(string column, string parameter)
        => $"({column} = {parameter} OR (\r\n    {column} IS NOT NULL AND {column} != ''\r\n    AND {column} GLOB '[0-9]*'\r\n    AND {column} NOT GLOB '*[^0-9]*'\r\n    AND CAST({column} AS INTEGER) = CAST({parameter} AS INTEGER)\r\n    AND CAST({parameter} AS INTEGER) != 0\r\n))";

    /// <summary>
    /// Blank input gives an empty string, and ids with any non-digit come back only trimmed. Digit
    /// ids lose their leading zeros: " 0042 " gives "42" and "000" gives "0".
    /// </summary>
    public static string Canonicalize(string? id)
    {
        if (string.IsNullOrWhiteSpace(id))
            return string.Empty;

        var s = id.Trim();
        if (s.Length == 0)
            return string.Empty;

        if (!IsAllDigits(s))
            return s;

        var t = s.TrimStart('0');
        return t.Length == 0 ? "0" : t;
    }

    public static bool IsAllDigits(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;

        foreach (var ch in value)
        {
            if (!char.IsDigit(ch))
                return false;
        }

        return true;
    }

    public static bool Equals(string? left, string? right)
    {
        // A blank side never matches anything, not even another blank.
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
            return false;

        if (string.Equals(left, right, StringComparison.Ordinal))
            return true;

        var cl = Canonicalize(left);
        var cr = Canonicalize(right);
        return !string.IsNullOrEmpty(cl) && string.Equals(cl, cr, StringComparison.Ordinal);
    }

    /// <summary>字典里同时放 canonical 与原始写法，便于 WebView/服务器使用任一字符串查到。</summary>
    public static void PutUnderCanonicalAliases<T>(IDictionary<string, T> map, string id, T value)
    {
        if (map is null || string.IsNullOrWhiteSpace(id))
            return;

        var canon = Canonicalize(id);
        // When the two forms differ, both keys hold the value: "007" is stored under "7" and under
        // "007".
        map[canon] = value;
        if (!string.Equals(canon, id, StringComparison.Ordinal))
            map[id] = value;
    }

    public static bool TryGetUnderCanonicalAliases<T>(IDictionary<string, T> map, string id, out T value)
    {
        value = default!;
        if (map is null || string.IsNullOrWhiteSpace(id))
            return false;

        var canon = Canonicalize(id);
        // The canonical key is tried first and then the raw id, so an entry stored under either
        // form is found.
        if (map.TryGetValue(canon, out value!))
            return true;

        if (!string.Equals(canon, id, StringComparison.Ordinal) && map.TryGetValue(id, out value!))
            return true;

        return false;
    }

    /// <summary>候选 id 中是否存在与 needle 为「同一数字」的条目（用于纯数字 id）。</summary>
    public static bool AnyDigitIdEquals(string? needle, IEnumerable<string?>? candidates)
    {
        // Only a digit needle is compared. Null or blank candidates fail inside Equals and are
        // skipped.
        if (!IsAllDigits(needle) || candidates is null)
            return false;

        foreach (var c in candidates)
        {
            if (Equals(needle, c))
                return true;
        }

        return false;
    }
}
