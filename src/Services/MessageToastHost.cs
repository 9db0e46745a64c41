/*
 * Shows the new-message popup at the lower right of the desktop work area and keeps at most one
 * popup on screen. Show and DismissAll may be called from any thread; both move to the
 * application's UI dispatcher and do nothing when there is no current Application. The shared
 * Active list, guarded by Gate, tracks open popups. ShowCore closes whatever is in the list before
 * adding the new popup, and each popup's Closed event removes it. Clicking a popup reports its
 * session id through OpenSessionRequested.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using PigeonChat.MobileTcp;
using PigeonChat.Views;

namespace PigeonChat.Services;

/// <summary>新消息弹窗：同一时间只保留一个，贴在工作区右下角。</summary>
public static class MessageToastHost
{
    private const double MarginRight = 16d;
    private const double MarginBottom = 16d;
    private const double FallbackWidth = 356d;
    private const double FallbackHeight = 112d;
    /// <summary>
    /// Session id used by the settings preview popup. Clicking that popup must not try to open a
    /// chat.
    /// </summary>
    private const string SettingsPreviewSessionId = "__settings_preview__";

    private static readonly List<MessageToastWindow> Active = new();
    private static readonly object Gate = new();

    public static Action<string>? OpenSessionRequested { get; set; }

    public static void Show(string sessionId, string title, string body, ImageSource? avatar = null)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null)
            return;

        if (dispatcher.CheckAccess())
        {
            ShowCore(sessionId, title, body, avatar);
            return;
        }

        dispatcher.BeginInvoke(() => ShowCore(sessionId, title, body, avatar));
    }

    public static void DismissAll()
    {
        void DismissCore()
        {
            List<MessageToastWindow> toasts;
            lock (Gate)
            {
                // The list is copied and emptied under the lock, and the popups are closed outside
                // it. If closing one popup fails, the rest are still closed.
                toasts = Active.ToList();
                Active.Clear();
            }

            foreach (var toast in toasts)
            {
                try
                {
                    toast.BeginClose(false);
                }
                catch
                {
                    // ignored
                }
            }
        }

        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null)
            return;

        if (dispatcher.CheckAccess())
        {
            DismissCore();
            return;
        }

        dispatcher.BeginInvoke(DismissCore);
    }

    private static void ShowCore(string sessionId, string title, string body, ImageSource? avatar)
    {
        try
        {
            MessageToastWindow toast;
            lock (Gate)
            {
                foreach (var old in Active.ToList())
                {
                    Active.Remove(old);
                    try
                    {
                        old.BeginClose(false);
                    }
                    catch
                    {
                        // ignored
                    }
                }

                Active.Clear();

                toast = new MessageToastWindow();
                var captured = toast;
                // The handler reads SessionId from the captured popup at click time, so it sees
                // the value ShowToast sets below. Blank ids and the preview id are ignored.
                toast.ActivatedByUser += (_, _) =>
                {
                    if (!string.IsNullOrWhiteSpace(captured.SessionId)
                        && !string.Equals(captured.SessionId, SettingsPreviewSessionId, StringComparison.Ordinal))
                    {
                        OpenSessionRequested?.Invoke(captured.SessionId);
                    }
                };
                toast.Closed += OnToastClosed;
                Active.Add(toast);
            }

            toast.ShowToast(sessionId, title, body, avatar);
            // The popup is placed once right away and again at Loaded priority, after layout has
            // run and its real size is known.
            PlaceSingle(toast);
            toast.Dispatcher.BeginInvoke(() => PlaceSingle(toast), DispatcherPriority.Loaded);
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic("MessageToastHost.Show failed: " + ex);
        }
    }

    private static void OnToastClosed(object? sender, EventArgs e)
    {
        if (sender is not MessageToastWindow toast)
            return;

        lock (Gate)
        {
            Active.Remove(toast);
        }
    }

    private static void PlaceSingle(MessageToastWindow toast)
    {
        // A placement that arrives after the popup has started closing is skipped.
        if (toast.IsClosing)
            return;

        try
        {
            toast.UpdateLayout();
            var workArea = MessageToastWindow.GetDesktopWorkAreaDip();
            // Before layout the size may still be 0, so the fallbacks apply. For example, a work
            // area with right edge 1920 and bottom 1040, using the fallback 356 by 112, gives left
            // 1920-356-16 = 1548 and top 1040-112-16 = 912.
            var height = toast.ActualHeight > 1d ? toast.ActualHeight : FallbackHeight;
            var width = toast.ActualWidth > 1d
                ? toast.ActualWidth
                : toast.Width > 1d ? toast.Width : FallbackWidth;
            toast.Relayout(workArea.Right - width - MarginRight, workArea.Bottom - height - MarginBottom, false);
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic("toast place failed: " + ex.Message);
        }
    }
}
