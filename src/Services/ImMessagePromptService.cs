/*
 * Shows a desktop toast and plays a tone for incoming messages. NotifyIncoming skips self
 * messages, blank sessions, the tone switch being off, muted sessions, and sessions the
 * IsSessionActivelyViewed hook reports as visible. It then builds the title and body and shows
 * them on the UI dispatcher. Show rechecks the switch and the hook, since it may run later.
 * PlayToggleFeedback plays a forced tone with a sample toast. Tones are throttled through one
 * shared last-play time.
 */
using System;
using System.Windows;
using System.Windows.Media;
using PigeonChat.Infrastructure;
using PigeonChat.Localization;
using PigeonChat.MobileTcp;
using PigeonChat.Utils;

namespace PigeonChat.Services;

/// <summary>IM 入站提示：桌面通知与提示音。</summary>
public static class ImMessagePromptService
{
    private static readonly object Sync = new();
    /// <summary>
    /// One SoundPlayer is created lazily and reused, guarded by Sync.
    /// </summary>
    private static System.Media.SoundPlayer? _player;
    /// <summary>
    /// Starting at MinValue means the first tone always passes the throttle.
    /// </summary>
    private static DateTime _lastPlayUtc = DateTime.MinValue;

    /// <summary>
    /// 会话在「真正前台可见」时为 true；此时跳过消息提示。
    /// </summary>
    public static Func<string, bool>? IsSessionActivelyViewed { get; set; }

    public static void NotifyIncoming(
        string? sessionId,
        string? displayName,
        string? preview,
        bool isCurrentChat,
        bool isSelf,
        System.Windows.Threading.Dispatcher? uiDispatcher = null,
        System.Windows.Media.ImageSource? avatar = null)
    {
        if (isSelf || string.IsNullOrWhiteSpace(sessionId))
        {
            if (isSelf)
            {
                MobileTcpDebugLoginService.LogStatic($"msg toast skip: self message session={sessionId}");
            }

            return;
        }

        if (!AppNotificationSettings.AppToneOpen)
        {
            MobileTcpDebugLoginService.LogStatic("msg toast skip: AppToneOpen=false");
            return;
        }

        if (ChatMutePreferences.IsMuted(sessionId))
        {
            MobileTcpDebugLoginService.LogStatic($"msg toast skip: muted session={sessionId}");
            return;
        }

        var isActiveView = false;
        try
        {
            // An exception from the hook is logged and treated as not viewed.
            isActiveView = IsSessionActivelyViewed?.Invoke(sessionId) ?? false;
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic($"msg toast active-view check failed: {ex.Message}");
        }

        // 已在该会话最前台阅读中：不要再弹 Toast。
        if (isActiveView)
        {
            MobileTcpDebugLoginService.LogStatic($"msg toast skip: actively viewing session={sessionId}");
            return;
        }

        // The explicit dispatcher is used first, then the application's. With neither, nothing is
        // shown or played.
        var dispatcher = uiDispatcher
            ?? System.Windows.Application.Current?.Dispatcher;
        if (dispatcher == null)
        {
            return;
        }

        // Localized fallbacks cover an empty name or preview. The body is trimmed and cut at 80
        // characters plus "…", without collapsing inner line breaks.
        var title = string.IsNullOrWhiteSpace(displayName) ? L10n.S("Notification_NewMessage") : displayName.Trim();
        var body = string.IsNullOrWhiteSpace(preview) ? L10n.S("Notification_IncomingBody") : preview.Trim();
        if (body.Length > ConversationPreviewHelper.MaxPreviewLength)
        {
            body = body[..ConversationPreviewHelper.MaxPreviewLength] + "…";
        }

        // Runs inline on the UI thread; otherwise it is queued.
        if (dispatcher.CheckAccess())
        {
            Show();
        }
        else
        {
            dispatcher.BeginInvoke(Show);
        }

        void Show()
        {
            if (!AppNotificationSettings.AppToneOpen)
            {
                return;
            }

            try
            {
                // A queued Show may run after the session became visible, so the hook is asked
                // again. A failure here falls through to showing the toast.
                if (IsSessionActivelyViewed?.Invoke(sessionId) ?? false)
                {
                    return;
                }
            }
            catch
            {
                // 读取视图状态失败时仍尝试弹提示
            }

            try
            {
                // The tone plays before the toast, and any exception from either is logged.
                PlayTone();
                MessageToastHost.Show(sessionId!, title, body, avatar);
                MobileTcpDebugLoginService.LogStatic(
                    $"msg toast show session={sessionId} title={title} wasCurrentFlag={isCurrentChat}");
            }
            catch (Exception ex)
            {
                MobileTcpDebugLoginService.LogStatic($"msg toast show failed: {ex}");
            }
        }
    }

    public static void PlayToggleFeedback()
    {
        void Run()
        {
            PlayTone(force: true);
            try
            {
                MessageToastHost.Show(
                    "__settings_preview__",
                    L10n.S("Notification_NewMessage"),
                    L10n.S("Notification_IncomingBody"),
                    null);
            }
            catch (Exception ex)
            {
                MobileTcpDebugLoginService.LogStatic($"msg toast preview failed: {ex}");
            }
        }

        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // With no application dispatcher, only the tone is played.
        if (dispatcher == null)
        {
            PlayTone(force: true);
            return;
        }

        if (dispatcher.CheckAccess())
        {
            Run();
        }
        else
        {
            dispatcher.BeginInvoke(Run);
        }
    }

    /// <summary>播放提示音；<paramref name="force"/> 用于设置页切换反馈（略过节流）。</summary>
    private static void PlayTone(bool force = false)
    {
        try
        {
            var now = DateTime.UtcNow;
            // Within 800 ms of the last play a tone is skipped unless forced. Example: plays at 0
            // ms, silent at 500 ms, plays at 900 ms. Forced plays also reset the timer.
            if (!force && (now - _lastPlayUtc).TotalMilliseconds < 800)
            {
                return;
            }

            _lastPlayUtc = now;

            var path = ResolveTonePath();
            // A missing wav file falls back to the system Asterisk sound.
            if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path))
            {
                System.Media.SystemSounds.Asterisk.Play();
                return;
            }

            lock (Sync)
            {
                _player ??= new System.Media.SoundPlayer();
                // SoundLocation is reset on each call. Play returns without waiting for the sound
                // to finish.
                _player.SoundLocation = path;
                _player.Play();
            }
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic($"msg tone play failed: {ex.Message}");
            try
            {
                System.Media.SystemSounds.Asterisk.Play();
            }
            catch
            {
                // 忽略系统提示音失败
            }
        }
    }

    private static string? ResolveTonePath()
    {
        var baseDir = AppDomain.CurrentDomain.BaseDirectory;
        // The first existing candidate wins: Assets/Sounds is tried before the base directory.
        var candidates = new[]
        {
            System.IO.Path.Combine(baseDir, "Assets", "Sounds", "msg_notify.wav"),
            System.IO.Path.Combine(baseDir, "msg_notify.wav"),
        };

        foreach (var path in candidates)
        {
            if (System.IO.File.Exists(path))
            {
                return path;
            }
        }

        return null;
    }
}
