/*
 * Loads and applies the message alert, QR-every-launch and app lock toggles. Each loader sets
 * IsChecked with its ready flag cleared, so the Changed handlers ignore that programmatic value;
 * the handlers then write the new state to the matching settings store. The app lock toggle also
 * depends on Hello support, which is checked once at startup and again when enabling. It further
 * depends on a busy flag that keeps the toggle disabled while an enable or disable call is
 * running.
 */
using System.Windows;
using PigeonChat.Infrastructure;
using PigeonChat.Localization;
using PigeonChat.MobileTcp;
using PigeonChat.Services;

namespace PigeonChat.Views;

public partial class SettingsWindow
{
    private void LoadNotificationToggle()
    {
        _notificationToggleReady = false;
        MessageAlertsToggle.IsChecked = AppNotificationSettings.AppToneOpen;
        _notificationToggleReady = true;
    }

    private void LoadRequireQrEveryLaunchToggle()
    {
        _requireQrToggleReady = false;
        RequireQrEveryLaunchToggle.IsChecked = AppQrLoginSettings.RequireQrLoginEveryLaunch;
        _requireQrToggleReady = true;
    }

    private void LoadAppLockToggle()
    {
        _appLockToggleReady = false;
        AppLockSettings.EnsureLoaded();
        AppLockToggle.IsChecked = AppLockSettings.Enabled;
        _appLockToggleReady = true;
        ApplyAppLockHintAndToggleState();
    }

    private async System.Threading.Tasks.Task InitSecurityNavVisibilityAsync()
    {
        // A failed check is logged and treated as unsupported.
        bool supported = false;
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, so the control updates that follow
            // are allowed.
            supported = await AppLockVault.IsHelloSupportedAsync().ConfigureAwait(true);
        }
        catch (System.Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic("settings hello support check failed: " + ex.Message);
        }

        _helloSupported = supported;
        ApplyAppLockHintAndToggleState();
    }

    private void ApplyAppLockHintAndToggleState()
    {
        if (AppLockHint is null || AppLockToggle is null)
        {
            return;
        }

        // When Hello is known to be unavailable, the toggle stays usable only while the lock is
        // on, so it can be turned off but not on. While support is unknown (null) or true, the
        // toggle is enabled unless an operation is busy.
        if (_helloSupported == false)
        {
            AppLockHint.Text = L10n.S("Settings_AppLockHelloUnavailable");
            AppLockToggle.IsEnabled = !_appLockToggleBusy && AppLockSettings.Enabled;
        }
        else
        {
            AppLockHint.Text = L10n.S("Settings_AppLockHint");
            if (!_appLockToggleBusy)
            {
                AppLockToggle.IsEnabled = true;
            }
        }
    }

    private void RequireQrEveryLaunchToggle_Changed(object sender, RoutedEventArgs e)
    {
        if (!_requireQrToggleReady)
        {
            return;
        }

        AppQrLoginSettings.SetRequireQrLoginEveryLaunch(
            RequireQrEveryLaunchToggle.IsChecked == true);
    }

    private async void AppLockToggle_Changed(object sender, RoutedEventArgs e)
    {
        if (!_appLockToggleReady || _appLockToggleBusy)
        {
            return;
        }

        // Returns when the checkbox already matches the saved state, as after a programmatic
        // revert.
        bool wantEnabled = AppLockToggle.IsChecked == true;
        if (wantEnabled == AppLockSettings.Enabled)
        {
            return;
        }

        _appLockToggleBusy = true;
        AppLockToggle.IsEnabled = false;
        try
        {
            if (wantEnabled)
            {
                // Support is checked again unless it is already known to be false. If it is
                // unsupported, an alert is shown and the checkbox is reverted with the ready flag
                // cleared, so this handler does not run again.
                if (_helloSupported == false ||
                    !await AppLockVault.IsHelloSupportedAsync().ConfigureAwait(true))
                {
                    _helloSupported = false;
                    ApplyAppLockHintAndToggleState();
                    new AlertWindow(0) { Owner = this }.ShowDialog(
                        L10n.S("Settings_AppLockHelloUnavailable"));
                    _appLockToggleReady = false;
                    AppLockToggle.IsChecked = false;
                    _appLockToggleReady = true;
                    return;
                }

                _helloSupported = true;
                await AppLockVault.EnableAsync().ConfigureAwait(true);
            }
            else
            {
                await AppLockVault.DisableAsync().ConfigureAwait(true);
            }
        }
        catch (System.Exception ex)
        {
            // After any failure the checkbox is reset to the saved Enabled value, so it matches
            // AppLockSettings again.
            MobileTcpDebugLoginService.LogStatic("app lock toggle failed: " + ex.Message);
            new AlertWindow(0) { Owner = this }.ShowDialog(
                L10n.F("Settings_AppLockToggleFailedFormat", ex.Message));
            _appLockToggleReady = false;
            AppLockToggle.IsChecked = AppLockSettings.Enabled;
            _appLockToggleReady = true;
        }
        finally
        {
            // The finally block also runs after the early return for missing Hello support, so the
            // busy flag is always cleared and the enabled state recomputed.
            _appLockToggleBusy = false;
            ApplyAppLockHintAndToggleState();
        }
    }

    private void MessageAlertsToggle_Changed(object sender, RoutedEventArgs e)
    {
        if (!_notificationToggleReady)
        {
            return;
        }

        bool isOn = MessageAlertsToggle.IsChecked == true;
        AppNotificationSettings.SetAppToneOpen(isOn);
        // Only turning alerts on plays feedback; turning them off is silent.
        if (isOn)
        {
            ImMessagePromptService.PlayToggleFeedback();
        }
    }
}
