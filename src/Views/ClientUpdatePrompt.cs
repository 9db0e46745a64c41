/*
 * Shows the new-version notice and reports whether the app may keep running. ShowIfNeededAsync
 * answers true at once when no update is needed. Otherwise it runs Show on the WPF dispatcher,
 * calling it directly when already on that thread. Show opens the download link through
 * OpenUpdateUrl, where a failure to start the browser is only logged and does not change the
 * answer.
 */
using System.Diagnostics;
using System.Windows;
using PigeonChat.Localization;
using PigeonChat.MobileTcp;

namespace PigeonChat.Views;

/// <summary>
/// 新版本提示：可选更新由用户决定；强制更新只给出下载入口，返回 false 让调用方退出程序。
/// </summary>
public static class ClientUpdatePrompt
{
    /// <summary>
    /// True means the app may go on. A forced update always returns false, whatever the user
    /// clicks, so the old version never keeps running.
    /// </summary>
    public static Task<bool> ShowIfNeededAsync(ClientUpdateInfo? updateInfo, CancellationToken cancellationToken = default)
    {
        // A null info object and a NeedUpdate of false or null all mean no prompt and a true
        // answer.
        if (updateInfo?.NeedUpdate != true)
            return Task.FromResult(true);

        // Cancellation is checked only here, before anything is shown; a message box that is
        // already open is not closed by the token.
        cancellationToken.ThrowIfCancellationRequested();
        var dispatcher = Application.Current?.Dispatcher;
        // With no running WPF application there is no dispatcher, and Show runs on the calling
        // thread.
        if (dispatcher == null || dispatcher.CheckAccess())
            return Task.FromResult(Show(updateInfo));

        return dispatcher.InvokeAsync(() => Show(updateInfo)).Task;
    }

    private static bool Show(ClientUpdateInfo updateInfo)
    {
        // A missing version or content is formatted as empty text rather than failing the format
        // call.
        var version = updateInfo.UpdateVersionCode ?? string.Empty;
        var content = updateInfo.UpdateContent ?? string.Empty;
        var title = L10n.S("Update_Title");

        if (updateInfo.MustUpdate)
        {
            MessageBox.Show(
                L10n.F("Update_ForcedMessageFormat", version, content),
                title,
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            OpenUpdateUrl(updateInfo.UpdateUrl);
            return false;
        }

        var answer = MessageBox.Show(
            L10n.F("Update_OptionalMessageFormat", version, content),
            title,
            MessageBoxButton.YesNo,
            MessageBoxImage.Information);
        if (answer == MessageBoxResult.Yes)
            OpenUpdateUrl(updateInfo.UpdateUrl);

        return true;
    }

    private static void OpenUpdateUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return;

        try
        {
            // UseShellExecute lets the shell hand the URL to its default handler instead of
            // treating it as a program path.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic("open update url failed: " + ex.Message);
        }
    }
}
