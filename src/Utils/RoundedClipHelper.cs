/*
 * Keeps a rounded-rectangle clip sized to an element's actual bounds and rebuilds it on every size
 * change and on first load.
 */
using System.Windows;
using System.Windows.Media;

namespace PigeonChat.Utils;

/// <summary>
/// 为明确尺寸的控件附加圆角裁剪。
/// </summary>
public static class RoundedClipHelper
{
    /// <summary>气泡裁剪圆角（8px）。</summary>
    public const double BubbleCornerRadius = 8.0;

    public static void Attach(FrameworkElement element, double radius = BubbleCornerRadius)
    {
        // Subscribed before the load check, so every later resize rebuilds the clip at the new
        // size.
        element.SizeChanged += (_, _) => Apply(element, radius);
        if (element.IsLoaded)
        {
            Apply(element, radius);
        }
        else
        {
            element.Loaded += (_, _) => Apply(element, radius);
        }
    }

    public static void Apply(FrameworkElement element, double radius)
    {
        var width = element.ActualWidth;
        var height = element.ActualHeight;
        // Before layout the actual size is zero, so the clip is skipped here and applied by the
        // SizeChanged handler once layout gives a real size.
        if (width <= 0 || height <= 0)
            return;

        element.Clip = new RectangleGeometry(new Rect(0, 0, width, height), radius, radius);
    }
}
