/*
 * Shows a short-video chat message as a bubble with its thumbnail, its upload or download
 * progress, and a player that opens on click. A DataContext change resets all state, bumps a
 * generation counter and starts LoadThumbAsync, which discards its own results once the counter or
 * the bound message changes. Upload progress arrives through Message property changes and
 * VideoTransferPauseHub session events; both are marshalled to the dispatcher and handled by
 * SyncTransferUiFromMessage. A local download runs in ResolveVideoPathAsync, and the action button
 * pauses or resumes it through the shared _downloading, _downloadPaused, _downloadCts and
 * _downloadResumeTcs fields. Static events are subscribed on Loaded and removed on Unloaded, which
 * also cancels any download and detaches the message.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;
using PigeonChat.LocalDb;
using PigeonChat.Models;
using PigeonChat.MobileTcp;
using PigeonChat.MobileTcp.Models;
using PigeonChat.Utils;

namespace PigeonChat.UserControls
{
    public partial class VideoBubble : UserControl
    {
        /// <summary>
        /// Number of passes LoadThumbAsync makes; every pass after the first forces a re-download,
        /// with waits of 350 ms and then 700 ms between passes.
        /// </summary>
        private const int MaxThumbLoadAttempts = 3;
        /// <summary>
        /// Set while a LoadThumbAsync call is running, so a second call returns at once. Only the
        /// call whose generation still matches clears it; code that bumps the generation clears it
        /// itself.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Bumped whenever the thumbnail must be reloaded. Each load keeps the value it started
        /// with and stops once the field moves on, so a stale load never shows its image.
        /// </summary>
        private int _thumbLoadGeneration;
        /// <summary>
        /// Blocks re-entry into OpenVideoOrDownloadAsync while a path is being resolved or the
        /// player is opening.
        /// </summary>
        private bool _playing;
        /// <summary>
        /// True from ShowDownloadProgress until the download loop ends or progress is reset. While
        /// it is set, transfer updates go to UpdateDownloadOverlay instead of the message's upload
        /// state.
        /// </summary>
        private bool _downloading;
        /// <summary>
        /// Set by a pause click before the token is cancelled. The download loop reads it to choose
        /// between waiting for resume and giving up.
        /// </summary>
        private bool _downloadPaused;
        /// <summary>
        /// The download key, "dl:" plus the fingerprint or file name. It is passed to the download
        /// and to VideoTransferPauseHub.TryPause, and hub events that match it refresh the download
        /// overlay.
        /// </summary>
        private string? _downloadSessionKey;
        /// <summary>
        /// Token source of the current download pass. Cancelling it either pauses the download or
        /// aborts it, depending on _downloadPaused.
        /// </summary>
        private CancellationTokenSource? _downloadCts;
        /// <summary>
        /// Awaited by the download loop while paused. A result of true resumes the download and
        /// false abandons it.
        /// </summary>
        private TaskCompletionSource<bool>? _downloadResumeTcs;
        /// <summary>
        /// The message whose PropertyChanged is subscribed, kept so it can be unsubscribed later.
        /// </summary>
        private Message? _boundMessage;

        public VideoBubble()
        {
            InitializeComponent();
            RoundedClipHelper.Attach(this.RootBorder);

            DataContextChanged += VideoBubble_DataContextChanged;
            Loaded += (_, _) =>
            {
                // Static events hold a reference to this bubble, so they are only subscribed while
                // it is loaded and are removed again in Unloaded.
                VideoTransferPauseHub.SessionChanged += OnTransferSessionChanged;
                NetworkAvailabilityMonitor.NetworkBecameUnavailable += OnNetworkBecameUnavailable;
                NetworkAvailabilityMonitor.NetworkBecameAvailable += OnNetworkBecameAvailable;
                // Unloaded detaches the message without changing DataContext, so
                // DataContextChanged will not fire when the control is loaded again; the message
                // is re-attached here instead.
                if (_boundMessage == null && DataContext is Message loadedMessage)
                {
                    AttachMessage(loadedMessage);
                }
                ReconcileAndRefreshLocalState();
            };
            Unloaded += (_, _) =>
            {
                VideoTransferPauseHub.SessionChanged -= OnTransferSessionChanged;
                NetworkAvailabilityMonitor.NetworkBecameUnavailable -= OnNetworkBecameUnavailable;
                NetworkAvailabilityMonitor.NetworkBecameAvailable -= OnNetworkBecameAvailable;
                // Cancelling also completes a pending resume with false, so a paused download loop
                // ends rather than waiting forever.
                CancelDownloadForContextSwitch();
                DetachMessage();
            };
        }

        private void VideoBubble_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Detach first so late property changes on the previous message no longer reach this
            // bubble.
            DetachMessage();
            // Cleared so the new load below is not blocked by an old one still running; the old
            // load stops at its next generation check.
            _loading = false;
            _downloading = false;
            _downloadPaused = false;
            _downloadSessionKey = null;
            // _downloadPaused is false by now, so the cancellation is treated as an abort rather
            // than a pause.
            CancelDownloadForContextSwitch();
            // Invalidates every thumbnail load started for the previous context.
            _thumbLoadGeneration++;
            ResetDownloadProgress();

            RootBorder.Background = Brushes.Transparent;
            ShowThumbLoadingUi();
            ThumbImage.Source = null;
            PendingDownloadBadge.Visibility = Visibility.Collapsed;
            SpeedBadge.Visibility = Visibility.Collapsed;
            SpeedText.Text = string.Empty;
            ClearTopLeftInfo();

            if (DataContext is Message message)
            {
                AttachMessage(message);
                ApplyDisplaySize(message.VideoWidth, message.VideoHeight);
                ReconcileAndRefreshLocalState();
                // Restores upload progress at once when a recycled bubble gets a message that is
                // already transferring.
                SyncTransferUiFromMessage(message);
            }
            else
            {
                // With no message, the bubble falls back to the 400 by 400 default size.
                ApplyDisplaySize(0, 0);
            }

            // Fire-and-forget; LoadThumbAsync catches and logs its own failures.
            _ = LoadThumbAsync(_thumbLoadGeneration);
        }

        private void AttachMessage(Message message)
        {
            _boundMessage = message;
            message.PropertyChanged += Message_PropertyChanged;
        }

        private void DetachMessage()
        {
            if (_boundMessage != null)
            {
                _boundMessage.PropertyChanged -= Message_PropertyChanged;
                _boundMessage = null;
            }
        }

        private void Message_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (sender is not Message message)
            {
                return;
            }

            // Only transfer-related properties are handled here. The event may be raised off the
            // UI thread, so the work is posted to the dispatcher before any control is touched.
            if (e.PropertyName is nameof(Message.IsVideoTransferring)
                or nameof(Message.VideoTransferPercent)
                or nameof(Message.VideoTransferSpeedText)
                or nameof(Message.VideoFileLength)
                or nameof(Message.IsVideoUploadPaused))
            {
                if (!Dispatcher.CheckAccess())
                {
                    Dispatcher.BeginInvoke(() => SyncTransferUiFromMessage(message));
                    return;
                }

                SyncTransferUiFromMessage(message);
                return;
            }

            // A new thumbnail path restarts loading with a fresh generation, and _loading is
            // cleared so a running load does not block the new one.
            if (e.PropertyName == nameof(Message.VideoThumbLocalPath))
            {
                if (!Dispatcher.CheckAccess())
                {
                    Dispatcher.BeginInvoke(() =>
                    {
                        _loading = false;
                        _thumbLoadGeneration++;
                        ShowThumbLoadingUi();
                        _ = LoadThumbAsync(_thumbLoadGeneration);
                    });
                    return;
                }

                _loading = false;
                _thumbLoadGeneration++;
                ShowThumbLoadingUi();
                _ = LoadThumbAsync(_thumbLoadGeneration);
            }
        }

        private void OnTransferSessionChanged(string sessionKey)
        {
            // Hub events can come from any thread. The key is checked first against the active
            // download and then against the message fingerprint, which identifies its upload; both
            // comparisons ignore case.
            Dispatcher.BeginInvoke(() =>
            {
                if (DataContext is not Message message)
                {
                    return;
                }

                if (_downloading && string.Equals(_downloadSessionKey, sessionKey, StringComparison.OrdinalIgnoreCase))
                {
                    UpdateDownloadOverlay();
                    return;
                }

                if (string.Equals(message.FingerPrint, sessionKey, StringComparison.OrdinalIgnoreCase))
                {
                    SyncTransferUiFromMessage(message);
                }
            });
        }

        private void SyncTransferUiFromMessage(Message message)
        {
            // An active local download owns the overlay, so upload state is ignored until it
            // finishes.
            if (_downloading)
            {
                UpdateDownloadOverlay();
                return;
            }

            // When no upload is running, progress is cleared, and the thumbnail is reloaded if it
            // is not visible and no load is in progress. A failure already on screen is left
            // alone, so there is no endless retry.
            if (!message.IsVideoTransferring)
            {
                ResetDownloadProgress();
                ReconcileAndRefreshLocalState();
                if (!_loading && ThumbImage.Visibility != Visibility.Visible && !_downloading)
                {
                    if (FailedText.Visibility == Visibility.Visible)
                    {
                        return;
                    }

                    _thumbLoadGeneration++;
                    _ = LoadThumbAsync(_thumbLoadGeneration);
                }
                return;
            }

            DownloadProgress.Visibility = Visibility.Visible;
            // The bar is indeterminate only when both percent and length are zero or less. For
            // example, percent 0 with a known length gives a determinate bar at 0.
            DownloadProgress.IsIndeterminate = message.VideoTransferPercent <= 0 && message.VideoFileLength <= 0;
            if (message.VideoTransferPercent > 0 || message.VideoFileLength > 0)
            {
                DownloadProgress.IsIndeterminate = false;
                DownloadProgress.Value = message.VideoTransferPercent;
            }

            // A paused upload shows the zero-rate text instead of the last reported speed.
            if (message.IsVideoUploadPaused)
            {
                SpeedText.Text = FileMeta.FormatFileSize(0) + "/s";
            }
            else
            {
                SpeedText.Text = string.IsNullOrWhiteSpace(message.VideoTransferSpeedText)
                    ? FileMeta.FormatFileSize(0) + "/s"
                    : message.VideoTransferSpeedText;
            }

            SpeedBadge.Visibility = Visibility.Visible;
            PendingDownloadBadge.Visibility = Visibility.Collapsed;
            PlayIcon.Visibility = Visibility.Collapsed;
            UpdateUploadOverlay(message);
            RefreshTopLeftInfo(false, message, forceShowSize: true);
        }

        /// <summary>
        /// Chooses the upload control. A paused upload gets a resume button, an upload the hub can
        /// control gets a pause button, and otherwise a spinner shows until the percent reaches
        /// 100.
        /// </summary>
        private void UpdateUploadOverlay(Message message)
        {
            if (!message.IsVideoTransferring)
            {
                TransferActionButton.Visibility = Visibility.Collapsed;
                return;
            }

            // IsActive tells whether the hub has a session under this fingerprint that can be
            // paused.
            var canControl = VideoTransferPauseHub.IsActive(message.FingerPrint);
            if (message.IsVideoUploadPaused)
            {
                LoadingSpinner.Visibility = Visibility.Collapsed;
                TransferActionIcon.Kind = PackIconKind.PlayCircle;
                TransferActionButton.ToolTip = Localization.L10n.S("VideoBubble_ResumeUpload");
                TransferActionButton.Visibility = Visibility.Visible;
                return;
            }

            if (canControl)
            {
                LoadingSpinner.Visibility = Visibility.Collapsed;
                TransferActionIcon.Kind = PackIconKind.PauseCircle;
                TransferActionButton.ToolTip = Localization.L10n.S("VideoBubble_PauseUpload");
                TransferActionButton.Visibility = Visibility.Visible;
                return;
            }

            TransferActionButton.Visibility = Visibility.Collapsed;
            // At 100 percent the spinner gives way to the play icon, but only if a thumbnail or
            // the failed background is already showing.
            if (message.VideoTransferPercent >= 100)
            {
                HideSpinnerShowPlayIfReady();
            }
            else
            {
                FailedText.Visibility = Visibility.Collapsed;
                LoadingSpinner.Visibility = Visibility.Visible;
                PlayIcon.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Draws the local-download overlay: a resume button while paused, a pause button while
        /// running, and the zero-rate speed text while paused.
        /// </summary>
        private void UpdateDownloadOverlay()
        {
            if (!_downloading)
            {
                return;
            }

            PlayIcon.Visibility = Visibility.Collapsed;
            PendingDownloadBadge.Visibility = Visibility.Collapsed;
            FailedText.Visibility = Visibility.Collapsed;

            if (_downloadPaused)
            {
                LoadingSpinner.Visibility = Visibility.Collapsed;
                TransferActionIcon.Kind = PackIconKind.Download;
                TransferActionButton.ToolTip = Localization.L10n.S("VideoBubble_ResumeDownload");
                TransferActionButton.Visibility = Visibility.Visible;
                SpeedText.Text = FileMeta.FormatFileSize(0) + "/s";
                SpeedBadge.Visibility = Visibility.Visible;
                return;
            }

            LoadingSpinner.Visibility = Visibility.Collapsed;
            TransferActionIcon.Kind = PackIconKind.PauseCircle;
            TransferActionButton.ToolTip = Localization.L10n.S("VideoBubble_PauseDownload");
            TransferActionButton.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Click precedence: first pause or resume an active download, then restart a partially
        /// downloaded file, and only then pause or resume the upload through the hub.
        /// </summary>
        private void TransferActionButton_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (DataContext is not Message message)
            {
                return;
            }

            if (_downloading)
            {
                if (_downloadPaused)
                {
                    _downloadPaused = false;
                    // The resume continues the download loop, which starts a new pass with a new
                    // token source.
                    _downloadResumeTcs?.TrySetResult(true);
                    UpdateDownloadOverlay();
                }
                else
                {
                    // The flag is set before Cancel because the catch filters in
                    // ResolveVideoPathAsync read it when the cancellation surfaces; set later, the
                    // cancellation would count as an abort.
                    _downloadPaused = true;
                    try
                    {
                        _downloadCts?.Cancel();
                    }
                    catch
                    {
                        // ignore
                    }

                    VideoTransferPauseHub.TryPause(_downloadSessionKey);
                    UpdateDownloadOverlay();
                }
                return;
            }

            // A partial file on disk means an earlier download stopped, so the download is
            // restarted through the normal open path.
            if (ImShortVideoService.TryGetPartialDownloadProgress(
                    message.VideoFileName,
                    message.VideoFileLength,
                    out _,
                    out _))
            {
                _ = OpenVideoOrDownloadAsync(message);
                return;
            }

            var fingerPrint = message.FingerPrint;
            if (string.IsNullOrWhiteSpace(fingerPrint))
            {
                return;
            }

            if (message.IsVideoUploadPaused)
            {
                // The message flag changes only when the hub accepts the request, so the button
                // never gets ahead of the real transfer state.
                if (VideoTransferPauseHub.TryResume(fingerPrint))
                {
                    message.IsVideoUploadPaused = false;
                    SyncTransferUiFromMessage(message);
                }
            }
            else if (VideoTransferPauseHub.TryPause(fingerPrint))
            {
                message.IsVideoUploadPaused = true;
                SyncTransferUiFromMessage(message);
            }
        }

        /// <summary>
        /// Stops any download for good. The paused flag is cleared first so a pending resume
        /// completes with false and any cancellation passes the pause filters and ends the download
        /// loop.
        /// </summary>
        private void CancelDownloadForContextSwitch()
        {
            _downloadPaused = false;
            _downloadResumeTcs?.TrySetResult(false);
            _downloadResumeTcs = null;
            try
            {
                _downloadCts?.Cancel();
            }
            catch
            {
                // ignore
            }

            _downloadCts = null;
        }

        /// <summary>
        /// Recomputes the badges from the message and the local cache. An active upload or download
        /// only refreshes the size and duration badges; otherwise the cache decides whether a
        /// partial download, a pending download or a ready video is shown.
        /// </summary>
        private void ReconcileAndRefreshLocalState()
        {
            if (DataContext is not Message message)
            {
                PendingDownloadBadge.Visibility = Visibility.Collapsed;
                if (!_downloading)
                {
                    SpeedBadge.Visibility = Visibility.Collapsed;
                    SpeedText.Text = string.Empty;
                }
                RefreshTopLeftInfo(false, null, forceShowSize: false);
                return;
            }

            if (message.IsVideoTransferring || _downloading)
            {
                RefreshTopLeftInfo(_downloading, message, forceShowSize: true);
                if (message.IsVideoTransferring)
                {
                    PendingDownloadBadge.Visibility = Visibility.Collapsed;
                }
                return;
            }

            // ReconcileLocalVideoPath returns null when no usable local copy exists, which is what
            // marks the video as pending download.
            var localPath = ImShortVideoService.ReconcileLocalVideoPath(message);
            var pendingDownload = localPath == null;
            // A partial download takes precedence over the pending badge and shows a resume button
            // instead.
            if (TryShowPartialDownloadProgress(message))
            {
                PendingDownloadBadge.Visibility = Visibility.Collapsed;
                SpeedBadge.Visibility = Visibility.Collapsed;
                SpeedText.Text = string.Empty;
                RefreshTopLeftInfo(pendingDownload: true, message, forceShowSize: true);
                return;
            }

            PendingDownloadBadge.Visibility = pendingDownload ? Visibility.Visible : Visibility.Collapsed;

            if (!message.IsVideoTransferring)
            {
                DownloadProgress.Visibility = Visibility.Collapsed;
                DownloadProgress.Value = 0;
                DownloadProgress.IsIndeterminate = false;
            }

            SpeedBadge.Visibility = Visibility.Collapsed;
            SpeedText.Text = string.Empty;
            RefreshTopLeftInfo(pendingDownload, message, forceShowSize: false);
        }

        /// <summary>
        /// Shows a stalled partial download as a resume button with its progress. It returns false
        /// during an active download or upload, or when the cache has no partial file.
        /// </summary>
        private bool TryShowPartialDownloadProgress(Message message)
        {
            if (_downloading || message.IsVideoTransferring)
            {
                return false;
            }

            if (!ImShortVideoService.TryGetPartialDownloadProgress(
                    message.VideoFileName,
                    message.VideoFileLength,
                    out _,
                    out var percent))
            {
                return false;
            }

            DownloadProgress.Visibility = Visibility.Visible;
            // Without a known total length the percent means nothing, so the bar is made
            // indeterminate.
            if (message.VideoFileLength > 0)
            {
                DownloadProgress.IsIndeterminate = false;
                DownloadProgress.Value = percent;
            }
            else
            {
                DownloadProgress.IsIndeterminate = true;
                DownloadProgress.Value = 0;
            }

            LoadingSpinner.Visibility = Visibility.Collapsed;
            TransferActionIcon.Kind = PackIconKind.Download;
            TransferActionButton.ToolTip = Localization.L10n.S("VideoBubble_ResumeDownload");
            TransferActionButton.Visibility = Visibility.Visible;
            PlayIcon.Visibility = Visibility.Collapsed;
            return true;
        }

        /// <summary>
        /// The size badge shows only while a download is pending or running, an upload is running,
        /// or the caller forces it, and only if the size text is not blank. The duration badge
        /// shows whenever the duration is positive.
        /// </summary>
        private void RefreshTopLeftInfo(
            bool pendingDownload,
            Message? message,
            bool forceShowSize = false)
        {
            if (message == null)
            {
                ClearTopLeftInfo();
                return;
            }

            if ((pendingDownload || _downloading || forceShowSize || message.IsVideoTransferring) &&
                !string.IsNullOrWhiteSpace(message.VideoFileSizeText))
            {
                FileSizeText.Text = message.VideoFileSizeText;
                FileSizeBadge.Visibility = Visibility.Visible;
            }
            else
            {
                FileSizeText.Text = string.Empty;
                FileSizeBadge.Visibility = Visibility.Collapsed;
            }

            if (message.VideoDurationMs > 0)
            {
                DurationText.Text = FileMeta.FormatDurationText(message.VideoDurationMs);
                DurationBadge.Visibility = Visibility.Visible;
            }
            else
            {
                DurationText.Text = string.Empty;
                DurationBadge.Visibility = Visibility.Collapsed;
            }
        }

        private void ClearTopLeftInfo()
        {
            FileSizeText.Text = string.Empty;
            FileSizeBadge.Visibility = Visibility.Collapsed;
            DurationText.Text = string.Empty;
            DurationBadge.Visibility = Visibility.Collapsed;
        }

        private void ShowThumbLoadingUi()
        {
            LoadingSpinner.Visibility = Visibility.Visible;
            FailedText.Visibility = Visibility.Collapsed;
            PlayIcon.Visibility = Visibility.Collapsed;
            ThumbImage.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Keeps the play icon so the video can still be opened without a thumbnail. The dark
        /// background also counts as ready in HideSpinnerShowPlayIfReady.
        /// </summary>
        private void ShowThumbFailedUi()
        {
            LoadingSpinner.Visibility = Visibility.Collapsed;
            FailedText.Text = Localization.L10n.S("Common_LoadFailed");
            FailedText.Visibility = Visibility.Visible;
            ThumbImage.Visibility = Visibility.Collapsed;
            PlayIcon.Visibility = Visibility.Visible;
            RootBorder.Background = new SolidColorBrush(Color.FromRgb(68, 68, 68));
        }

        /// <summary>
        /// Tries up to three times, waiting 350 ms after pass 1 and 700 ms after pass 2, with no
        /// wait after pass 3. Before each pass it checks that the generation and DataContext are
        /// unchanged. If every pass fails, the spinner stays during an upload or while the MD5 is
        /// "preparing"; otherwise the failed state is shown.
        /// </summary>
        private async Task LoadThumbAsync(int generation)
        {
            if (DataContext is not Message message ||
                string.IsNullOrWhiteSpace(message.VideoFileName))
            {
                return;
            }

            if (_loading)
            {
                return;
            }

            _loading = true;
            ShowThumbLoadingUi();
            try
            {
                ApplyDisplaySize(message.VideoWidth, message.VideoHeight);
                ReconcileAndRefreshLocalState();
                // The first pass may reuse the cached thumbnail file, while later passes force a
                // fresh download.
                for (var attempt = 1; attempt <= MaxThumbLoadAttempts; attempt++)
                {
                    if (generation != _thumbLoadGeneration || !ReferenceEquals(DataContext, message))
                    {
                        return;
                    }

                    var ok = false;
                    try
                    {
                        ok = await TryLoadThumbOnceAsync(message, attempt > 1);
                    }
                    catch (Exception ex)
                    {
                        MobileTcpDebugLoginService.LogStatic(
                            $"video thumb attempt={attempt}/{MaxThumbLoadAttempts} error: {ex.Message}");
                    }

                    if (ok)
                    {
                        if (generation == _thumbLoadGeneration && ReferenceEquals(DataContext, message))
                        {
                            ReconcileAndRefreshLocalState();
                            SyncTransferUiFromMessage(message);
                        }
                        return;
                    }

                    if (attempt < MaxThumbLoadAttempts)
                    {
                        MobileTcpDebugLoginService.LogStatic(
                            $"video thumb retry attempt={attempt + 1}/{MaxThumbLoadAttempts} name={message.VideoFileName}");
                        // The delay grows with the attempt number: 350 ms, then 700 ms.
                        await Task.Delay(350 * attempt);
                    }
                }

                if (generation == _thumbLoadGeneration && ReferenceEquals(DataContext, message))
                {
                    // No thumbnail can exist yet during an upload or while the MD5 is "preparing",
                    // so loading is shown instead of failure.
                    if (message.IsVideoTransferring ||
                        string.Equals(message.VideoFileMd5, "preparing", StringComparison.OrdinalIgnoreCase))
                    {
                        ShowThumbLoadingUi();
                    }
                    else
                    {
                        ShowThumbFailedUi();
                    }

                    ReconcileAndRefreshLocalState();
                    SyncTransferUiFromMessage(message);
                }
            }
            catch (Exception ex)
            {
                if (generation == _thumbLoadGeneration && ReferenceEquals(DataContext, message))
                {
                    if (message.IsVideoTransferring ||
                        string.Equals(message.VideoFileMd5, "preparing", StringComparison.OrdinalIgnoreCase))
                    {
                        ShowThumbLoadingUi();
                    }
                    else
                    {
                        ShowThumbFailedUi();
                    }
                    ReconcileAndRefreshLocalState();
                    SyncTransferUiFromMessage(message);
                }
                MobileTcpDebugLoginService.LogStatic("video thumb bubble load failed: " + ex.Message);
            }
            finally
            {
                // Only the newest load clears the flag. A superseded load must not clear a flag
                // that a newer load has already set.
                if (generation == _thumbLoadGeneration)
                {
                    _loading = false;
                }
            }
        }

        /// <summary>
        /// Returns true once a thumbnail is displayed. It tries the message's local path first
        /// unless a re-download is forced, then downloads to the cache, unless an upload is running
        /// or the MD5 is "preparing".
        /// </summary>
        private async Task<bool> TryLoadThumbOnceAsync(Message message, bool forceRedownload)
        {
            if (!forceRedownload &&
                !string.IsNullOrWhiteSpace(message.VideoThumbLocalPath) &&
                File.Exists(message.VideoThumbLocalPath))
            {
                // A file that exists but cannot be decoded is deleted and its path cleared, unless
                // an upload is running; in that case the pass fails without touching the file.
                if (ShowThumb(message.VideoThumbLocalPath!))
                {
                    return true;
                }

                if (!message.IsVideoTransferring)
                {
                    TryDeleteFile(message.VideoThumbLocalPath);
                    message.VideoThumbLocalPath = null;
                }
                else
                {
                    return false;
                }
            }

            // A forced re-download removes both the cache file derived from the video name and the
            // message's own path, so the download starts from nothing.
            if (forceRedownload)
            {
                TryDeleteFile(ImShortVideoService.ResolveThumbCachePath(
                    ImShortVideoService.BuildThumbLocalName(message.VideoFileName)));
                if (!string.IsNullOrWhiteSpace(message.VideoThumbLocalPath))
                {
                    TryDeleteFile(message.VideoThumbLocalPath);
                    message.VideoThumbLocalPath = null;
                }
            }

            if (message.IsVideoTransferring ||
                string.Equals(message.VideoFileMd5, "preparing", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // The generation is captured again around the await so a context switch during the
            // download discards its result.
            var generation = _thumbLoadGeneration;
            var path = await ImShortVideoService.DownloadThumbToCacheAsync(
                message.VideoFileName,
                message.VideoFileMd5);
            if (generation != _thumbLoadGeneration || !ReferenceEquals(DataContext, message))
            {
                return false;
            }

            if (path != null && File.Exists(path) && ShowThumb(path))
            {
                message.VideoThumbLocalPath = path;
                return true;
            }

            // A downloaded file that cannot be decoded is deleted so the next pass fetches it
            // again.
            if (!string.IsNullOrWhiteSpace(path))
            {
                TryDeleteFile(path);
            }

            return false;
        }

        /// <summary>
        /// Deletes a file if it exists and ignores blank paths and any error from the delete.
        /// </summary>
        private static void TryDeleteFile(string? path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Fits the video into 400 by 400 without enlarging it, then raises each side to at least
        /// 120 by 90. For example, 1920 by 1080 scales by 400/1920 to 400 by 225, while 100 by 1000
        /// scales by 0.4 to 40 by 400 and is widened to 120 by 400.
        /// </summary>
        private void ApplyDisplaySize(int width, int height)
        {
            const double maxWidth = 400;
            const double maxHeight = 400;
            const double minWidth = 120;
            const double minHeight = 90;

            double targetWidth;
            double targetHeight;
            if (width <= 0 || height <= 0)
            {
                targetWidth = maxWidth;
                targetHeight = maxHeight;
            }
            else
            {
                var scale = Math.Min(1.0, Math.Min(maxWidth / width, maxHeight / height));
                targetWidth = Math.Max(minWidth, width * scale);
                targetHeight = Math.Max(minHeight, height * scale);
            }

            // Changes under half a pixel are skipped to avoid needless layout passes.
            if (Math.Abs(RootBorder.Width - targetWidth) < 0.5 &&
                Math.Abs(RootBorder.Height - targetHeight) < 0.5)
            {
                return;
            }

            RootBorder.Width = targetWidth;
            RootBorder.Height = targetHeight;
            // Min and max are pinned to the same size so the image fills the bubble exactly.
            ThumbImage.MaxWidth = targetWidth;
            ThumbImage.MaxHeight = targetHeight;
            ThumbImage.MinWidth = targetWidth;
            ThumbImage.MinHeight = targetHeight;
        }

        private async void RootBorder_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is not Message message)
            {
                return;
            }

            // OpenVideoOrDownloadAsync catches its own exceptions, so nothing escapes this async
            // void handler.
            await OpenVideoOrDownloadAsync(message);
        }

        /// <summary>
        /// Resolves a local path, downloading the video if needed, and opens it in the player
        /// window. It does nothing during an upload or an active download.
        /// </summary>
        private async Task OpenVideoOrDownloadAsync(Message message)
        {
            if (_playing)
            {
                return;
            }

            if (message.IsVideoTransferring || _downloading)
            {
                return;
            }

            _playing = true;
            try
            {
                // The refresh before the await shows the pending or partial state, and the one
                // after it reflects whatever the download left on disk.
                ReconcileAndRefreshLocalState();
                var path = await ResolveVideoPathAsync(message);
                ReconcileAndRefreshLocalState();
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    return;
                }

                var owner = Window.GetWindow(this);
                Views.VideoPlayerWindow.Show(path, owner);
            }
            catch (Exception ex)
            {
                MobileTcpDebugLoginService.LogStatic("video open failed: " + ex.Message);
                ReconcileAndRefreshLocalState();
            }
            finally
            {
                // Restores the idle overlay whatever the outcome, including a cancellation that
                // aborted the download.
                _playing = false;
                ResetDownloadProgress();
                ReconcileAndRefreshLocalState();
                SyncTransferUiFromMessage(message);
            }
        }

        /// <summary>
        /// Returns the cached path when one exists. Otherwise it loops over download passes, each
        /// with its own token source and StreamPauseGate, until a non-empty file appears or the
        /// download ends without a pause. A pause waits on _downloadResumeTcs and then starts
        /// another pass under the same session key.
        /// </summary>
        private async Task<string?> ResolveVideoPathAsync(Message message)
        {
            var cachedPath = ImShortVideoService.ReconcileLocalVideoPath(message);
            if (!string.IsNullOrWhiteSpace(cachedPath))
            {
                return cachedPath;
            }

            if (string.IsNullOrWhiteSpace(message.VideoFileName))
            {
                return null;
            }

            _downloadSessionKey = "dl:" + (message.FingerPrint ?? message.VideoFileName);
            _downloadPaused = false;
            ShowDownloadProgress(message.VideoFileLength);
            UpdateDownloadOverlay();

            var uiDispatcher = Dispatcher;
            // Progress reports are posted to the UI dispatcher because ApplyDownloadProgress
            // touches controls.
            var progress = new Progress<FileDownloadProgress>(value =>
                uiDispatcher.BeginInvoke(() => ApplyDownloadProgress(value)));

            try
            {
                while (true)
                {
                    using var cts = new CancellationTokenSource();
                    _downloadCts = cts;
                    var gate = new StreamPauseGate();
                    try
                    {
                        // ConfigureAwait(true) keeps the code after the await on the UI thread,
                        // which the field and control access below needs.
                        var path = await ImShortVideoService.DownloadVideoToCacheAsync(
                                message.VideoFileName,
                                message.VideoFileMd5,
                                progress,
                                message.VideoFileLength,
                                cts.Token,
                                gate,
                                _downloadSessionKey)
                            .ConfigureAwait(true);
                        // A zero-length file counts as a failure, not a successful download.
                        if (!string.IsNullOrWhiteSpace(path) && File.Exists(path) && new FileInfo(path).Length > 0)
                        {
                            message.VideoLocalPath = path;
                            return path;
                        }

                        if (!_downloadPaused)
                        {
                            message.VideoLocalPath = null;
                            return null;
                        }
                    }
                    catch (OperationCanceledException) when (_downloadPaused)
                    {
                    }
                    catch (Exception ex) when (_downloadPaused)
                    {
                        MobileTcpDebugLoginService.LogStatic("video download paused after error: " + ex.Message);
                    }

                    if (!_downloadPaused)
                    {
                        message.VideoLocalPath = null;
                        return null;
                    }

                    // RunContinuationsAsynchronously keeps TrySetResult in the click handler from
                    // running the rest of this loop inline.
                    _downloadResumeTcs = new TaskCompletionSource<bool>(
                        TaskCreationOptions.RunContinuationsAsynchronously);
                    UpdateDownloadOverlay();
                    var resume = await _downloadResumeTcs.Task.ConfigureAwait(true);
                    _downloadResumeTcs = null;
                    // False comes from CancelDownloadForContextSwitch and means the bubble was
                    // unloaded or rebound.
                    if (!resume)
                    {
                        message.VideoLocalPath = null;
                        return null;
                    }

                    _downloadPaused = false;
                    ShowDownloadProgress(message.VideoFileLength);
                    UpdateDownloadOverlay();
                }
            }
            finally
            {
                // Clears all download state however the loop ends, so the next click can start
                // again.
                _downloadCts = null;
                _downloading = false;
                _downloadPaused = false;
                _downloadSessionKey = null;
                TransferActionButton.Visibility = Visibility.Collapsed;
                LoadingSpinner.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// While a download is running and not paused, losing the network sets the speed to zero at
        /// once instead of keeping the last rate.
        /// </summary>
        private void OnNetworkBecameUnavailable()
        {
            Dispatcher.BeginInvoke(() =>
            {
                if (!_downloading || _downloadPaused)
                {
                    return;
                }

                SpeedText.Text = FileMeta.FormatFileSize(0) + "/s";
                SpeedBadge.Visibility = Visibility.Visible;
            });
        }

        private void OnNetworkBecameAvailable()
        {
        }

        /// <summary>
        /// The bar is indeterminate only when the total is unknown and the download is not
        /// finished; any positive percent or known total makes it determinate. The speed shows zero
        /// while paused or while the network is down.
        /// </summary>
        private void ApplyDownloadProgress(FileDownloadProgress value)
        {
            DownloadProgress.Visibility = Visibility.Visible;
            DownloadProgress.IsIndeterminate =
                (value.TotalBytes is null or <= 0) && value.Percent < 100;
            if (value.Percent > 0 || (value.TotalBytes is > 0))
            {
                DownloadProgress.IsIndeterminate = false;
                DownloadProgress.Value = value.Percent;
            }

            if (_downloadPaused || !NetworkAvailabilityMonitor.IsNetworkAvailable)
            {
                SpeedText.Text = FileMeta.FormatFileSize(0) + "/s";
                SpeedBadge.Visibility = Visibility.Visible;
            }
            else
            {
                SpeedText.Text = value.FormatSpeedText();
                SpeedBadge.Visibility = Visibility.Visible;
            }

            UpdateDownloadOverlay();
        }

        /// <summary>
        /// Sets _downloading first so RefreshTopLeftInfo shows the size badge. The spinner stays
        /// until UpdateDownloadOverlay replaces it with the pause button.
        /// </summary>
        private void ShowDownloadProgress(long expectedTotalBytes)
        {
            _downloading = true;
            PendingDownloadBadge.Visibility = Visibility.Collapsed;
            PlayIcon.Visibility = Visibility.Collapsed;
            DownloadProgress.Visibility = Visibility.Visible;
            DownloadProgress.Value = 0;
            DownloadProgress.IsIndeterminate = expectedTotalBytes <= 0;
            SpeedBadge.Visibility = Visibility.Visible;
            SpeedText.Text = FileMeta.FormatFileSize(0) + "/s";
            LoadingSpinner.Visibility = Visibility.Visible;
            TransferActionButton.Visibility = Visibility.Collapsed;
            if (DataContext is Message message)
            {
                RefreshTopLeftInfo(pendingDownload: true, message);
            }
        }

        /// <summary>
        /// Clears the download flags in every case, but leaves the progress bar and speed alone
        /// while an upload is still running, because those belong to the upload.
        /// </summary>
        private void ResetDownloadProgress()
        {
            _downloading = false;
            _downloadPaused = false;
            _downloadSessionKey = null;
            TransferActionButton.Visibility = Visibility.Collapsed;
            if (DataContext is Message message && message.IsVideoTransferring)
            {
                return;
            }

            DownloadProgress.Visibility = Visibility.Collapsed;
            DownloadProgress.Value = 0;
            DownloadProgress.IsIndeterminate = false;
            SpeedBadge.Visibility = Visibility.Collapsed;
            SpeedText.Text = string.Empty;
            HideSpinnerShowPlayIfReady();
        }

        /// <summary>
        /// Ready means the thumbnail is visible or the background is no longer transparent, which
        /// ShowThumbFailedUi sets. A visible failure text also hides the spinner, but only ready
        /// shows the play icon.
        /// </summary>
        private void HideSpinnerShowPlayIfReady()
        {
            var ready = ThumbImage.Visibility == Visibility.Visible ||
                !ReferenceEquals(RootBorder.Background, Brushes.Transparent);
            if (ready ||
                FailedText.Visibility == Visibility.Visible)
            {
                LoadingSpinner.Visibility = Visibility.Collapsed;
            }

            if (ready)
            {
                PlayIcon.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Returns false when LocalMediaCrypto.TryLoadBitmap yields null or throws, leaving the
        /// current UI as it was. On success it shows the image and play icon and makes the
        /// background transparent again.
        /// </summary>
        private bool ShowThumb(string path)
        {
            try
            {
                var bitmap = LocalMediaCrypto.TryLoadBitmap(path);
                if (bitmap == null)
                {
                    return false;
                }

                ThumbImage.Source = bitmap;
                ThumbImage.Visibility = Visibility.Visible;
                LoadingSpinner.Visibility = Visibility.Collapsed;
                FailedText.Visibility = Visibility.Collapsed;
                PlayIcon.Visibility = Visibility.Visible;
                RootBorder.Background = Brushes.Transparent;
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
