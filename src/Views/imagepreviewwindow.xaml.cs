/*
 * Shows a borderless, work-area-sized image viewer over a list of image messages, with wheel zoom
 * and left/right paging. Each static entry point ends in ShowGallery, which drops items without an
 * image name, finds the start index and opens the window modally. On load and on each page change,
 * LoadCurrentImageAsync runs ResolveBitmapAsync, which tries local paths before downloads and
 * writes any resolved path back into the message. `_loading` is shared by paging and loading, so a
 * new image is never requested while one is still resolving. Zoom state lives in `_zoomScale` and
 * is mirrored into ZoomTransform.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PigeonChat.LocalDb;
using PigeonChat.Localization;
using PigeonChat.Models;
using PigeonChat.MobileTcp;

namespace PigeonChat.Views;

public partial class ImagePreviewWindow : BaseWindow
{
    /// <summary>
    /// Zoom is multiplicative: from 1, fourteen wheel-ups give about 4.89 and the fifteenth (about
    /// 5.47) is clamped to ZoomMax; twelve wheel-downs give about 0.257 and the thirteenth (about
    /// 0.229) is clamped to ZoomMin.
    /// </summary>
    private const double ZoomMin = 0.25;
    private const double ZoomMax = 5.0;
    private const double ZoomStep = 1.12;

    /// <summary>
    /// Only items with a non-blank ImagePhotoName are here, so every index into it has something to
    /// resolve.
    /// </summary>
    private readonly IReadOnlyList<Message> _gallery;
    private int _currentIndex;
    private double _zoomScale = 1;
    /// <summary>
    /// Set for the whole of LoadCurrentImageAsync; NavigateAsync refuses to move the index while it
    /// is true.
    /// </summary>
    private bool _loading;

    /// <summary>
    /// Private, so a window only comes from ShowGallery, which guarantees a non-empty gallery and
    /// an index inside it.
    /// </summary>
    private ImagePreviewWindow(IReadOnlyList<Message> gallery, int startIndex)
    {
        _gallery = gallery;
        _currentIndex = startIndex;
        InitializeComponent();
        Loaded += OnLoaded;
    }

    /// <summary>预览本地单张图片。</summary>
    public static void Show(string localPath, Window? owner = null)
    {
        if (string.IsNullOrWhiteSpace(localPath) || !File.Exists(localPath))
        {
            return;
        }

        // The path goes into both fields, so ResolveBitmapAsync takes the local-file branch, and
        // because this same instance is passed as current, ShowGallery's reference match finds it
        // at index 0.
        var message = new Message { ImagePhotoName = localPath, ImageLocalPath = localPath };
        ShowGallery(new[] { message }, message, owner);
    }

    /// <summary>预览纯图地址列表。</summary>
    public static void ShowSources(IReadOnlyList<string> sources, int startIndex, Window? owner = null)
    {
        // Blank entries are skipped and the others trimmed; ImageLocalPath is set only for
        // existing files, while URLs and other names are left for ResolveBitmapAsync to resolve.
        var messages = sources
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s =>
            {
                var trimmed = s.Trim();
                return new Message
                {
                    ImagePhotoName = trimmed,
                    ImageLocalPath = File.Exists(trimmed) ? trimmed : null
                };
            })
            .ToList();
        if (messages.Count == 0)
        {
            return;
        }

        // The start index counts only the non-blank entries and is clamped into range, so 5 with
        // two usable entries opens the second one.
        var safeIndex = Math.Clamp(startIndex, 0, messages.Count - 1);
        ShowGallery(messages, messages[safeIndex], owner);
    }

    /// <summary>预览图片消息；支持图库内左右切换。</summary>
    public static void ShowGallery(IEnumerable<Message> messages, Message current, Window? owner = null)
    {
        var gallery = messages
            .Where(m => !string.IsNullOrWhiteSpace(m.ImagePhotoName))
            .ToList();
        if (gallery.Count == 0)
        {
            return;
        }

        // Matching by reference comes first; if current is a different instance, the fallback
        // compares ImagePhotoName exactly and ImageLocalPath without regard to case, and if
        // neither matches the viewer opens on the first image.
        var index = gallery.FindIndex(m => ReferenceEquals(m, current));
        if (index < 0)
        {
            index = gallery.FindIndex(m =>
                string.Equals(m.ImagePhotoName, current.ImagePhotoName, StringComparison.Ordinal)
                && string.Equals(m.ImageLocalPath, current.ImageLocalPath, StringComparison.OrdinalIgnoreCase));
        }

        if (index < 0)
        {
            index = 0;
        }

        var window = new ImagePreviewWindow(gallery, index);
        if (owner != null)
        {
            window.Owner = owner;
        }

        // Modal, so the caller is blocked until the viewer closes.
        window.ShowDialog();
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Covers the work area rather than the full screen, so the taskbar stays visible.
        var area = SystemParameters.WorkArea;
        Left = area.Left;
        Top = area.Top;
        Width = area.Width;
        Height = area.Height;
        UpdateNavChrome();
        await LoadCurrentImageAsync();
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape:
                Close();
                break;
            case Key.Left:
                // Key and button handlers start navigation without awaiting it, and the `_loading`
                // guard turns presses made during a load into no-ops.
                _ = NavigateAsync(-1);
                break;
            case Key.Right:
                _ = NavigateAsync(1);
                break;
        }
    }

    private void Window_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // With no image, for example while loading or after a failure, the event is left unhandled
        // and ImageScroller_PreviewMouseWheel swallows it instead.
        if (FullImage.Source == null)
        {
            return;
        }

        ApplyZoom(e.Delta > 0 ? ZoomStep : 1 / ZoomStep);
        e.Handled = true;
    }

    private void ImageScroller_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Preview events tunnel from the window down, so this runs only when the window handler
        // did not mark the event handled; it keeps the wheel from scrolling the viewer.
        e.Handled = true;
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void PrevButton_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        _ = NavigateAsync(-1);
    }

    private void NextButton_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        _ = NavigateAsync(1);
    }

    private void Overlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (!ShouldCloseOnOverlayClick(e.OriginalSource as DependencyObject))
        {
            return;
        }

        Close();
    }

    private void FullImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
    }

    private static bool ShouldCloseOnOverlayClick(DependencyObject? source)
    {
        // Walks up the visual tree from the clicked element; a click anywhere inside an Image or a
        // Button, such as a nav arrow, keeps the window open, and only a click on bare overlay
        // closes it.
        for (var current = source; current != null; current = VisualTreeHelper.GetParent(current))
        {
            if (current is Image || current is Button)
            {
                return false;
            }
        }

        return true;
    }

    private async Task NavigateAsync(int delta)
    {
        // Single-item galleries have no paging, and out-of-range moves are dropped rather than
        // wrapped, so Left on the first image does nothing.
        if (_gallery.Count <= 1 || _loading)
        {
            return;
        }

        var next = _currentIndex + delta;
        if (next < 0 || next >= _gallery.Count)
        {
            return;
        }

        _currentIndex = next;
        UpdateNavChrome();
        await LoadCurrentImageAsync();
    }

    private async Task LoadCurrentImageAsync()
    {
        if (_loading || _currentIndex < 0 || _currentIndex >= _gallery.Count)
        {
            return;
        }

        _loading = true;
        LoadingHint.Text = L10n.S("Common_Loading");
        LoadingHint.Visibility = Visibility.Visible;
        // Clearing the source hides the previous picture under the loading hint and also disables
        // wheel zoom until the new image arrives.
        FullImage.Source = null;

        try
        {
            var bitmap = await ResolveBitmapAsync(_gallery[_currentIndex]);
            if (bitmap == null)
            {
                // On a null result or an exception the hint stays visible showing the failure
                // text, and the image stays empty.
                LoadingHint.Text = L10n.S("Common_LoadFailed");
                return;
            }

            // Zoom is reset and the scroll offsets returned to the origin so each image opens
            // unscaled and at its top-left corner.
            ResetZoom();
            FullImage.Source = bitmap;
            ApplyViewportConstraints();
            ImageScroller.ScrollToHorizontalOffset(0);
            ImageScroller.ScrollToVerticalOffset(0);
            LoadingHint.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            LoadingHint.Text = L10n.S("Common_LoadFailed");
            MobileTcpDebugLoginService.LogStatic("image preview load failed: " + ex.Message);
        }
        finally
        {
            _loading = false;
        }
    }

    private static async Task<BitmapImage?> ResolveBitmapAsync(Message message)
    {
        // Resolution order: a known local path, then the media service's local lookup, then the
        // name as a file, then an http(s) download to cache with a direct URL load as fallback,
        // and finally the image service's cache download for any other name.
        if (!string.IsNullOrWhiteSpace(message.ImageLocalPath) && File.Exists(message.ImageLocalPath))
        {
            return LoadBitmap(message.ImageLocalPath);
        }

        if (string.IsNullOrWhiteSpace(message.ImagePhotoName))
        {
            return null;
        }

        var src = message.ImagePhotoName.Trim();
        var localLike = ImMomentsMediaService.TryResolveLocalMediaPath(src);
        if (!string.IsNullOrWhiteSpace(localLike))
        {
            // Every successful resolution is stored on the message, so returning to this item
            // later takes the first branch without downloading again.
            message.ImageLocalPath = localLike;
            return LoadBitmap(localLike);
        }

        if (File.Exists(src))
        {
            message.ImageLocalPath = src;
            return LoadBitmap(src);
        }

        if (src.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || src.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            // ConfigureAwait(true) resumes on the captured context, so when called from the UI the
            // bitmap is built and the message updated on the dispatcher thread.
            var cached = await ImMomentsMediaService.DownloadUrlToCacheAsync(src).ConfigureAwait(true);
            if (!string.IsNullOrWhiteSpace(cached) && File.Exists(cached))
            {
                message.ImageLocalPath = cached;
                return LoadBitmap(cached);
            }

            try
            {
                // Exceptions from the direct URL load are turned into null here, so the caller
                // shows the failure text without logging.
                return LoadBitmap(src);
            }
            catch
            {
                return null;
            }
        }

        var mediaCached = await ImImageService.DownloadToCacheAsync(src).ConfigureAwait(true);
        if (!string.IsNullOrWhiteSpace(mediaCached) && File.Exists(mediaCached))
        {
            message.ImageLocalPath = mediaCached;
            return LoadBitmap(mediaCached);
        }

        return null;
    }

    private static BitmapImage LoadBitmap(string pathOrUrl)
    {
        if (pathOrUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || pathOrUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad caches the decoded image once it is available. Freeze makes the bitmap
            // immutable and usable across threads, but only when no download is still pending.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.UriSource = new Uri(pathOrUrl, UriKind.Absolute);
            bitmap.EndInit();
            if (!bitmap.IsDownloading)
            {
                bitmap.Freeze();
            }

            return bitmap;
        }

        // A null from the decoder becomes an exception, which LoadCurrentImageAsync catches, logs
        // and reports as a failed load.
        return LocalMediaCrypto.TryLoadBitmap(pathOrUrl)
               ?? throw new InvalidOperationException("image decode failed");
    }

    private void ApplyViewportConstraints()
    {
        var area = SystemParameters.WorkArea;
        // NaN restores automatic sizing, so with Uniform stretch the image keeps its aspect ratio
        // and is bounded only by the max sizes; on a 1920×1040 work area that is 1766.4×915.2.
        FullImage.Width = double.NaN;
        FullImage.Height = double.NaN;
        FullImage.Stretch = Stretch.Uniform;
        FullImage.MaxWidth = area.Width * 0.92;
        FullImage.MaxHeight = area.Height * 0.88;
    }

    private void ResetZoom()
    {
        _zoomScale = 1;
        ZoomTransform.ScaleX = 1;
        ZoomTransform.ScaleY = 1;
    }

    private void ApplyZoom(double factor)
    {
        var next = Math.Clamp(_zoomScale * factor, ZoomMin, ZoomMax);
        // Once clamped at a limit, further wheel steps give the same value and return here without
        // touching the transform.
        if (Math.Abs(next - _zoomScale) < 0.0001)
        {
            return;
        }

        _zoomScale = next;
        ZoomTransform.ScaleX = _zoomScale;
        ZoomTransform.ScaleY = _zoomScale;
    }

    private void UpdateNavChrome()
    {
        var hasNav = _gallery.Count > 1;
        PrevButton.Visibility = hasNav ? Visibility.Visible : Visibility.Collapsed;
        NextButton.Visibility = hasNav ? Visibility.Visible : Visibility.Collapsed;
        IndexHint.Visibility = hasNav ? Visibility.Visible : Visibility.Collapsed;
        if (!hasNav)
        {
            return;
        }

        // The counter is one-based, for example "3 / 7", and an arrow at either end is disabled
        // and dimmed to 0.35 opacity instead of hidden.
        IndexHint.Text = $"{_currentIndex + 1} / {_gallery.Count}";
        PrevButton.IsEnabled = _currentIndex > 0;
        NextButton.IsEnabled = _currentIndex < _gallery.Count - 1;
        PrevButton.Opacity = PrevButton.IsEnabled ? 1 : 0.35;
        NextButton.Opacity = NextButton.IsEnabled ? 1 : 0.35;
    }
}
