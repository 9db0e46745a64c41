/*
 * Shows the account's login sessions and ends other sessions after confirmation.
 * LoadLoginDevicesAsync resets the panel to a loading state and fetches the list from
 * ImLoginDeviceService. It hands successful results to ApplyLoginDevicesResult, which fills the
 * current-device card and binds the other devices as LoginDeviceRow items. That bound row list
 * also supplies the names for terminate-all and the rows that are relabeled on a language change.
 * Terminating goes through KickLoginDevicesAsync, which reloads the list on success.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using PigeonChat.Localization;
using ServiceLoginDeviceListResult = PigeonChat.MobileTcp.ImLoginDeviceService.LoginDeviceListResult;
using ServiceLoginDeviceInfo = PigeonChat.MobileTcp.ImLoginDeviceService.LoginDeviceInfo;

namespace PigeonChat.Views;

public partial class SettingsWindow
{
    private async Task LoadLoginDevicesAsync()
    {
        // Each call takes a new generation number, so after the await a slow earlier response
        // cannot overwrite a newer one. For example, if calls 3 and 4 overlap, the counter is 4
        // when call 3 returns, and call 3 leaves the UI alone.
        int generation = ++_loginDevicesLoadGeneration;
        LoginDevicesStatusText.Text = L10n.S("Settings_DevicesLoading");
        // Everything is hidden and terminate-all is disabled while loading, so stale rows cannot
        // be acted on.
        LoginDevicesCurrentCard.Visibility = Visibility.Collapsed;
        LoginDevicesOthersCard.Visibility = Visibility.Collapsed;
        LoginDevicesOtherList.ItemsSource = null;
        LoginDevicesEmptyOthersText.Visibility = Visibility.Collapsed;
        TerminateAllDevicesButton.Visibility = Visibility.Collapsed;
        TerminateAllDevicesButton.IsEnabled = false;

        ServiceLoginDeviceListResult result = await PigeonChat.MobileTcp.ImLoginDeviceService.LoadAsync();
        if (generation != _loginDevicesLoadGeneration)
        {
            return;
        }

        // On failure the cards stay collapsed and only the status text reports the error.
        if (!result.Success)
        {
            LoginDevicesStatusText.Text = L10n.S("Settings_DevicesLoadFailed");
            return;
        }

        LoginDevicesStatusText.Text = string.Empty;
        ApplyLoginDevicesResult(result);
    }

    private void ApplyLoginDevicesResult(ServiceLoginDeviceListResult result)
    {
        if (result.Current != null)
        {
            LoginDevicesCurrentCard.Visibility = Visibility.Visible;
            LoginDevicesCurrentName.Text = result.Current.DeviceName;
            LoginDevicesCurrentSystem.Text = result.Current.SystemInfo;
            LoginDevicesCurrentIp.Text = result.Current.LoginIp;
        }
        else
        {
            LoginDevicesCurrentCard.Visibility = Visibility.Collapsed;
            LoginDevicesCurrentName.Text = string.Empty;
            LoginDevicesCurrentSystem.Text = string.Empty;
            LoginDevicesCurrentIp.Text = string.Empty;
        }

        string terminateLabel = L10n.S("Settings_DevicesTerminateSession");
        // DeviceName is what terminate-all collects as the kick key. The same session label string
        // is copied into every row.
        var rows = result.Others
            .Select(device => new LoginDeviceRow
            {
                DeviceName = device.DeviceName,
                DisplayName = device.DeviceName,
                SystemInfo = device.SystemInfo,
                IpText = device.LoginIp,
                TerminateLabel = terminateLabel
            })
            .ToList();
        LoginDevicesOtherList.ItemsSource = rows;

        // An empty Others list shows the empty text and hides and disables terminate-all.
        bool hasOthers = rows.Count > 0;
        LoginDevicesOthersCard.Visibility = hasOthers ? Visibility.Visible : Visibility.Collapsed;
        LoginDevicesEmptyOthersText.Visibility = hasOthers ? Visibility.Collapsed : Visibility.Visible;
        TerminateAllDevicesButton.Visibility = hasOthers ? Visibility.Visible : Visibility.Collapsed;
        TerminateAllDevicesButton.IsEnabled = hasOthers;
        TerminateAllDevicesButton.Content = L10n.S("Settings_DevicesTerminateAll");
    }

    private void RefreshLoginDevicesLocalizedLabels()
    {
        // Nothing to relabel before the first successful load, while ItemsSource is still null.
        if (LoginDevicesOtherList.ItemsSource is not System.Collections.IEnumerable enumerable)
        {
            return;
        }

        string terminateLabel = L10n.S("Settings_DevicesTerminateSession");
        // New row objects are built and rebound because LoginDeviceRow raises no change
        // notification, so editing TerminateLabel in place would not re-render.
        var rows = enumerable
            .OfType<LoginDeviceRow>()
            .Select(row => new LoginDeviceRow
            {
                DeviceName = row.DeviceName,
                DisplayName = row.DisplayName,
                SystemInfo = row.SystemInfo,
                IpText = row.IpText,
                TerminateLabel = terminateLabel
            })
            .ToList();
        LoginDevicesOtherList.ItemsSource = rows;
        if (TerminateAllDevicesButton.Visibility == Visibility.Visible)
        {
            TerminateAllDevicesButton.Content = L10n.S("Settings_DevicesTerminateAll");
        }
    }

    private void TerminateSingleDeviceButton_Click(object sender, RoutedEventArgs e)
    {
        // The device name comes from the clicked button's Tag; a missing, non-string or blank Tag
        // does nothing.
        if (sender is not System.Windows.Controls.Button button
            || button.Tag is not string deviceName
            || string.IsNullOrWhiteSpace(deviceName))
        {
            return;
        }

        AlertWindow confirmWindow = new AlertWindow(1);
        bool confirmed = false;
        // confirmed becomes true only if ConfirmationButtonClicked fires before ShowDialog
        // returns; closing the dialog any other way cancels.
        confirmWindow.ConfirmationButtonClicked += (_, _) => { confirmed = true; };
        confirmWindow.ShowDialog(L10n.S("Settings_DevicesTerminateSingleConfirm"));
        if (!confirmed)
        {
            return;
        }

        _ = KickLoginDevicesAsync(deviceName);
    }

    private void TerminateAllDevicesButton_Click(object sender, RoutedEventArgs e)
    {
        if (LoginDevicesOtherList.ItemsSource is not System.Collections.IEnumerable enumerable)
        {
            return;
        }

        // Collects the names of every listed device, skips blanks, and sends them as one
        // comma-separated string; for example, rows "A" and "B" become "A,B".
        var names = enumerable
            .OfType<LoginDeviceRow>()
            .Select(row => row.DeviceName)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .ToList();
        if (names.Count == 0)
        {
            return;
        }

        AlertWindow confirmWindow = new AlertWindow(1);
        bool confirmed = false;
        confirmWindow.ConfirmationButtonClicked += (_, _) => { confirmed = true; };
        confirmWindow.ShowDialog(L10n.S("Settings_DevicesTerminateAllConfirm"));
        if (!confirmed)
        {
            return;
        }

        _ = KickLoginDevicesAsync(string.Join(",", names));
    }

    private async Task KickLoginDevicesAsync(string deviceNames)
    {
        // Terminate-all stays disabled during the request; a failure re-enables it and shows an
        // alert, while a success reloads the list, which sets the button state again.
        TerminateAllDevicesButton.IsEnabled = false;
        LoginDevicesStatusText.Text = L10n.S("Settings_DevicesTerminating");
        bool ok = await PigeonChat.MobileTcp.ImLoginDeviceService.KickAsync(deviceNames);
        if (!ok)
        {
            LoginDevicesStatusText.Text = L10n.S("Settings_DevicesTerminateFailed");
            TerminateAllDevicesButton.IsEnabled = true;
            new AlertWindow(0).ShowDialog(L10n.S("Settings_DevicesTerminateFailed"));
            return;
        }

        LoginDevicesStatusText.Text = L10n.S("Settings_DevicesTerminateSuccess");
        // The reload replaces the success text with the loading text and clears it once the list
        // arrives.
        await LoadLoginDevicesAsync();
    }

    /// <summary>
    /// Bound row for one other device; only TerminateLabel is settable, the other values are fixed
    /// when the row is created.
    /// </summary>
    private sealed class LoginDeviceRow
    {
        public string DeviceName { get; init; } = string.Empty;

        public string DisplayName { get; init; } = string.Empty;

        public string SystemInfo { get; init; } = string.Empty;

        public string IpText { get; init; } = string.Empty;

        public string TerminateLabel { get; set; } = string.Empty;
    }
}
