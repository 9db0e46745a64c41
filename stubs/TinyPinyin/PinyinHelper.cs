// Stand-in for the TinyPinyin package (not served here): pinyin initials worked out by .NET's zh-CN (ICU) collation, with no pinyin table.
using System.Globalization;

namespace TinyPinyin;

/// <summary>
/// The zh-CN collation orders Han characters by pinyin and puts a marker ("\uFDD0" followed by
/// the capital letter) at the start of each initial letter's group. A character's initial is the
/// letter of the last marker that sorts at or before it. Only the initial letter is given, upper
/// case (张 gives "Z"), not the whole syllable.
/// </summary>
public static class PinyinHelper
{
    private const char GroupMarker = '\uFDD0';

    private static readonly CompareInfo? ZhCollation = LoadZhCollation();

    // Letters that no pinyin syllable starts with get no group in the collation.
    private static readonly char[] Initials = "ABCDEFGHJKLMNOPQRSTWXYZ".ToCharArray();

    // True only where the collation really has the pinyin groups: under NLS "\uFDD0Z" sorts after
    // "\uFDD0I", and then every Han character gets no initial rather than a wrong one.
    private static readonly bool HasPinyinGroups =
        ZhCollation?.Compare(Marker('Z'), Marker('I'), CompareOptions.None) < 0;

    /// <summary>A character of the CJK Unified Ideographs block or its Extension A.</summary>
    public static bool IsChinese(char c) => c is >= '\u4E00' and <= '\u9FFF' or >= '\u3400' and <= '\u4DBF';

    /// <summary>
    /// The upper-case initial of a Chinese character, or an empty string when the collation gives
    /// it none; any other character is returned as it is.
    /// </summary>
    public static string GetPinyin(char c)
    {
        if (!IsChinese(c))
            return c.ToString();
        if (!HasPinyinGroups || ZhCollation is null)
            return string.Empty;

        var text = c.ToString();
        // Binary search for the last group marker at or before the character.
        int lo = 0, hi = Initials.Length - 1, found = -1;
        while (lo <= hi)
        {
            var mid = (lo + hi) / 2;
            if (ZhCollation.Compare(Marker(Initials[mid]), text, CompareOptions.None) <= 0)
            {
                found = mid;
                lo = mid + 1;
            }
            else
            {
                hi = mid - 1;
            }
        }

        return found < 0 ? string.Empty : Initials[found].ToString();
    }

    // Invariant globalization has no zh-CN culture at all.
    private static CompareInfo? LoadZhCollation()
    {
        try
        {
            return CultureInfo.GetCultureInfo("zh-CN").CompareInfo;
        }
        catch (CultureNotFoundException)
        {
            return null;
        }
    }

    private static string Marker(char letter) => string.Concat(GroupMarker, letter);
}
