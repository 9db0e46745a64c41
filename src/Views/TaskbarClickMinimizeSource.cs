/*
 * Minimizes a WPF window when a mouse-click activation arrives while the window already counts as
 * active and is in the normal state. Activated and Deactivated keep a captured flag that the
 * message hook reads and clears. Attach should run once the window has a presentation source, or
 * no hook is added.
 */
using System;
using System.Windows;
using System.Windows.Interop;

namespace PigeonChat.Views
{
    internal static class TaskbarClickMinimizeSource
    {
        /// <summary>
        /// WM_ACTIVATE: 窗口被激活或失去激活
        /// </summary>
        private const int WmActivate = 0x0006;

        /// <summary>
        /// WA_CLICKACTIVE: 窗口是被鼠标点击(而非 Alt+Tab 等方式)激活
        /// </summary>
        private const int WaClickActive = 0x0002;

        /// <summary>
        /// 为一个窗口注册“点击任务栏图标可最小化”的钩子
        /// </summary>
        public static void Attach(Window window)
        {
            var isActive = false;

            window.Activated += (s, e) => isActive = true;
            window.Deactivated += (s, e) => isActive = false;

            var source = (HwndSource)PresentationSource.FromVisual(window);
            if (source == null)
            {
                return;
            }

            source.AddHook((IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) =>
            {
                // 只处理点击任务栏图标使窗口激活的情况
                if (msg != WmActivate)
                {
                    return IntPtr.Zero;
                }

                // The low word of wParam is the activation kind, so 0x00010002 masks to 2 and
                // matches click activation.
                if ((wParam.ToInt32() & 0xFFFF) == WaClickActive &&
                    isActive &&
                    window.WindowState == WindowState.Normal)
                {
                    window.WindowState = WindowState.Minimized;
                    // Clearing the flag here means the next click is treated as a fresh activation
                    // until Activated fires again.
                    isActive = false;
                    handled = true;
                }

                return IntPtr.Zero;
            });
        }
    }
}
