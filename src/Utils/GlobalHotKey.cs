/*
 * Registers one system-wide hot key against a WPF window's native handle and raises Activated when
 * Windows reports that key. TryRegister creates the handle if needed, hooks the window's message
 * loop and then registers the key. WndProc picks out WM_HOTKEY messages that carry this instance's
 * id. Dispose removes the hook and unregisters the key, but only while the window still has a
 * handle.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace PigeonChat.Utils;

/// <summary>
/// 全局热键（截图等）。
/// </summary>
public sealed class GlobalHotKey : IDisposable
{
    /// <summary>
    /// Default id. WM_HOTKEY reports the id in wParam, so each hot key on the same window needs its
    /// own id.
    /// </summary>
    public const int HotKeyIdScreenshot = 0x4E01;

    private readonly Window _window;
    private readonly int _hotKeyId;
    private HwndSource? _source;
    private bool _registered;

    public event Action? Activated;

    public GlobalHotKey(Window window, int hotKeyId = HotKeyIdScreenshot)
    {
        _window = window;
        _hotKeyId = hotKeyId;
    }

    public bool TryRegister(ModifierKeys modifiers, Key key)
    {
        var helper = new WindowInteropHelper(_window);
        // EnsureHandle creates the native window even if it has not been shown yet, so
        // registration can run before the window appears.
        helper.EnsureHandle();
        _source = HwndSource.FromHwnd(helper.Handle);
        if (_source is null)
        {
            return false;
        }

        _source.AddHook(WndProc);
        // KeyInterop turns the WPF Key into the Win32 virtual-key code. The result sets
        // _registered, which decides whether Dispose unregisters.
        var ok = RegisterHotKey(helper.Handle, _hotKeyId, ToNativeModifiers(modifiers), KeyInterop.VirtualKeyFromKey(key));
        _registered = ok;
        return ok;
    }

    public void Dispose()
    {
        if (_source is not null)
        {
            _source.RemoveHook(WndProc);
            _source = null;
        }

        if (_registered)
        {
            var helper = new WindowInteropHelper(_window);
            if (helper.Handle != IntPtr.Zero)
            {
                UnregisterHotKey(helper.Handle, _hotKeyId);
            }

            _registered = false;
        }
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        const int WM_HOTKEY = 0x0312;
        // Other messages, and hot keys with a different id on the same window, pass through with
        // handled left false.
        if (msg == WM_HOTKEY && wParam.ToInt32() == _hotKeyId)
        {
            Activated?.Invoke();
            handled = true;
        }

        return IntPtr.Zero;
    }

    /// <summary>
    /// Maps WPF modifier flags bit by bit onto the native mask. For example, Control|Shift gives
    /// 0x0002|0x0004 = 0x0006.
    /// </summary>
    private static uint ToNativeModifiers(ModifierKeys modifiers)
    {
        uint native = 0;
        if (modifiers.HasFlag(ModifierKeys.Alt)) native |= 0x0001; // MOD_ALT
        if (modifiers.HasFlag(ModifierKeys.Control)) native |= 0x0002; // MOD_CONTROL
        if (modifiers.HasFlag(ModifierKeys.Shift)) native |= 0x0004; // MOD_SHIFT
        if (modifiers.HasFlag(ModifierKeys.Windows)) native |= 0x0008; // MOD_WIN
        return native;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, int vk);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(nint hWnd, int id);
}
