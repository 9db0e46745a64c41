/*
 * Runs a QR-code desktop login by requesting a QR ticket (up to three attempts), showing its
 * image, then polling the ticket's scene every 1.5 seconds until a token is granted, the grant
 * fails, or the code expires and a new one is fetched. One cancellation source is shared by the
 * request, poll and restart paths, so starting a new login stops the previous one, and success
 * cancels it too. Status is stored as a localization key plus arguments so the text can be rebuilt
 * in another language. Server update info may show a prompt, and a false answer from it shuts the
 * application down. Results reach the view through LoginSucceeded and LoginFailed.
 */
using System;
using System.IO;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using PigeonChat.Infrastructure;
using PigeonChat.Localization;
using PigeonChat.Models;
using PigeonChat.MobileTcp;

namespace PigeonChat.ViewModels;

public sealed partial class LoginViewModel : ViewModelBase
{
    /// <summary>
    /// Kept together with _statusArgs so RefreshLocalizedStatus can rebuild StatusText without
    /// knowing which step produced it.
    /// </summary>
    private string _statusKey = "Login_StatusIdle";

    [ObservableProperty]
    private string _statusText = L10n.S("Login_StatusIdle");

    [ObservableProperty]
    private System.Windows.Media.ImageSource? _qrImage;

    public event Action<User>? LoginSucceeded;
    public event Action<string>? LoginFailed;

    /// <summary>
    /// Replaced on every StartQrLoginAsync, so cancelling it stops request retries, the poll loop
    /// and any pending restart of the current attempt.
    /// </summary>
    private System.Threading.CancellationTokenSource? _qrLoginCts;
    /// <summary>
    /// Every poll can carry the same update info, so this key lets the prompt appear once per
    /// distinct update rather than every 1.5 seconds.
    /// </summary>
    private string? _lastPromptedUpdateKey;

    public void Cancel()
    {
        _qrLoginCts?.Cancel();
    }

    /// <summary>
    /// Only re-renders the stored key and arguments, for example after the UI language changes, and
    /// makes no network call.
    /// </summary>
    public void RefreshLocalizedStatus()
    {
        ApplyStatus(_statusKey, _statusArgs);
    }

    public async System.Threading.Tasks.Task StartQrLoginAsync()
    {
        // Cancels any running attempt first, so two poll loops never write status into the same
        // view model.
        _qrLoginCts?.Cancel();
        _qrLoginCts = new System.Threading.CancellationTokenSource();
        var cancellationToken = _qrLoginCts.Token;

        SetStatus("Login_StatusRequesting");
        QrImage = null;

        try
        {
            var ticketResult = await RequestQrCodeWithRetriesAsync(cancellationToken);
            if (ticketResult is null)
            {
                // Null means every attempt failed; the retry method has already set the failed
                // status and raised LoginFailed.
                return;
            }

            var (ticket, qrImage) = ticketResult.Value;
            if (!await ShowQrUpdateIfNeededAsync(ticket.UpdateInfo, cancellationToken))
            {
                _qrLoginCts?.Cancel();
                System.Windows.Application.Current.Shutdown();
                return;
            }

            QrImage = qrImage;
            SetStatus("Login_StatusScanPrompt");

            await PollQrLoginAsync(ticket.Scene, cancellationToken);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Cancellation is swallowed above because it is the normal way an attempt ends; any
            // other error becomes a failed status plus LoginFailed with the exception message.
            SetStatus("Login_StatusFailed");
            LoginFailed?.Invoke(L10n.F("Login_FailedFormat", ex.Message));
        }
    }

    private async System.Threading.Tasks.Task<(PcQrLoginTicket Ticket, System.Windows.Media.ImageSource QrImage)?> RequestQrCodeWithRetriesAsync(
        System.Threading.CancellationToken cancellationToken)
    {
        Exception? lastError = null;
        const int maxAttempts = 3;

        // Attempts run 1 to 3, and only retries wait 800 ms first, so the status reads the retry
        // text with (2, 3) and then (3, 3).
        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (attempt == 1)
            {
                SetStatus("Login_StatusRequesting");
            }
            else
            {
                SetStatus("Login_StatusRequestingRetry", attempt, maxAttempts);
                await System.Threading.Tasks.Task.Delay(TimeSpan.FromMilliseconds(800), cancellationToken);
            }

            try
            {
                var ticket = await PcQrLoginService.RequestQrCodeAsync(Environment.MachineName, 120, cancellationToken);
                var qrImage = DecodeQrImage(ticket.QrCodeBase64);

                MobileTcpDebugLoginService.LogStatic(
                    $"pc qr login ticket attempt={attempt}/{maxAttempts}: scene={ticket.Scene}, " +
                    $"qrContentLen={ticket.QrContent?.Length ?? 0}, expireAt={ticket.ExpireAt ?? ""}, " +
                    $"hasImage={qrImage is not null}");

                // A ticket whose image cannot be decoded is thrown as an error, so it is retried
                // just like a network failure.
                if (qrImage is null)
                {
                    throw new InvalidOperationException(L10n.S("Login_QrImageInvalid"));
                }

                return (ticket, qrImage);
            }
            catch (OperationCanceledException)
            {
                // Rethrown rather than counted as a failed attempt, so cancelling stops retries at
                // once and StartQrLoginAsync ends quietly.
                throw;
            }
            catch (Exception ex)
            {
                lastError = ex;
                MobileTcpDebugLoginService.LogStatic(
                    $"pc qr login request failed attempt={attempt}/{maxAttempts}: {ex.Message}");
            }
        }

        SetStatus("Login_StatusFailed");
        // Uses the last error's message when it is not blank, otherwise a generic fetch-failed
        // text.
        var message = string.IsNullOrWhiteSpace(lastError?.Message)
            ? L10n.S("Login_QrFetchFailed")
            : L10n.F("Login_QrFetchFailedFormat", lastError.Message);
        LoginFailed?.Invoke(message);
        return null;
    }

    private async System.Threading.Tasks.Task PollQrLoginAsync(
        string scene,
        System.Threading.CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            // The wait comes before each poll, including the first, and throws on cancellation;
            // that exception travels up to StartQrLoginAsync.
            await System.Threading.Tasks.Task.Delay(TimeSpan.FromMilliseconds(1500), cancellationToken);

            var result = await PcQrLoginService.PollAsync(scene, cancellationToken);
            MobileTcpDebugLoginService.LogStatic(
                $"pc qr login poll: scene={scene}, status={result.Status}, processing={result.Processing}, " +
                $"hasToken={!string.IsNullOrWhiteSpace(result.GrantedToken)}, hasAuthedInfo={result.AuthedInfo is not null}, " +
                $"code={result.ErrorCode ?? ""}, message={result.ErrorMessage ?? ""}");

            if (!await ShowQrUpdateIfNeededAsync(result.UpdateInfo, cancellationToken))
            {
                _qrLoginCts?.Cancel();
                System.Windows.Application.Current.Shutdown();
                return;
            }

            // A token together with authed info completes the login whatever the status string
            // says.
            if (!string.IsNullOrWhiteSpace(result.GrantedToken) && result.AuthedInfo is not null)
            {
                await CompleteQrLoginAsync(result.GrantedToken!, result.AuthedInfo);
                return;
            }

            switch (result.Status)
            {
                case "WAITING":
                    SetStatus("Login_StatusWaiting");
                    continue;
                case "CONFIRMED":
                    SetStatus(result.Processing ? "Login_StatusIssuing" : "Login_StatusLoggingIn");
                    continue;
                case "ISSUED":
                    // ISSUED completes the login only when both the token and the authed info are
                    // present; otherwise polling stops with a grant-failure status.
                    if (string.IsNullOrWhiteSpace(result.GrantedToken) || result.AuthedInfo is null)
                    {
                        SetStatus("Login_StatusGrantFailed");
                        return;
                    }
                    await CompleteQrLoginAsync(result.GrantedToken!, result.AuthedInfo);
                    return;
                case "FAILED":
                    SetStatus("Login_StatusGrantFailed");
                    return;
                case "EXPIRED":
                    SetStatus("Login_StatusExpired");
                    // Restarts without awaiting and returns at once, so this loop has ended before
                    // the restart replaces _qrLoginCts.
                    _ = RestartQrLoginAsync(cancellationToken);
                    return;
                default:
                    if (!string.IsNullOrWhiteSpace(result.ErrorMessage))
                    {
                        // Server error text is shown as is; the key is reset to idle with no
                        // arguments, so a language refresh replaces it with the idle text.
                        _statusKey = "Login_StatusIdle";
                        _statusArgs = null;
                        StatusText = result.ErrorMessage!;
                        continue;
                    }

                    // Unrecognised statuses are shown through the unknown-status text with the raw
                    // value as its argument, and polling goes on.
                    SetStatus("Login_StatusUnknown", result.Status);
                    continue;
            }
        }
    }

    private async System.Threading.Tasks.Task<bool> ShowQrUpdateIfNeededAsync(
        ClientUpdateInfo? updateInfo,
        System.Threading.CancellationToken cancellationToken)
    {
        // Missing info or no update needed lets the login continue.
        if (updateInfo?.NeedUpdate != true)
        {
            return true;
        }

        // Version code, URL and must-update flag together form the key, so a change in any of them
        // prompts again.
        var key = $"{updateInfo.UpdateVersionCode}|{updateInfo.UpdateUrl}|{updateInfo.MustUpdate}";
        if (string.Equals(_lastPromptedUpdateKey, key, StringComparison.Ordinal))
        {
            return true;
        }

        _lastPromptedUpdateKey = key;
        // The prompt's result is returned as is; the callers treat false as a reason to shut down.
        return await Views.ClientUpdatePrompt.ShowIfNeededAsync(updateInfo, cancellationToken);
    }

    private async System.Threading.Tasks.Task RestartQrLoginAsync(System.Threading.CancellationToken cancellationToken)
    {
        try
        {
            // A short pause before fetching a new code; cancellation during or after it drops the
            // restart.
            await System.Threading.Tasks.Task.Delay(TimeSpan.FromMilliseconds(500), cancellationToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }

        // StartQrLoginAsync cancels and replaces the shared source, so this token plays no part in
        // the new attempt.
        await StartQrLoginAsync();
    }

    private async System.Threading.Tasks.Task CompleteQrLoginAsync(
        string grantedToken,
        System.Text.Json.Nodes.JsonObject authedInfo)
    {
        // If the app lock cannot be unlocked below, the session is not saved, the sync services
        // are not reset and LoginSucceeded is not raised.
        MobileTcpDebugLoginSettings.ApplyAuthenticatedSession(grantedToken, authedInfo);
        try
        {
            await Infrastructure.AppLockVault.EnsureUnlockedIfEnabledAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic("app lock unlock before session save failed: " + ex.Message);
            SetStatus("AppLock_UnlockFailedFormat", ex.Message);
            return;
        }
        AppPersistedLoginSession.Save(grantedToken, authedInfo);
        ImPostLoginSyncService.Reset();
        ImLoginBootstrapNotifier.Reset();

        MobileTcpDebugLoginService.Instance.ResetForAuthenticatedSession();
        var user = BuildQrLoginUser(authedInfo);
        // Cancels the shared source once the session is set up, so no later poll or restart of
        // this attempt runs.
        _qrLoginCts?.Cancel();
        SetStatus("Login_StatusSuccess");
        LoginSucceeded?.Invoke(user);
    }

    private object[]? _statusArgs;

    private void SetStatus(string key, params object[] args)
    {
        _statusKey = key;
        // Empty arguments are stored as null so ApplyStatus uses the plain lookup instead of
        // formatting.
        _statusArgs = args is { Length: > 0 } ? args : null;
        ApplyStatus(key, _statusArgs);
    }

    private void ApplyStatus(string key, object[]? args)
    {
        StatusText = args is { Length: > 0 } ? L10n.F(key, args) : L10n.S(key);
    }

    private static User BuildQrLoginUser(System.Text.Json.Nodes.JsonObject authedInfo)
    {
        // Name falls back from nickname to what_s_up to uid to "User"; with only uid "42" present
        // the name is "42". Phone always takes uid, or empty.
        string name = authedInfo.GetString("nickname")
            ?? authedInfo.GetString("what_s_up")
            ?? authedInfo.GetString("uid")
            ?? "User";
        string phone = authedInfo.GetString("uid") ?? string.Empty;
        var avatarUrl = authedInfo.GetString("userIcon");

        System.Windows.Media.ImageSource? avatar = null;
        if (!string.IsNullOrWhiteSpace(avatarUrl))
        {
            try
            {
                // Any failure building the avatar leaves it null instead of failing the login.
                avatar = new System.Windows.Media.Imaging.BitmapImage(new Uri(avatarUrl, UriKind.RelativeOrAbsolute));
            }
            catch { }
        }

        return new User { Name = name, Phone = phone, Avatar = avatar };
    }

    private static System.Windows.Media.ImageSource? DecodeQrImage(string? qrCodeBase64)
    {
        if (string.IsNullOrWhiteSpace(qrCodeBase64))
        {
            return null;
        }

        try
        {
            var base64 = qrCodeBase64;
            // A data URL prefix is cut at the first comma, so "data:image/png;base64,AAAA" becomes
            // "AAAA"; plain base64 is used unchanged.
            var commaIndex = base64.IndexOf(',');
            if (base64.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && commaIndex > 0)
            {
                base64 = base64[(commaIndex + 1)..];
            }

            var bytes = Convert.FromBase64String(base64);
            using var ms = new MemoryStream(bytes);
            var image = new System.Windows.Media.Imaging.BitmapImage();
            image.BeginInit();
            // OnLoad reads the whole stream during EndInit, so disposing the MemoryStream
            // afterwards is fine, and Freeze lets the image be used from other threads. Any
            // failure returns null, which the caller counts as a failed attempt.
            image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            image.StreamSource = ms;
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch
        {
            return null;
        }
    }
}
