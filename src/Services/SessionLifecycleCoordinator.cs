/*
 * Turns a remote end of the TCP session into a local logout. OnSessionEnded moves to the owner
 * window's UI thread, picks a message from the end reason, shows it in a modal alert and then
 * calls PerformLogout. PerformLogout wipes local state and asks the host to show the login window.
 * It is public so that a logout started by the user can reuse it.
 */
using System;
using System.Windows;
using PigeonChat.Infrastructure;
using PigeonChat.LocalDb;
using PigeonChat.Localization;
using PigeonChat.MobileTcp;
using PigeonChat.Views;

namespace PigeonChat.Services;

/// <summary>处理 TCP 会话结束（踢下线 / Token 失效），将远程事件收口为本地退出逻辑。</summary>
public sealed class SessionLifecycleCoordinator
{
    private readonly ISessionLifecycleHost _host;
    /// <summary>
    /// Set when the first end event is handled and never cleared here, so later end events on the
    /// same instance are ignored.
    /// </summary>
    private bool _handlingForcedSessionEnd;

    public SessionLifecycleCoordinator(ISessionLifecycleHost host)
    {
        _host = host;
    }

    public void OnSessionEnded(MobileTcpSessionEndedEventArgs e)
    {
        var dispatcher = _host.OwnerWindow.Dispatcher;
        if (!dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(() => OnSessionEnded(e));
            return;
        }

        if (_handlingForcedSessionEnd)
            return;

        _handlingForcedSessionEnd = true;

        var detail = e.Detail ?? string.Empty;
        string message;
        // Kickout and InitFailed take priority over the detail text. Only other reasons look for
        // the invalid-token markers; otherwise the rejection message shows the code, or "?" when
        // there is none.
        if (e.Reason == MobileTcpSessionEndReason.Kickout)
        {
            message = L10n.S("Main_SessionKicked");
        }
        else if (e.Reason == MobileTcpSessionEndReason.InitFailed)
        {
            message = string.IsNullOrWhiteSpace(detail)
                ? L10n.F("Main_InitFailedPrefix", "?")
                : detail;
        }
        else if (detail.Contains("invalid_token", StringComparison.OrdinalIgnoreCase)
                 || detail.Contains("无效的token", StringComparison.Ordinal)
                 || detail.Contains("EInvalidTokenException", StringComparison.OrdinalIgnoreCase))
        {
            message = L10n.S("Main_SessionTokenInvalid");
        }
        else
        {
            message = L10n.F("Main_SessionLoginRejectedFormat", e.Code?.ToString() ?? "?");
        }

        if (!string.IsNullOrWhiteSpace(message))
        {
            try
            {
                new AlertWindow(0) { Owner = _host.OwnerWindow }.ShowDialog(message, null);
            }
            catch
            {
                // If the alert cannot be shown with its owner, it is retried without one. The
                // logout follows either way.
                try
                {
                    new AlertWindow(0).ShowDialog(message, null);
                }
                catch
                {
                    // ignored
                }
            }
        }

        PerformLogout();
    }

    /// <summary>清本地登录态并回到登录窗（不由服务器「kick」，用户主动退出时复用）。</summary>
    public void PerformLogout()
    {
        try
        {
            // The user id is read and the wipe runs before any session, key or cache state below
            // is cleared. A failed wipe is only logged, and the remaining steps continue.
            var userIdForWipe = MobileTcpDebugLoginSettings.LoginUserId;
            try
            {
                LocalDbWipeHelper.WipeOnLogout(userIdForWipe);
            }
            catch (Exception wipeEx)
            {
                MobileTcpDebugLoginService.LogStatic("logout local wipe failed: " + wipeEx.Message);
            }
            AppPersistedLoginSession.Clear();
            MobileTcpDebugLoginSettings.InvalidateAuthenticatedSession();
            DatabaseKeyManager.Clear();
            AppLockVault.ClearDpkFromMemory();
            LocalMediaCrypto.ClearCachedKeyMaterial();
            ChatMessageDateOrder.Reset();
            ImPostLoginSyncService.Reset();
            ImLoginBootstrapNotifier.Reset();
            MobileTcpDebugLoginService.Instance.ResetForAuthenticatedSession();
        }
        catch
        {
            // ignored — 仍回到登录界面
        }

        // This runs even when a clearing step threw, because that exception is swallowed above.
        // Steps after the one that threw are skipped.
        _host.ShowLoginAndClose();
    }
}
