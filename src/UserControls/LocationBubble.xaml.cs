/*
 * Shows a location message as a map preview image over a placeholder, downloads the preview file
 * on demand, and on click opens the coordinates as a maps URL. A DataContext change bumps
 * _loadVersion, resets to the placeholder and starts LoadPreviewAsync. The version captured by
 * that load is compared after the await, and results for a message the bubble no longer shows are
 * dropped. ApplyChrome reapplies the theme background and the delivery-status visibility both when
 * the control loads and on each rebind.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using PigeonChat.MobileTcp;
using PigeonChat.MobileTcp.Models;
using PigeonChat.LocalDb;
using PigeonChat.Localization;
using PigeonChat.Models;
using PigeonChat.Themes;
using PigeonChat.Views;

namespace PigeonChat.UserControls
{
    public partial class LocationBubble : UserControl
    {
        /// <summary>
        /// Blocks overlapping loads; it is reset on each rebind.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Bumped on each rebind; a load updates the UI or clears _loading only while its captured
        /// value is still current.
        /// </summary>
        private int _loadVersion;

        public LocationBubble()
        {
            InitializeComponent();

            DataContextChanged += LocationBubble_DataContextChanged;
            // Also runs on Loaded, so the theme brush and status are applied once the control is
            // in the tree, not only on rebind.
            Loaded += (_, _) => ApplyChrome();
        }

        private void LocationBubble_DataContextChanged(object? sender, DependencyPropertyChangedEventArgs e)
        {
            _loadVersion++;
            _loading = false;
            PreviewImage.Source = null;
            PreviewImage.Visibility = Visibility.Collapsed;
            PlaceholderPanel.Visibility = Visibility.Visible;
            LoadingText.Visibility = Visibility.Collapsed;
            ApplyChrome();
            _ = LoadPreviewAsync();
        }

        private void ApplyChrome()
        {
            // The background comes from a theme resource key through ThemeBrushes rather than from
            // a fixed brush.
            ThemeBrushes.Set(RootBorder, Border.BackgroundProperty, "WeChat.BubbleReceiveBrush");
            if (DataContext is Message message)
            {
                // The status element is shown only for messages whose Type is 0.
                DeliveryStatus.Visibility = message.Type == 0 ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private async Task LoadPreviewAsync()
        {
            if (DataContext is not Message message || !message.HasLocationPreview)
            {
                return;
            }

            if (_loading)
            {
                return;
            }

            _loading = true;
            // Captured after the guards; the rebind that started this load has already incremented
            // the counter.
            var version = _loadVersion;
            try
            {
                // A stored file that still exists skips the download and the loading text; the
                // finally block still clears _loading.
                if (!string.IsNullOrWhiteSpace(message.LocationPreviewLocalPath)
                    && File.Exists(message.LocationPreviewLocalPath))
                {
                    ShowPreview(message.LocationPreviewLocalPath, showPinOverlay: false);
                    return;
                }

                LoadingText.Visibility = Visibility.Visible;
                PlaceholderPanel.Visibility = Visibility.Collapsed;
                PreviewImage.Visibility = Visibility.Collapsed;
                var path = await ImLocationService.DownloadToCacheAsync(message.LocationPreviewFileName).ConfigureAwait(true);
                // Rebound during the download: the UI is left to the newer load, and the path is
                // not stored on the old message.
                if (version != _loadVersion)
                {
                    return;
                }

                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                {
                    message.LocationPreviewLocalPath = path;
                    await Dispatcher.InvokeAsync(() => ShowPreview(path, showPinOverlay: false));
                }
                else
                {
                    // A blank or missing download result goes back to the placeholder instead of
                    // leaving the loading text on screen.
                    await Dispatcher.InvokeAsync(() =>
                    {
                        LoadingText.Visibility = Visibility.Collapsed;
                        PlaceholderPanel.Visibility = Visibility.Visible;
                    });
                }
            }
            catch (Exception ex)
            {
                MobileTcp.MobileTcpDebugLoginService.LogStatic("location preview load failed: " + ex.Message);
                // Failures from a stale load are logged but do not touch the UI.
                if (version != _loadVersion)
                {
                    return;
                }

                await Dispatcher.InvokeAsync(() =>
                {
                    LoadingText.Visibility = Visibility.Collapsed;
                    PlaceholderPanel.Visibility = Visibility.Visible;
                });
            }
            finally
            {
                if (version == _loadVersion)
                {
                    _loading = false;
                }
            }
        }

        /// <summary>
        /// showPinOverlay keeps the placeholder visible over the image; every call here passes
        /// false, so a successful decode hides it. A null bitmap or an exception falls back to the
        /// placeholder.
        /// </summary>
        private void ShowPreview(string path, bool showPinOverlay)
        {
            try
            {
                var bitmap = LocalMediaCrypto.TryLoadBitmap(path);

                if (bitmap is null)
                {
                    LoadingText.Visibility = Visibility.Collapsed;
                    PlaceholderPanel.Visibility = Visibility.Visible;
                    PreviewImage.Visibility = Visibility.Collapsed;
                    return;
                }

                PreviewImage.Source = bitmap;
                PreviewImage.Visibility = Visibility.Visible;
                PlaceholderPanel.Visibility = showPinOverlay ? Visibility.Visible : Visibility.Collapsed;
                LoadingText.Visibility = Visibility.Collapsed;
            }
            catch
            {
                LoadingText.Visibility = Visibility.Collapsed;
                PlaceholderPanel.Visibility = Visibility.Visible;
                PreviewImage.Visibility = Visibility.Collapsed;
            }
        }

        private void RootBorder_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is not Message message)
            {
                return;
            }

            // A temporary LocationMeta is built only to reuse its coordinate check; without
            // coordinates an alert is shown instead of opening a map.
            if (!LocationMeta.HasCoordinates(new LocationMeta
            {
                Latitude = message.LocationLatitude,
                Longitude = message.LocationLongitude,
            }))
            {
                new AlertWindow(AlertWindow.AnchorPosition.Center).ShowDialog(L10n.S("Bubble_LocationOpenFailed"), null);
                return;
            }

            var url = LocationMeta.BuildGoogleMapsUrl(message.LocationLatitude, message.LocationLongitude);
            try
            {
                // UseShellExecute hands the URL to the system's default handler; a failed launch
                // is logged and reported in an alert.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MobileTcpDebugLoginService.LogStatic("open location map failed: " + ex.Message);
                new AlertWindow(AlertWindow.AnchorPosition.Center).ShowDialog(L10n.S("Bubble_LocationMapFailed"), null);
            }
        }
    }
}
