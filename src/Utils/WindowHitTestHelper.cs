using System;
using System.Runtime.InteropServices;

namespace PigeonChat.Utils;

/// <summary>
/// 截图选区吸附：找出屏幕点下最上层的可见顶层窗口。
/// </summary>
public static class WindowHitTestHelper
{
    private const uint GwHwndNext = 2;
    private const int DwmwaExtendedFrameBounds = 9;
    private const int DwmwaCloaked = 14;

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    [DllImport("user32.dll")]
    private static extern IntPtr GetTopWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern IntPtr GetWindow(IntPtr hWnd, uint uCmd);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool IsWindowVisible(IntPtr hWnd);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool IsIconic(IntPtr hWnd);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetWindowRect(IntPtr hWnd, out NativeRect lpRect);

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(IntPtr hwnd, int dwAttribute, out NativeRect pvAttribute, int cbAttribute);

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(IntPtr hwnd, int dwAttribute, out int pvAttribute, int cbAttribute);

    /// <summary>
    /// Walks the top-level windows in Z-order, topmost first, and returns the screen-pixel bounds
    /// of the first one that is shown and contains (x, y); excludeHwnd (the overlay, which covers
    /// every window) is skipped. Null when no window is under the point.
    /// </summary>
    public static System.Drawing.Rectangle? FindVisibleWindowAt(int x, int y, IntPtr excludeHwnd)
    {
        for (var hwnd = GetTopWindow(IntPtr.Zero); hwnd != IntPtr.Zero; hwnd = GetWindow(hwnd, GwHwndNext))
        {
            if (hwnd == excludeHwnd || !IsWindowVisible(hwnd) || IsIconic(hwnd) || IsCloaked(hwnd))
                continue;

            if (!TryGetBounds(hwnd, out var r) || r.Right <= r.Left || r.Bottom <= r.Top)
                continue;

            if (x >= r.Left && x < r.Right && y >= r.Top && y < r.Bottom)
                return System.Drawing.Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom);
        }

        return null;
    }

    /// <summary>
    /// Cloaked windows (store apps kept alive in the background, windows on another virtual
    /// desktop) report visible but are not drawn.
    /// </summary>
    private static bool IsCloaked(IntPtr hwnd)
    {
        return DwmGetWindowAttribute(hwnd, DwmwaCloaked, out int cloaked, sizeof(int)) == 0 && cloaked != 0;
    }

    /// <summary>
    /// The DWM frame bounds leave out the invisible resize border that GetWindowRect includes, so
    /// the snapped selection matches the drawn window; GetWindowRect is the fallback.
    /// </summary>
    private static bool TryGetBounds(IntPtr hwnd, out NativeRect rect)
    {
        if (DwmGetWindowAttribute(hwnd, DwmwaExtendedFrameBounds, out rect, Marshal.SizeOf<NativeRect>()) == 0)
            return true;

        return GetWindowRect(hwnd, out rect);
    }
}
