/*
 * Builds sort keys and index letters for contact and conversation lists by turning each Chinese
 * character into its pinyin through TinyPinyin. BuildSortKey and GetCategory both start from
 * GetPinyin, so names sort by full pinyin and group by its first letter.
 */
using System;
using System.Text;
using TinyPinyin;

namespace PigeonChat.Utils;

/// <summary>联系人/会话列表拼音排序（# 与 A~Z）。</summary>
public static class ContactPinyinSortHelper
{
    /// <summary>汉字转全拼串（用于排序完整拼音）。</summary>
    public static string GetPinyin(string str)
    {
        if (string.IsNullOrEmpty(str))
            return "#";

        var sb = new StringBuilder(str.Length * 2);
        foreach (var c in str)
        {
            // Whitespace is dropped, so spacing inside a name does not change its order.
            if (char.IsWhiteSpace(c))
                continue;

            if (PinyinHelper.IsChinese(c))
            {
                var py = PinyinHelper.GetPinyin(c);
                sb.Append(string.IsNullOrEmpty(py) ? "#" : py);
            }
            else
            {
                sb.Append(c);
            }
        }

        var result = sb.ToString();
        return string.IsNullOrEmpty(result) ? "#" : result;
    }

    /// <summary>排序键：字母开头用全拼串，其余加 { 前缀排在字母之后。</summary>
    public static string BuildSortKey(string? displayName)
    {
        if (string.IsNullOrEmpty(displayName))
            return string.Empty;

        var pinyin = GetPinyin(displayName);
        var first = char.ToUpperInvariant(pinyin[0]);
        if (first >= 'A' && first <= 'Z')
            return pinyin;

        // In ordinal order '{' comes right after 'z', so keys starting with a digit or symbol sort
        // after letter keys; for example, "123" becomes "{123".
        return '{' + pinyin;
    }

    /// <summary>分组索引：A-Z 或 #。</summary>
    public static string GetCategory(string? displayName)
    {
        if (string.IsNullOrEmpty(displayName))
            return string.Empty;

        var pinyin = GetPinyin(displayName);
        var first = char.ToUpperInvariant(pinyin[0]);
        // A whitespace-only name becomes "#" in GetPinyin and lands in the # group, while a null
        // or empty name returns an empty category.
        return first is >= 'A' and <= 'Z' ? first.ToString() : "#";
    }
}
