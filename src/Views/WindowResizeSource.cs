/*
 * Answers WM_NCHITTEST for a WPF window so that points within borderThickness of an edge report
 * the matching resize edge or corner code, and everything else reports client area. On the right
 * and bottom edges, a point over a visible, scrollable ScrollViewer bar is kept as client area so
 * the bar stays usable.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace PigeonChat.Views;

internal static class WindowResizeSource
{
    private const int WmNcHitTest = 0x0084;
    private const int HtClient = 1;
    private const int HtLeft = 10;
    private const int HtRight = 11;
    private const int HtTop = 12;
    private const int HtTopLeft = 13;
    private const int HtTopRight = 14;
    private const int HtBottom = 15;
    private const int HtBottomLeft = 16;
    private const int HtBottomRight = 17;
    /// <summary>
    /// 滚动条命中区域的宽度（DIP）。
    /// </summary>
    private const double ScrollBarHitThickness = 8.0;

    public static void Attach(Window window, double borderThickness)
    {
        // Returns without hooking when the window has no HwndSource yet, so this must run after
        // the native handle exists; each call adds another hook.
        if (PresentationSource.FromVisual(window) is not HwndSource source)
        {
            return;
        }

        source.AddHook((nint hwnd, int msg, nint wParam, nint lParam, ref bool handled) =>
        {
            if (msg != WmNcHitTest)
            {
                return nint.Zero;
            }

            // Every WM_NCHITTEST is marked handled, so the default window procedure never computes
            // its own result; other messages pass through.
            handled = true;
            return new nint(HitTest(window, lParam, borderThickness));
        });
    }

    private static int HitTest(Window window, nint lParam, double borderThickness)
    {
        // The low word is X and the high word Y; the cast to short keeps the sign, so 0xFFF6
        // becomes -10 on monitors left of or above the primary one.
        var screenX = (short)(lParam.ToInt64() & 0xFFFF);
        var screenY = (short)((lParam.ToInt64() >> 16) & 0xFFFF);
        var windowPoint = window.PointFromScreen(new Point(screenX, screenY));
        // ActualWidth is 0 before layout, so the declared size is used; with no positive size,
        // everything counts as client area.
        var width = window.ActualWidth > 0 ? window.ActualWidth : window.Width;
        var height = window.ActualHeight > 0 ? window.ActualHeight : window.Height;

        if (width <= 0 || height <= 0)
        {
            return HtClient;
        }

        // Example with borderThickness 6 and width 800: X 797 sets right, Y 3 sets top, and
        // HtTopRight is returned because corners are tested before single edges.
        var left = windowPoint.X <= borderThickness;
        var right = windowPoint.X >= width - borderThickness;
        var top = windowPoint.Y <= borderThickness;
        var bottom = windowPoint.Y >= height - borderThickness;

        // 先于任何边框缩放区；右侧/底部的滚动条区域归客户区。
        if ((right || bottom) && IsOverInteractiveScrollBar(window, windowPoint))
        {
            return HtClient;
        }

        if (top && left)
        {
            return HtTopLeft;
        }

        if (top && right)
        {
            return HtTopRight;
        }

        if (bottom && left)
        {
            return HtBottomLeft;
        }

        if (bottom && right)
        {
            return HtBottomRight;
        }

        if (left)
        {
            return HtLeft;
        }

        if (right)
        {
            return HtRight;
        }

        if (top)
        {
            return HtTop;
        }

        if (bottom)
        {
            return HtBottom;
        }

        return HtClient;
    }

    /// <summary>
    /// 判断点是否落在可见且可滚动的滚动条区域。
    /// </summary>
    private static bool IsOverInteractiveScrollBar(Window window, Point windowPoint)
    {
        // Walks up from the element under the point first; the scan over all collected viewers
        // covers hits with no matching ScrollViewer ancestor.
        if (window.InputHitTest(windowPoint) is DependencyObject hitElement)
        {
            for (DependencyObject? node = hitElement; node is not null; node = VisualTreeHelper.GetParent(node))
            {
                if (node is ScrollViewer scrollViewer && IsPointInScrollbarZone(window, scrollViewer, windowPoint))
                {
                    return true;
                }
            }
        }

        foreach (var scrollViewer in CollectScrollViewers(window))
        {
            if (IsPointInScrollbarZone(window, scrollViewer, windowPoint))
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsPointInScrollbarZone(Window window, ScrollViewer scrollViewer, Point windowPoint)
    {
        if (!scrollViewer.IsVisible || !scrollViewer.IsEnabled || scrollViewer.ActualWidth <= 0 || scrollViewer.ActualHeight <= 0)
        {
            return false;
        }

        var origin = scrollViewer.TransformToAncestor(window).Transform(new Point(0, 0));
        var viewerRect = new Rect(origin.X, origin.Y, scrollViewer.ActualWidth, scrollViewer.ActualHeight);

        // 仅当滚动条可见且确有可滚动区时才算命中。
        if (scrollViewer.ComputedVerticalScrollBarVisibility == Visibility.Visible
            && scrollViewer.ScrollableHeight > 0)
        {
            // A fixed 8 DIP strip on the viewer's inner right edge, not the real bar width: a
            // viewer at (0,40) sized 800x500 gives X 792–800, Y 40–540.
            var verticalBarRect = new Rect(viewerRect.Right - ScrollBarHitThickness, viewerRect.Top, ScrollBarHitThickness, viewerRect.Height);
            if (verticalBarRect.Contains(windowPoint))
            {
                return true;
            }
        }

        if (scrollViewer.ComputedHorizontalScrollBarVisibility == Visibility.Visible
            && scrollViewer.ScrollableWidth > 0)
        {
            var horizontalBarRect = new Rect(viewerRect.Left, viewerRect.Bottom - ScrollBarHitThickness, viewerRect.Width, ScrollBarHitThickness);
            if (horizontalBarRect.Contains(windowPoint))
            {
                return true;
            }
        }

        return false;
    }

    private static IEnumerable<ScrollViewer> CollectScrollViewers(DependencyObject root)
    {
        var results = new List<ScrollViewer>();
        CollectScrollViewersCore(root, results);
        return results;
    }

    /// <summary>
    /// Depth-first; a ScrollViewer is added before the ItemsPresenter test, and only the root can
    /// reach that return, since child ItemsPresenters are skipped before recursing.
    /// </summary>
    private static void CollectScrollViewersCore(DependencyObject node, ICollection<ScrollViewer> results)
    {
        if (node is ScrollViewer scrollViewer)
        {
            results.Add(scrollViewer);
        }

        // 不进入 ItemsPresenter 子树（列表项内部）。
        if (node is ItemsPresenter)
        {
            return;
        }

        var childCount = VisualTreeHelper.GetChildrenCount(node);
        for (var i = 0; i < childCount; i++)
        {
            var child = VisualTreeHelper.GetChild(node, i);
            if (child is ItemsPresenter)
            {
                continue;
            }

            CollectScrollViewersCore(child, results);
        }
    }
}
