/*
 * Shows a file attachment as a chat bubble with an icon, a progress bar, speed text and a
 * pause/resume button, and opens the file or downloads it into the cache when clicked. Two kinds
 * of transfer drive the same progress bar. One is reported by the bound Message through
 * IsFileTransferring, FileTransferPercent, FileTransferSpeedText and IsFileUploadPaused. The other
 * is a download the bubble runs itself, tracked by _downloading, and while it is set the download
 * owns the overlay and message updates only refresh it. Pausing a download cancels the running
 * attempt and parks the download loop on a TaskCompletionSource until resume, unload or a
 * DataContext change.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MaterialDesignThemes.Wpf;
using PigeonChat.Localization;
using PigeonChat.LocalDb;
using PigeonChat.Models;
using PigeonChat.MobileTcp;
using PigeonChat.MobileTcp.Models;
using PigeonChat.Themes;
using PigeonChat.Utils;

namespace PigeonChat.UserControls
{
    public partial class FileBubble : UserControl
    {
        /// <summary>
        /// Guards OpenFileOrDownloadAsync so a second click while a path is being resolved or
        /// opened is ignored.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// True from ShowDownloadProgress until the finally block of ResolveFilePathAsync; while
        /// true, message-driven sync only refreshes the download overlay.
        /// </summary>
        private bool _downloading;
        /// <summary>
        /// Set before the running attempt is cancelled, so the download loop's catch filters can
        /// tell a user pause from a real failure.
        /// </summary>
        private bool _downloadPaused;
        /// <summary>
        /// "dl:" plus the fingerprint, or the file name when there is none; it is passed to the
        /// download and the pause hub and matched against hub notifications.
        /// </summary>
        private string? _downloadSessionKey;
        /// <summary>
        /// Cancellation source of the current download attempt, replaced on every loop iteration
        /// and cleared when the download ends.
        /// </summary>
        private System.Threading.CancellationTokenSource? _downloadCts;
        /// <summary>
        /// Wait used while paused: a result of true starts a new attempt, and false makes
        /// ResolveFilePathAsync return null.
        /// </summary>
        private System.Threading.Tasks.TaskCompletionSource<bool>? _downloadResumeTcs;
        /// <summary>
        /// Kept so the PropertyChanged handler can be removed from the same instance when
        /// DataContext changes or the control unloads.
        /// </summary>
        private Message? _boundMessage;

        public FileBubble()
        {
            InitializeComponent();
            RoundedClipHelper.Attach(RootBorder, 8);
            DataContextChanged += FileBubble_DataContextChanged;
            // The hub and monitor events are static, so they hold a reference to this control
            // until Unloaded removes the handlers again.
            Loaded += (_, _) =>
            {
                VideoTransferPauseHub.SessionChanged += OnTransferSessionChanged;
                NetworkAvailabilityMonitor.NetworkBecameUnavailable += OnNetworkBecameUnavailable;
                NetworkAvailabilityMonitor.NetworkBecameAvailable += OnNetworkBecameAvailable;
                ApplyChrome();
                // State is rebuilt on each load because the cached file or a transfer may have
                // changed while the control was not loaded.
                ReconcileAndRefreshLocalState();
                if (DataContext is Message msg)
                    SyncTransferUiFromMessage(msg);
            };
            Unloaded += (_, _) =>
            {
                VideoTransferPauseHub.SessionChanged -= OnTransferSessionChanged;
                NetworkAvailabilityMonitor.NetworkBecameUnavailable -= OnNetworkBecameUnavailable;
                NetworkAvailabilityMonitor.NetworkBecameAvailable -= OnNetworkBecameAvailable;
                // Completes any paused wait with false and cancels the running attempt, so the
                // download loop ends once the control leaves the tree.
                CancelDownloadForContextSwitch();
                DetachMessage();
            };
        }

        private void FileBubble_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Every per-message flag is cleared before the new message is attached, so download
            // state from the previous message cannot carry over.
            DetachMessage();
            _busy = false;
            _downloading = false;
            _downloadPaused = false;
            _downloadSessionKey = null;
            CancelDownloadForContextSwitch();
            ResetDownloadProgress();
            UpdateFileIcon();
            ApplyChrome();
            if (DataContext is Message msg)
            {
                AttachMessage(msg);
                ReconcileAndRefreshLocalState();
                SyncTransferUiFromMessage(msg);
            }
            else
            {
                ReconcileAndRefreshLocalState();
            }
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
                return;
            // Only these four transfer properties trigger a resync; any other property change is
            // ignored.
            if (e.PropertyName is
                nameof(Message.IsFileTransferring) or
                nameof(Message.FileTransferPercent) or
                nameof(Message.FileTransferSpeedText) or
                nameof(Message.IsFileUploadPaused))
            {
                // PropertyChanged can fire off the UI thread, so the resync is posted to the
                // dispatcher instead of touching controls directly.
                if (!Dispatcher.CheckAccess())
                {
                    Dispatcher.BeginInvoke(new Action(() => SyncTransferUiFromMessage(message)));
                    return;
                }

                SyncTransferUiFromMessage(message);
            }
        }

        private void OnTransferSessionChanged(string sessionKey)
        {
            // Hub notifications can arrive on any thread, so the check runs on the dispatcher.
            _ = Dispatcher.BeginInvoke(new Action(() =>
            {
                if (DataContext is not Message message)
                    return;

                // A key equal to this bubble's own download session refreshes the download
                // overlay; a key equal to the message fingerprint resyncs the upload state.
                if (_downloading && string.Equals(_downloadSessionKey, sessionKey, StringComparison.Ordinal))
                {
                    UpdateDownloadOverlay();
                    return;
                }

                if (string.Equals(message.FingerPrint, sessionKey, StringComparison.Ordinal))
                    SyncTransferUiFromMessage(message);
            }));
        }

        /// <summary>
        /// 只维护本气泡独有的功能（下载覆盖层 + 发送上传覆盖层），进度条/速度文本完全由主消息
        /// 控制，气泡没有独立的自增计时器。
        /// </summary>
        private void SyncTransferUiFromMessage(Message message)
        {
            // While the bubble runs its own download, message progress is ignored and only the
            // download overlay is refreshed.
            if (_downloading)
            {
                UpdateDownloadOverlay();
                return;
            }

            if (!message.IsFileTransferring)
            {
                ResetDownloadProgress();
                ReconcileAndRefreshLocalState();
                return;
            }

            DownloadProgress.Opacity = 1;
            // The bar is indeterminate only when neither a percent nor a file length is known; for
            // example, percent 0 and length 2048 gives a determinate bar at 0.
            DownloadProgress.IsIndeterminate =
                message.FileTransferPercent <= 0 && message.AttachFileLength <= 0;
            if (message.FileTransferPercent > 0 || message.AttachFileLength > 0)
            {
                DownloadProgress.IsIndeterminate = false;
                DownloadProgress.Value = message.FileTransferPercent;
            }

            // A paused upload, or empty speed text, shows the zero rate that
            // FileMeta.FormatFileSize(0, 1) gives plus "/s".
            DownloadSpeedText.Text = message.IsFileUploadPaused
                ? FileMeta.FormatFileSize(0, 1) + "/s"
                : (string.IsNullOrWhiteSpace(message.FileTransferSpeedText)
                    ? FileMeta.FormatFileSize(0, 1) + "/s"
                    : message.FileTransferSpeedText);
            PendingDownloadBadge.Visibility = Visibility.Collapsed;
            UpdateUploadOverlay(message);
        }

        /// <summary>
        /// 发送方上传中的暂停/继续覆盖层（与视频气泡类似）
        /// </summary>
        private void UpdateUploadOverlay(Message message)
        {
            if (!message.IsFileTransferring)
            {
                TransferActionButton.Visibility = Visibility.Collapsed;
                return;
            }

            // The paused check comes first, so the resume button stays visible even if the hub no
            // longer reports the session as active.
            bool active = VideoTransferPauseHub.IsActive(message.FingerPrint);
            if (message.IsFileUploadPaused)
            {
                TransferActionIcon.Kind = PackIconKind.Upload;
                TransferActionButton.ToolTip = L10n.S("VideoBubble_ResumeUpload");
                TransferActionButton.Visibility = Visibility.Visible;
            }
            else if (active)
            {
                TransferActionIcon.Kind = PackIconKind.PauseCircle;
                TransferActionButton.ToolTip = L10n.S("VideoBubble_PauseUpload");
                TransferActionButton.Visibility = Visibility.Visible;
            }
            else
            {
                TransferActionButton.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// 下载中覆盖层：暂停 / 继续按钮，速度显示与进度条共用上面那条
        /// </summary>
        private void UpdateDownloadOverlay()
        {
            if (!_downloading)
                return;

            PendingDownloadBadge.Visibility = Visibility.Collapsed;
            // When paused, the download icon acts as resume and the speed is forced to zero
            // because no bytes are flowing.
            if (_downloadPaused)
            {
                TransferActionIcon.Kind = PackIconKind.Download;
                TransferActionButton.ToolTip = L10n.S("VideoBubble_ResumeDownload");
                TransferActionButton.Visibility = Visibility.Visible;
                DownloadSpeedText.Text = FileMeta.FormatFileSize(0, 1) + "/s";
                return;
            }

            TransferActionIcon.Kind = PackIconKind.PauseCircle;
            TransferActionButton.ToolTip = L10n.S("VideoBubble_PauseDownload");
            TransferActionButton.Visibility = Visibility.Visible;
        }

        private void TransferActionButton_Click(object sender, RoutedEventArgs e)
        {
            // Stops this Click event from routing further up the element tree.
            e.Handled = true;
            if (DataContext is not Message message)
                return;

            // There are three cases: toggling the bubble's own download, resuming a partial file
            // left in the cache, and pausing or resuming an upload through the hub by fingerprint.
            if (_downloading)
            {
                if (_downloadPaused)
                {
                    _downloadPaused = false;
                    // Completes the wait in ResolveFilePathAsync with true, which starts a fresh
                    // download attempt.
                    _downloadResumeTcs?.TrySetResult(true);
                    UpdateDownloadOverlay();
                }
                else
                {
                    // The flag must be set before Cancel, otherwise the cancellation exception is
                    // not caught by the loop's paused-only filters and the download ends as a
                    // failure.
                    _downloadPaused = true;
                    try
                    {
                        _downloadCts?.Cancel();
                    }
                    catch
                    {
                    }

                    VideoTransferPauseHub.TryPause(_downloadSessionKey);
                    UpdateDownloadOverlay();
                }
                return;
            }

            // A partial cache file is the state in which TryShowPartialDownloadProgress shows a
            // resume-download button, so the click starts a new download.
            if (ImFileService.TryGetPartialDownloadProgress(
                message.AttachFileName,
                message.AttachFileLength,
                out _,
                out _))
            {
                _ = OpenFileOrDownloadAsync(message);
                return;
            }

            if (string.IsNullOrWhiteSpace(message.FingerPrint))
                return;

            if (message.IsFileUploadPaused)
            {
                // The message's paused flag changes only when the hub accepts the resume or pause.
                if (VideoTransferPauseHub.TryResume(message.FingerPrint))
                {
                    message.IsFileUploadPaused = false;
                    SyncTransferUiFromMessage(message);
                }
            }
            else if (VideoTransferPauseHub.TryPause(message.FingerPrint))
            {
                message.IsFileUploadPaused = true;
                SyncTransferUiFromMessage(message);
            }
        }

        private void CancelDownloadForContextSwitch()
        {
            // The paused flag is cleared first, so a cancelled running attempt escapes the
            // paused-only catch filters and ends the download instead of waiting to resume.
            _downloadPaused = false;
            // Completing with false instead of dropping the source lets an awaiting loop return
            // null and run its finally block.
            _downloadResumeTcs?.TrySetResult(false);
            _downloadResumeTcs = null;
            try
            {
                _downloadCts?.Cancel();
            }
            catch
            {
            }

            _downloadCts = null;
        }

        private void ApplyChrome() =>
            ThemeBrushes.Set(RootBorder, Border.BackgroundProperty, "WeChat.BubbleReceiveBrush");

        private void UpdateFileIcon()
        {
            if (DataContext is not Message message)
                return;

            try
            {
                // The display name is preferred for picking the icon; any failure is logged and
                // the icon cleared rather than thrown.
                var displayName = message.AttachFileDisplayName ?? message.AttachFileName;
                FileIconImage.Source = ImFileIconHelper.ResolveIcon(displayName);
            }
            catch (Exception ex)
            {
                MobileTcpDebugLoginService.LogStatic($"file bubble icon failed: {ex.Message}");
                FileIconImage.Source = null;
            }
        }

        private void ReconcileAndRefreshLocalState()
        {
            // With no message there is nothing to download, so the pending badge is hidden.
            if (DataContext is not Message message)
            {
                PendingDownloadBadge.Visibility = Visibility.Collapsed;
                return;
            }

            // Nothing is reconciled while a transfer or download runs, so live progress is not
            // overwritten.
            if (message.IsFileTransferring || _downloading)
            {
                if (message.IsFileTransferring)
                    PendingDownloadBadge.Visibility = Visibility.Collapsed;
                return;
            }

            // The resolved local path decides the pending badge: null means the file still needs
            // downloading.
            var originalPath = ImFileService.ReconcileLocalFilePath(message);
            if (TryShowPartialDownloadProgress(message))
            {
                PendingDownloadBadge.Visibility = Visibility.Collapsed;
                DownloadSpeedText.Text = string.Empty;
                return;
            }

            // A badge shows only when no local file was found and no partial download exists.
            PendingDownloadBadge.Visibility = originalPath == null ? Visibility.Visible : Visibility.Collapsed;
            if (!message.IsFileTransferring)
            {
                DownloadProgress.Opacity = 0;
                DownloadProgress.Value = 0;
                DownloadProgress.IsIndeterminate = false;
            }
            DownloadSpeedText.Text = string.Empty;
        }

        private bool TryShowPartialDownloadProgress(Message message)
        {
            // Returns false during any active transfer, so a partial file is only offered for
            // resume when idle.
            if (_downloading || message.IsFileTransferring)
                return false;

            double percent;
            long downloaded;
            if (!ImFileService.TryGetPartialDownloadProgress(
                message.AttachFileName,
                message.AttachFileLength,
                out downloaded,
                out percent))
            {
                return false;
            }

            DownloadProgress.Opacity = 1;
            // The percent is shown only when the file length is known; otherwise the bar runs
            // indeterminate at 0.
            if (message.AttachFileLength > 0)
            {
                DownloadProgress.IsIndeterminate = false;
                DownloadProgress.Value = percent;
            }
            else
            {
                DownloadProgress.IsIndeterminate = true;
                DownloadProgress.Value = 0;
            }

            TransferActionIcon.Kind = PackIconKind.Download;
            TransferActionButton.ToolTip = L10n.S("VideoBubble_ResumeDownload");
            TransferActionButton.Visibility = Visibility.Visible;
            return true;
        }

        private async void RootBorder_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Clicks are ignored while an open is in progress or any transfer is running.
            if (_busy || DataContext is not Message message)
                return;
            if (message.IsFileTransferring || _downloading)
                return;
            await OpenFileOrDownloadAsync(message);
        }

        private async System.Threading.Tasks.Task OpenFileOrDownloadAsync(Message message)
        {
            if (_busy)
                return;
            if (message.IsFileTransferring || _downloading)
                return;
            // Sets the busy flag and wait cursor, which the finally block always restores.
            _busy = true;
            RootBorder.Cursor = System.Windows.Input.Cursors.Wait;
            try
            {
                // Refreshes state before the download starts and again afterwards, so the badge
                // reflects whatever the download left on disk.
                ReconcileAndRefreshLocalState();
                var path = await ResolveFilePathAsync(message);
                ReconcileAndRefreshLocalState();
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                    return;

                // The process is started on the path returned by
                // LocalMediaCrypto.MaterializePlainTemp, not on the cached path, and that temp
                // path is deleted later.
                var openPath = LocalMediaCrypto.MaterializePlainTemp(path);
                try
                {
                    var psi = new ProcessStartInfo(openPath)
                    {
                        UseShellExecute = true
                    };
                    var proc = Process.Start(psi);
                    if (proc != null)
                    {
                        // Deletes the temp file when the launched process exits, or after 30
                        // seconds if waiting for the exit throws.
                        _ = System.Threading.Tasks.Task.Run(async () =>
                        {
                            try
                            {
                                await proc.WaitForExitAsync().ConfigureAwait(false);
                            }
                            catch
                            {
                                await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(30))
                                    .ConfigureAwait(false);
                            }
                            finally
                            {
                                LocalMediaCrypto.TryDeleteMaterializedPlainTemp(openPath);
                            }
                        });
                    }
                    else
                    {
                        // Process.Start can return null with shell execute, so with no process to
                        // watch the deletion is scheduled after 60000 ms.
                        LocalMediaCrypto.ScheduleDeleteMaterializedPlainTemp(
                            openPath,
                            60000);
                    }
                }
                catch
                {
                    // Removes the temp file before rethrowing, so the outer catch logs a launch
                    // failure without leaving the file behind.
                    LocalMediaCrypto.TryDeleteMaterializedPlainTemp(openPath);
                    throw;
                }
            }
            catch (Exception ex)
            {
                MobileTcpDebugLoginService.LogStatic($"file open failed: {ex.Message}");
                ReconcileAndRefreshLocalState();
            }
            finally
            {
                // Always restores the cursor and rebuilds progress and transfer UI, whether the
                // open succeeded, failed or downloaded nothing.
                _busy = false;
                RootBorder.Cursor = System.Windows.Input.Cursors.Hand;
                ResetDownloadProgress();
                ReconcileAndRefreshLocalState();
                SyncTransferUiFromMessage(message);
            }
        }

        private async System.Threading.Tasks.Task<string?> ResolveFilePathAsync(Message message)
        {
            // A file already on disk short-circuits with no download.
            var existingPath = ImFileService.ReconcileLocalFilePath(message);
            if (!string.IsNullOrWhiteSpace(existingPath))
                return existingPath;

            if (string.IsNullOrWhiteSpace(message.AttachFileName))
                return null;

            // For example, fingerprint "abc" gives the key "dl:abc"; with no fingerprint the file
            // name is used.
            _downloadSessionKey = "dl:" + (message.FingerPrint ?? message.AttachFileName);
            _downloadPaused = false;
            ShowDownloadProgress(message.AttachFileLength);
            UpdateDownloadOverlay();

            var uiDispatcher = Dispatcher;
            // Progress reports are applied through the UI dispatcher because they update controls.
            var progress = new Progress<FileDownloadProgress>(value =>
            {
                _ = uiDispatcher.BeginInvoke(new Action(() =>
                {
                    ApplyDownloadProgress(value);
                }));
            });

            try
            {
                // Each iteration is one attempt with a new cancellation source and pause gate; the
                // loop ends only by return or by an exception escaping.
                while (true)
                {
                    using var cts = new System.Threading.CancellationTokenSource();
                    _downloadCts = cts;
                    var gate = new StreamPauseGate();
                    try
                    {
                        string resolvedPath = await ImFileService.DownloadFileToCacheAsync(
                            message.AttachFileName,
                            message.AttachFileMd5,
                            progress,
                            message.AttachFileLength,
                            cts.Token,
                            gate,
                            _downloadSessionKey).ConfigureAwait(true);
                        // Success needs an existing, non-empty file; the path is then stored on
                        // the message.
                        if (!string.IsNullOrWhiteSpace(resolvedPath)
                            && File.Exists(resolvedPath)
                            && new FileInfo(resolvedPath).Length > 0)
                        {
                            message.AttachFileLocalPath = resolvedPath;
                            return resolvedPath;
                        }

                        // An empty result while not paused counts as failure and clears the stored
                        // local path.
                        if (!_downloadPaused)
                        {
                            message.AttachFileLocalPath = null;
                            return null;
                        }
                    }
                    catch (OperationCanceledException) when (_downloadPaused)
                    {
                    }
                    catch (Exception ex) when (_downloadPaused)
                    {
                        MobileTcpDebugLoginService.LogStatic($"file download paused after error: {ex.Message}");
                    }

                    // 暂停后会取消本次 HTTP/文件 IO 并等待继续点击；不能把部分下载当作最终文件打开。
                    if (!_downloadPaused)
                    {
                        message.AttachFileLocalPath = null;
                        return null;
                    }

                    // RunContinuationsAsynchronously keeps the resumed loop from running inline
                    // inside TrySetResult in the click or unload handler.
                    _downloadResumeTcs = new System.Threading.Tasks.TaskCompletionSource<bool>(
                        System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
                    UpdateDownloadOverlay();
                    // ConfigureAwait(true) keeps the loop on the UI thread, since it updates
                    // controls and bubble fields.
                    bool resume = await _downloadResumeTcs.Task.ConfigureAwait(true);
                    _downloadResumeTcs = null;
                    if (!resume)
                    {
                        message.AttachFileLocalPath = null;
                        return null;
                    }

                    _downloadPaused = false;
                    ShowDownloadProgress(message.AttachFileLength);
                    UpdateDownloadOverlay();
                }
            }
            finally
            {
                // Runs on every exit, including exceptions, so the bubble never stays in
                // downloading or paused state.
                _downloadCts = null;
                _downloading = false;
                _downloadPaused = false;
                _downloadSessionKey = null;
                TransferActionButton.Visibility = Visibility.Collapsed;
            }
        }

        private void OnNetworkBecameUnavailable()
        {
            _ = Dispatcher.BeginInvoke(new Action(() =>
            {
                // On network loss, only an active download that is not paused has its speed set to
                // zero.
                if (!_downloading || _downloadPaused)
                    return;
                DownloadSpeedText.Text = FileMeta.FormatFileSize(0, 1) + "/s";
            }));
        }

        private void OnNetworkBecameAvailable()
        {
        }

        private void ApplyDownloadProgress(FileDownloadProgress value)
        {
            DownloadProgress.Opacity = 1;
            // For example, TotalBytes null and Percent 40 first sets indeterminate, then Percent >
            // 0 switches to a determinate bar at 40.
            DownloadProgress.IsIndeterminate =
                (value.TotalBytes == null || value.TotalBytes <= 0) && value.Percent < 100;
            if (value.Percent > 0 || (value.TotalBytes != null && value.TotalBytes > 0))
            {
                DownloadProgress.IsIndeterminate = false;
                DownloadProgress.Value = value.Percent;
            }
            // A paused download or a lost network shows zero speed instead of the reported rate.
            DownloadSpeedText.Text = _downloadPaused || !NetworkAvailabilityMonitor.IsNetworkAvailable
                ? FileMeta.FormatFileSize(0, 1) + "/s"
                : value.FormatSpeedText(true);
            UpdateDownloadOverlay();
        }

        private void ShowDownloadProgress(long expectedTotalBytes)
        {
            // Setting _downloading routes later message-driven syncs to the download overlay.
            _downloading = true;
            PendingDownloadBadge.Visibility = Visibility.Collapsed;
            DownloadProgress.Opacity = 1;
            DownloadProgress.Value = 0;
            DownloadProgress.IsIndeterminate = expectedTotalBytes <= 0;
            DownloadSpeedText.Text = FileMeta.FormatFileSize(0, 1) + "/s";
            TransferActionButton.Visibility = Visibility.Collapsed;
        }

        private void ResetDownloadProgress()
        {
            _downloading = false;
            _downloadPaused = false;
            _downloadSessionKey = null;
            TransferActionButton.Visibility = Visibility.Collapsed;
            // Download flags are always cleared, but the bar stays visible when the message still
            // reports a transfer of its own.
            if (DataContext is Message message && message.IsFileTransferring)
                return;

            DownloadProgress.Opacity = 0;
            DownloadProgress.Value = 0;
            DownloadProgress.IsIndeterminate = false;
            DownloadSpeedText.Text = string.Empty;
        }
    }
}
