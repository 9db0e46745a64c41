/*
 * Drives the storage page, page navigation and the about links. RefreshStorageSummary reads the
 * account's local storage info and binds its non-empty categories. Clearing runs
 * LocalStorageService.ClearAllStorage on a worker thread and then updates the UI on the
 * dispatcher. NavList_SelectionChanged shows the page named by the selected item's Tag and reloads
 * that page's data each time it is opened. External links and the storage folder are opened
 * through the shell.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using PigeonChat.Localization;
using PigeonChat.LocalDb;
using PigeonChat.MobileTcp;

namespace PigeonChat.Views;

public partial class SettingsWindow
{
    private void RefreshStorageSummary()
    {
        LocalStorageInfo? info = LocalStorageService.GetStorageInfo(_accountUid);
        StorageUsageText.Text = L10n.F(
            "Settings_UsedSpace",
            LocalStorageService.FormatSize(info.TotalBytes));
        StoragePathText.Text = info.RootDirectory;
        // Zero-byte categories are left out; when none remain, a single row with the no-cache text
        // and "0 B" is shown, so the list is never empty.
        var rows = info.Categories
            .Where(category => category.Bytes > 0)
            .Select(category => new StorageCategoryRow
            {
                Name = category.Name,
                SizeText = LocalStorageService.FormatSize(category.Bytes)
            })
            .ToList();
        if (rows.Count == 0)
        {
            rows.Add(new StorageCategoryRow
            {
                Name = L10n.S("Settings_NoLocalCache"),
                SizeText = "0 B"
            });
        }

        StorageCategoryList.ItemsSource = rows;
    }

    private void NavList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (NavList.SelectedItem is not System.Windows.Controls.ListBoxItem item)
        {
            return;
        }

        string? content = item.Tag as string;
        // An item without a string Tag, or the general header, leaves the current page shown.
        if (content == null || content == "GeneralHeader")
        {
            return;
        }

        // Each page is visible only when its name equals the Tag, so an unrecognized Tag hides
        // every page.
        AccountPage.Visibility = content == "Account"
            ? Visibility.Visible
            : Visibility.Collapsed;
        LoginDevicesPage.Visibility = content == "LoginDevices"
            ? Visibility.Visible
            : Visibility.Collapsed;
        LanguagePage.Visibility = content == "Language" ? Visibility.Visible : Visibility.Collapsed;
        ColorModePage.Visibility = content == "ColorMode" ? Visibility.Visible : Visibility.Collapsed;
        StoragePage.Visibility = content == "Storage" ? Visibility.Visible : Visibility.Collapsed;
        ShortcutsPage.Visibility = content == "Shortcuts" ? Visibility.Visible : Visibility.Collapsed;
        NotificationsPage.Visibility = content == "Notifications" ? Visibility.Visible : Visibility.Collapsed;
        SecurityPage.Visibility = content == "Security" ? Visibility.Visible : Visibility.Collapsed;
        PluginsPage.Visibility = content == "Plugins" ? Visibility.Visible : Visibility.Collapsed;
        AboutPage.Visibility = content == "About" ? Visibility.Visible : Visibility.Collapsed;

        // Storage, devices and account data are reloaded on every visit, so they reflect changes
        // made since the last visit.
        if (content == "Storage")
        {
            RefreshStorageSummary();
        }
        else if (content == "LoginDevices")
        {
            _ = LoadLoginDevicesAsync();
        }
        else if (content == "Account")
        {
            _ = LoadAccountProfileAsync();
        }
    }

    private void ClearStorageButton_Click(object sender, RoutedEventArgs e)
    {
        AlertWindow confirmWindow = new AlertWindow(1);
        bool confirmed = false;
        confirmWindow.ConfirmationButtonClicked += (_, _) => { confirmed = true; };
        confirmWindow.ShowDialog(L10n.S("Settings_ClearStorageConfirm"));
        if (!confirmed)
        {
            return;
        }

        // The button is disabled and relabeled before the async work starts, so a second clear
        // cannot begin.
        ClearStorageButton.IsEnabled = false;
        ClearStorageButton.Content = L10n.S("Settings_Clearing");
        _ = ClearStorageAsync();
    }

    private async Task ClearStorageAsync()
    {
        // The clear runs on the thread pool to keep the UI responsive; its results come back
        // through the dispatcher.
        LocalStorageClearResult result = await Task.Run(() =>
            LocalStorageService.ClearAllStorage(_accountUid));
        await Dispatcher.InvokeAsync(() =>
        {
            ClearStorageButton.IsEnabled = true;
            ClearStorageButton.Content = L10n.S("Settings_ClearStorage");
            if (!result.Success)
            {
                // The service's own error message is shown in preference to the generic failure
                // text.
                new AlertWindow(0).ShowDialog(
                    result.ErrorMessage ?? L10n.S("Settings_ClearStorageFailed"));
                return;
            }

            RefreshStorageSummary();
            // Raised after the list is refreshed and before the summary alert with the deleted
            // message and file counts.
            StorageCleared?.Invoke(this, EventArgs.Empty);
            new AlertWindow(0).ShowDialog(
                L10n.F(
                    "Settings_ClearStorageDone",
                    result.DeletedMessageCount,
                    result.DeletedFileCount));
        });
    }

    private void OpenStorageFolderButton_Click(object sender, RoutedEventArgs e)
    {
        string root = LocalStorageService.RootDirectory;
        // Creates the folder first so the shell has an existing folder to open.
        Directory.CreateDirectory(root);
        // UseShellExecute passes the path to the shell, which opens it as a folder.
        Process.Start(new ProcessStartInfo
        {
            FileName = root,
            UseShellExecute = true
        });
    }

    private void AboutWebsiteLink_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Marking the event handled keeps ancestor elements from also acting on this click.
        e.Handled = true;
        TryOpenExternalUri(AboutWebsiteUrl);
    }

    private void AboutEmailLink_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        e.Handled = true;
        TryOpenExternalUri("mailto:" + AboutContactEmail);
    }

    private static void TryOpenExternalUri(string uri)
    {
        // Failures, such as no handler registered for the link, are logged and ignored.
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = uri,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic("open about link failed: " + ex.Message);
        }
    }

    private sealed class StorageCategoryRow
    {
        public string Name { get; init; } = string.Empty;

        public string SizeText { get; init; } = string.Empty;
    }
}
