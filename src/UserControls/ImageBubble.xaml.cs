/*
 * Shows a chat image message as a sized preview loaded from a local file or a download cache, and
 * opens a larger preview on click. A DataContext change resets state, bumps _loadGeneration and
 * starts LoadImageAsync, which runs TryLoadOnceAsync up to three times. Each try displays the file
 * through ShowImage, which plays GIFs with AnimatedGifPlayer or decodes a bitmap via
 * LocalMediaCrypto. The generation counter, together with a check that DataContext is still the
 * same message, lets stale loads stop without touching the UI. _displayPath holds the file last
 * handed to ShowImage, so a click can reuse it before falling back to a download.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PigeonChat.LocalDb;
using PigeonChat.Localization;
using PigeonChat.MobileTcp;
using PigeonChat.Models;
using PigeonChat.Utils;
using PigeonChat.Views;

namespace PigeonChat.UserControls
{
    public partial class ImageBubble : UserControl
    {
        /// <summary>
        /// Number of tries per bind: the first try may use the stored file, and later tries force a
        /// fresh download.
        /// </summary>
        private const int MaxLoadAttempts = 3;

        /// <summary>
        /// Set while LoadImageAsync runs; a DataContext change clears it, so the new message can
        /// start loading even while an older task is still awaiting.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Incremented on every DataContext change; async work captures it and gives up once it no
        /// longer matches.
        /// </summary>
        private int _loadGeneration;
        /// <summary>
        /// Path last passed to ShowImage, set before decoding is attempted; ResolveLocalPathAsync
        /// checks that the file still exists before using it.
        /// </summary>
        private string? _displayPath;
        /// <summary>
        /// Animation for the GIF on screen; it is disposed on unload, on rebind and before each new
        /// ShowImage.
        /// </summary>
        private AnimatedGifPlayer? _gifPlayer;

        public ImageBubble()
        {
            InitializeComponent();
            RoundedClipHelper.Attach(RootBorder, 8);

            DataContextChanged += ImageBubble_DataContextChanged;
            Unloaded += (_, _) => StopGif();
        }

        private void ImageBubble_DataContextChanged(object? sender, DependencyPropertyChangedEventArgs e)
        {
            // The previous message's state is torn down first; bumping the generation makes any
            // in-flight load for the old message exit at its next check.
            StopGif();
            _loading = false;
            _displayPath = null;
            _loadGeneration++;
            ShowLoadingUi();

            PreviewImage.Source = null;

            if (DataContext is Message msg)
            {
                // Sizing from the stored dimensions before the file arrives gives the bubble its
                // final size early; unknown dimensions give the 200x200 default.
                ApplyDisplaySize(msg.ImageWidth, msg.ImageHeight);
            }
            else
            {
                ApplyDisplaySize(0, 0);
            }

            // Fire-and-forget: LoadImageAsync catches its own errors and checks for staleness
            // itself.
            _ = LoadImageAsync(_loadGeneration);
        }

        private void StopGif()
        {
            _gifPlayer?.Dispose();
            _gifPlayer = null;
        }

        private void ShowLoadingUi()
        {
            LoadingSpinner.Visibility = Visibility.Visible;
            FailedText.Visibility = Visibility.Collapsed;
            PreviewImage.Visibility = Visibility.Collapsed;
        }

        private void ShowFailedUi()
        {
            LoadingSpinner.Visibility = Visibility.Collapsed;
            FailedText.Text = L10n.S("Common_LoadFailed");
            FailedText.Visibility = Visibility.Visible;
            PreviewImage.Visibility = Visibility.Collapsed;
        }

        private async Task LoadImageAsync(int generation)
        {
            if (DataContext is not Message message || string.IsNullOrWhiteSpace(message.ImagePhotoName))
            {
                return;
            }

            // Blocks a second concurrent load while this generation's load is running.
            if (_loading)
            {
                return;
            }

            _loading = true;
            ShowLoadingUi();

            try
            {
                ApplyDisplaySize(message.ImageWidth, message.ImageHeight);

                for (var attempt = 1; attempt <= MaxLoadAttempts; attempt++)
                {
                    // Stops quietly if the bubble was rebound during the delay or the previous
                    // try, leaving the newer load in charge of the UI.
                    if (generation != _loadGeneration || DataContext != message)
                    {
                        return;
                    }

                    var ok = false;
                    try
                    {
                        // ConfigureAwait(true) keeps the continuation on the UI thread, which
                        // ShowImage and the visibility changes need.
                        ok = await TryLoadOnceAsync(message, forceRedownload: attempt > 1).ConfigureAwait(true);
                    }
                    catch (Exception ex)
                    {
                        MobileTcp.MobileTcpDebugLoginService.LogStatic(
                            $"image bubble attempt={attempt}/{MaxLoadAttempts} error: {ex.Message}");
                    }

                    if (ok)
                    {
                        return;
                    }

                    if (attempt < MaxLoadAttempts)
                    {
                        MobileTcp.MobileTcpDebugLoginService.LogStatic(
                            $"image bubble retry attempt={attempt + 1}/{MaxLoadAttempts} name={message.ImagePhotoName}");
                        // Linear back-off: 350 ms after the first failure and 700 ms after the
                        // second; no wait follows the last attempt.
                        await Task.Delay(350 * attempt).ConfigureAwait(true);
                    }
                }

                // All attempts failed; the failure text is shown only if this load still owns the
                // bubble.
                if (generation == _loadGeneration && DataContext == message)
                {
                    ShowFailedUi();
                }
            }
            catch (Exception ex)
            {
                if (generation == _loadGeneration && DataContext == message)
                {
                    ShowFailedUi();
                }

                MobileTcp.MobileTcpDebugLoginService.LogStatic("image bubble load failed: " + ex.Message);
            }
            finally
            {
                // Only the current generation may clear the flag, so an old task that finishes
                // late cannot unlock a newer load that is still running.
                if (generation == _loadGeneration)
                {
                    _loading = false;
                }
            }
        }

        private async Task<bool> TryLoadOnceAsync(Message message, bool forceRedownload)
        {
            // The first attempt trusts the stored local path; a file that exists but will not
            // display is deleted and forgotten so it is not reused.
            if (!forceRedownload
                && !string.IsNullOrWhiteSpace(message.ImageLocalPath)
                && File.Exists(message.ImageLocalPath))
            {
                if (ShowImage(message.ImageLocalPath))
                {
                    return true;
                }

                TryDeleteFile(message.ImageLocalPath);
                message.ImageLocalPath = null;
            }

            // Retries delete the file at the resolved cache path and drop the stored path before
            // downloading again, so the copy that failed earlier is gone.
            if (forceRedownload && !string.IsNullOrWhiteSpace(message.ImagePhotoName))
            {
                TryDeleteFile(ImImageService.ResolveCachePath(message.ImagePhotoName));
                message.ImageLocalPath = null;
            }

            // The generation is read again after the await, so a rebind during the download is
            // caught before the UI is touched.
            var generation = _loadGeneration;
            var path = await ImImageService.DownloadToCacheAsync(message.ImagePhotoName).ConfigureAwait(true);
            if (generation != _loadGeneration || DataContext != message)
            {
                return false;
            }

            // Only a file that actually displays is remembered on the message.
            if (path is not null && File.Exists(path) && ShowImage(path))
            {
                message.ImageLocalPath = path;
                return true;
            }

            // A downloaded file that cannot be shown is deleted, so the next attempt starts from
            // an empty cache entry.
            if (!string.IsNullOrWhiteSpace(path))
            {
                TryDeleteFile(path);
            }

            return false;
        }

        /// <summary>
        /// Best-effort delete: blank paths are ignored and any IO or permission error is swallowed,
        /// so cleanup never fails a load.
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
        /// Fits the image into a 300x300 box without enlarging it, then raises each side to a
        /// minimum of 120 wide and 90 high; the aspect ratio can change for very wide or very tall
        /// images.
        /// </summary>
        private void ApplyDisplaySize(int width, int height)
        {
            const double max = 300;
            double w;
            double h;

            if (width <= 0 || height <= 0)
            {
                w = 200;
                h = 200;
            }
            else
            {
                // Example: 1200x800 gives scale min(1, 0.25, 0.375) = 0.25, so 300x200; 100x50
                // keeps scale 1 and is raised to 120x90; 3000x300 scales by 0.1 to 300x30, then
                // its height is raised to 90.
                var scale = Math.Min(1, Math.Min(max / width, max / height));
                w = Math.Max(120, width * scale);
                h = Math.Max(90, height * scale);
            }

            RootBorder.Width = w;
            RootBorder.Height = h;
            PreviewImage.Width = w;
            PreviewImage.Height = h;
            PreviewImage.MaxWidth = w;
            PreviewImage.MaxHeight = h;
        }

        /// <summary>
        /// Opens a gallery of the image messages in the surrounding list, starting at this one, or
        /// a single-image preview when there is no such list; nothing opens if no local file can be
        /// obtained.
        /// </summary>
        private async void RootBorder_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is not Message message)
            {
                return;
            }

            // May download the image if no local copy exists yet.
            var path = await ResolveLocalPathAsync(message);
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return;
            }

            var owner = Window.GetWindow(this);
            if (TryGetConversationMessages(out var conversationMessages))
            {
                ImagePreviewWindow.ShowGallery(conversationMessages, message, owner);
            }
            else
            {
                ImagePreviewWindow.Show(path, owner);
            }
        }

        /// <summary>
        /// Collects image messages from the ItemsSource of the nearest ancestor ListBox, in source
        /// order; it returns false, leaving messages empty, when there is no ListBox, no source or
        /// no image message.
        /// </summary>
        private bool TryGetConversationMessages(out IEnumerable<Message> messages)
        {
            messages = Array.Empty<Message>();
            var listBox = FindParent<ListBox>(this);
            var source = listBox?.ItemsSource;
            if (source is null)
            {
                return false;
            }

            var list = new List<Message>();
            foreach (var item in source)
            {
                if (item is Message msg && !string.IsNullOrWhiteSpace(msg.ImagePhotoName))
                {
                    list.Add(msg);
                }
            }

            if (list.Count == 0)
            {
                return false;
            }

            messages = list;
            return true;
        }

        /// <summary>
        /// Walks up the visual tree starting at the parent, so child itself is never returned;
        /// returns null when no ancestor is a T.
        /// </summary>
        private static T? FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            var current = VisualTreeHelper.GetParent(child);
            while (current is not null)
            {
                if (current is T match)
                {
                    return match;
                }

                current = VisualTreeHelper.GetParent(current);
            }

            return null;
        }

        /// <summary>
        /// Prefers the file on screen, then the message's stored path, then a download; the
        /// download result is returned even when null or missing, so the caller checks that the
        /// file exists.
        /// </summary>
        private async Task<string?> ResolveLocalPathAsync(Message message)
        {
            if (!string.IsNullOrWhiteSpace(_displayPath) && File.Exists(_displayPath))
            {
                return _displayPath;
            }

            if (!string.IsNullOrWhiteSpace(message.ImageLocalPath) && File.Exists(message.ImageLocalPath))
            {
                return message.ImageLocalPath;
            }

            if (string.IsNullOrWhiteSpace(message.ImagePhotoName))
            {
                return null;
            }

            var path = await ImImageService.DownloadToCacheAsync(message.ImagePhotoName).ConfigureAwait(true);
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
            {
                message.ImageLocalPath = path;
                _displayPath = path;
            }

            return path;
        }

        /// <summary>
        /// Returns true only when something was shown; on false the caller deletes the file, so
        /// every failure here, including exceptions, ends as false.
        /// </summary>
        private bool ShowImage(string path)
        {
            try
            {
                StopGif();
                _displayPath = path;

                int pixelW = 0;
                int pixelH = 0;

                // A GIF whose player fails to start falls through to the bitmap path below.
                if (AnimatedGifPlayer.LooksLikeGif(path))
                {
                    _gifPlayer = AnimatedGifPlayer.TryStart(PreviewImage, path);
                    if (_gifPlayer is not null)
                    {
                        pixelW = _gifPlayer.PixelWidth;
                        pixelH = _gifPlayer.PixelHeight;
                    }
                }

                if (_gifPlayer is null)
                {
                    var bmp = LocalMediaCrypto.TryLoadBitmap(path);

                    if (bmp is null)
                    {
                        MobileTcp.MobileTcpDebugLoginService.LogStatic(
                            "image bubble decode failed path=" + Path.GetFileName(path));
                        return false;
                    }

                    pixelW = bmp.PixelWidth;
                    pixelH = bmp.PixelHeight;
                    PreviewImage.Source = bmp;
                }

                // Fills in dimensions the message lacked from the decoded pixel size; known
                // dimensions are never overwritten.
                if (DataContext is Message current)
                {
                    if (current.ImageWidth <= 0 || current.ImageHeight <= 0)
                    {
                        if (pixelW > 0 && pixelH > 0)
                        {
                            current.ImageWidth = pixelW;
                            current.ImageHeight = pixelH;
                        }
                    }
                }

                PreviewImage.Visibility = Visibility.Visible;
                LoadingSpinner.Visibility = Visibility.Collapsed;
                FailedText.Visibility = Visibility.Collapsed;
                RootBorder.Background = System.Windows.Media.Brushes.Transparent;

                return true;
            }
            catch (Exception ex)
            {
                // Disposes any player started before the exception, so no animation keeps running
                // for a failed file.
                StopGif();
                MobileTcp.MobileTcpDebugLoginService.LogStatic("image bubble show failed: " + ex.Message);
                return false;
            }
        }
    }
}
