/*
 * Decides whether a post body needs a collapse/expand control by measuring it with WPF
 * FormattedText at a fixed font size and line height.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Media;
using Brushes = System.Windows.Media.Brushes;

namespace PigeonChat.ViewModels;

public static class MomentsTextExpandHelper
{
    public const int MaxCollapsedLines = 5;
    public const double FontSize = 15;
    public const double LineHeight = 22;

    /// <summary>动态正文：仅超过五行时才显示折叠/展开。</summary>
    public static bool NeedsExpand(string? text, double contentWidth)
    {
        if (string.IsNullOrWhiteSpace(text) || contentWidth <= 0) return false;
        // Pixels per dip defaults to 1 and is read from the main window when one exists; lookup
        // errors are ignored so measuring still works.
        var dpi = 1.0;
        try
        {
            var main = System.Windows.Application.Current?.MainWindow;
            if (main is not null)
                dpi = VisualTreeHelper.GetDpi(main).PixelsPerDip;
        }
        catch { }

        var ft = new FormattedText(
            text,
            System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
            FontSize,
            Brushes.Black,
            dpi)
        {
            MaxTextWidth = contentWidth,
            LineHeight = LineHeight
        };
        // Height over 22 gives the line count, and the 0.01 margin absorbs rounding, so five lines
        // (110) stay collapsed while six (132) expand.
        return ft.Height / LineHeight > MaxCollapsedLines + 0.01;
    }
}
