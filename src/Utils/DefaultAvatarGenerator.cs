/*
 * Draws placeholder avatars: a rounded square with a diagonal gradient and the first character of
 * the display name in white at the center. The colour pair is picked from the entity id. Finished
 * bitmaps are frozen and cached by id, size and character, so repeat requests reuse one image.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PigeonChat.Utils;

/// <summary>默认头像生成器：姓名首字 + 颜色组。</summary>
public static class DefaultAvatarGenerator
{
    /// <summary>
    /// Ten start and end colour pairs, indexed by the last decimal digit found in an entity id.
    /// </summary>
    private static readonly (Color Start, Color End)[] ColorGroups =
    [
        (Color.FromRgb(91, 141, 238), Color.FromRgb(58, 107, 217)),
        (Color.FromRgb(86, 194, 122), Color.FromRgb(46, 160, 90)),
        (Color.FromRgb(245, 166, 35), Color.FromRgb(230, 126, 34)),
        (Color.FromRgb(232, 106, 106), Color.FromRgb(201, 60, 60)),
        (Color.FromRgb(155, 89, 182), Color.FromRgb(125, 60, 152)),
        (Color.FromRgb(72, 201, 176), Color.FromRgb(22, 160, 133)),
        (Color.FromRgb(240, 110, 170), Color.FromRgb(194, 58, 122)),
        (Color.FromRgb(149, 165, 166), Color.FromRgb(127, 140, 141)),
        (Color.FromRgb(84, 160, 255), Color.FromRgb(46, 134, 222)),
        (Color.FromRgb(255, 121, 107), Color.FromRgb(232, 76, 61))
    ];

    private static readonly ConcurrentDictionary<string, ImageSource> Cache = new(StringComparer.Ordinal);

    public static ImageSource Generate(string displayName, string entityId, int size = 80)
    {
        var character = GetFirstCharacter(displayName);
        // The display name enters the key only through its first character, so a rename that keeps
        // that character reuses the cached bitmap.
        var key = $"{entityId}|{size}|{character}";
        if (Cache.TryGetValue(key, out var cached)) return cached;

        var (start, end) = PickColors(entityId);
        const double dpi = 96;
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            var centerRect = new Rect(0, 0, size, size);
            // The corner radius is 22% of the side and the glyph size is 42%, so an 80-pixel
            // avatar gets a radius of 17.6 and a 33.6-unit font.
            dc.DrawRoundedRectangle(
                new LinearGradientBrush(start, end, new Point(0, 0), new Point(1, 1)),
                null, centerRect, size * 0.22, size * 0.22);
            var typeface = new Typeface(
                new FontFamily("Microsoft YaHei UI"),
                FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
            var text = new FormattedText(character, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                typeface, size * 0.42, Brushes.White, 1.0);
            dc.DrawText(text, new Point((size - text.Width) / 2d, (size - text.Height) / 2d));
        }

        // At 96 DPI one device-independent unit is one pixel, so the bitmap measures size by size
        // pixels.
        var bitmap = new RenderTargetBitmap(size, size, dpi, dpi, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        Cache[key] = bitmap;
        return bitmap;
    }

    public static string GetFirstCharacter(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "?";
        var trimmed = text.Trim();
        if (trimmed.Length == 0) return "?";
        // Takes the first text element, so a surrogate pair or a base letter with combining marks
        // stays whole.
        var enumerator = StringInfo.GetTextElementEnumerator(trimmed);
        enumerator.MoveNext();
        return enumerator.GetTextElement();
    }

    private static (Color Start, Color End) PickColors(string entityId)
    {
        // For example, "u1023" ends in 3 and picks group 3, "abc45x" scans back to 5, and an id
        // with no digits uses group 0.
        var lastDigit = 0;
        for (var i = entityId.Length - 1; i >= 0; i--)
        {
            if (char.IsDigit(entityId[i]))
            {
                lastDigit = entityId[i] - '0';
                break;
            }
        }

        return ColorGroups[lastDigit % ColorGroups.Length];
    }
}
