/*
 * Sizes and centres the main window from the current work area instead of restoring saved bounds,
 * and Save does nothing. Apply sizes the window immediately and again once when its native handle
 * is created. The SourceInitialized handler then removes itself.
 */
using System;
using System.Windows;

namespace PigeonChat.Utils;

/// <summary>
/// 主窗口尺寸：按工作区等比例适配，默认 1140×840。
/// </summary>
public static class MainWindowBoundsStore
{
    public const double DefaultWidth = 1140d;
    public const double DefaultHeight = 840d;
    public const double MinWidth = 800d;
    public const double MinHeight = 600d;

    public static void Apply(Window window)
    {
        window.MinWidth = MinWidth;
        window.MinHeight = MinHeight;
        ApplyCore(window);
        window.SourceInitialized += OnSourceInitialized;
    }

    public static void Save(Window window)
    {
        // 尺寸由工作区等比例计算，不持久化。
    }

    private static void ApplyCore(Window window)
    {
        var work = SystemParameters.WorkArea;
        double w = DefaultWidth;
        double h = DefaultHeight;

        if (work.Width > 1 && work.Height > 1)
        {
            // The 32-pixel margin is floored at the minimum size, which also keeps Math.Clamp's
            // minimum at or below its maximum. With a 1280×800 work area, maxH is 768, the scale
            // is 768/840 and the window becomes about 1042×768.
            var maxW = Math.Max(MinWidth, work.Width - 32);
            var maxH = Math.Max(MinHeight, work.Height - 32);
            if (w > maxW || h > maxH)
            {
                var scale = Math.Min(maxW / DefaultWidth, maxH / DefaultHeight);
                w = Math.Floor(DefaultWidth * scale);
                h = Math.Floor(DefaultHeight * scale);
                w = Math.Clamp(w, MinWidth, maxW);
                h = Math.Clamp(h, MinHeight, maxH);
            }

            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Width = w;
            window.Height = h;
            window.Left = work.Left + Math.Max(0, (work.Width - w) / 2);
            window.Top = work.Top + Math.Max(0, (work.Height - h) / 2);
            return;
        }

        // If the work area is unusable, the window falls back to the default size and WPF centres
        // it.
        window.Width = w;
        window.Height = h;
        window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
    }

    private static void OnSourceInitialized(object? sender, EventArgs e)
    {
        if (sender is not Window window)
        {
            return;
        }

        window.SourceInitialized -= OnSourceInitialized;
        ApplyCore(window);
    }
}
