/*
 * Reads a local video's width, height and duration and produces a still thumbnail for it, without
 * playing the video. ProbeAsync tries up to three sources in turn: the WinRT video properties,
 * then the Windows shell property store, then an unrendered WPF MediaPlayer. It stops at the first
 * result that passes IsUsable, and MediaPlayer's result is returned as is. Thumbnails come from
 * the shell image factory first, then from a frame grabbed by a MediaElement in a hidden window.
 * Both thumbnail paths run on the WPF dispatcher, and ImVideoShellThumbHelper.TrySaveJpeg writes
 * the frame that is picked as a JPEG whose longer side is at most 800 px.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using PigeonChat.Localization;

namespace PigeonChat.MobileTcp;

/// <summary>元数据探测，不渲染视频流。</summary>
internal static class ImVideoProbeHelper
{
    /// <summary>
    /// Limit for the whole MediaPlayer fallback, counted from when ProbeViaMediaPlayerAsync is
    /// called, so it includes the time waiting for the dispatcher to run the open action.
    /// </summary>
    private static readonly TimeSpan MediaPlayerTimeout = TimeSpan.FromSeconds(12);

    /// <summary>
    /// PreserveSig = false turns a failing HRESULT into a thrown exception, so a path the shell
    /// cannot parse throws out of TryProbeViaShellProperties instead of leaving ppv null.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    private static extern void SHCreateItemFromParsingName(
        [MarshalAs(UnmanagedType.LPWStr)] string pszPath,
        nint pbc,
        ref Guid riid,
        [MarshalAs(UnmanagedType.Interface)] out object ppv);

    /// <summary>
    /// A ComImport interface is called by vtable slot, so members must stay in exactly this order;
    /// the first five are redeclared inline because a ComImport interface does not inherit its
    /// base's slots. Moving a member would make GetUInt64/GetUInt32 call the wrong native method.
    /// </summary>
    [ComImport]
    [Guid("7e9fb0d3-919f-4307-ab2e-9b1860310c93")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItem2
    {
        void BindToHandler(nint pbc, ref Guid bhid, ref Guid riid, out nint ppv);
        void GetParent(out nint ppsi);
        void GetDisplayName(uint sigdnName, out nint ppszName);
        void GetAttributes(uint sfgaoMask, out uint psfgaoAttribs);
        void Compare(nint psi, uint hint, out int piOrder);
        void GetPropertyStore(uint flags, ref Guid riid, out nint ppv);
        void GetPropertyStoreWithCreateObject(uint flags, nint punkCreateObject, ref Guid riid, out nint ppv);
        void GetPropertyStoreForKeys(nint rgKeys, uint cKeys, uint flags, ref Guid riid, out nint ppv);
        void GetPropertyDescriptionList(ref PROPERTYKEY keyType, ref Guid riid, out nint ppv);
        void Update(nint pbc);
        void GetProperty(ref PROPERTYKEY key, out nint ppropvar);
        void GetCLSID(ref PROPERTYKEY key, out Guid pclsid);
        void GetFileTime(ref PROPERTYKEY key, out long pft);
        void GetInt32(ref PROPERTYKEY key, out int pi);
        void GetString(ref PROPERTYKEY key, out nint ppsz);
        void GetUInt32(ref PROPERTYKEY key, out uint pui);
        void GetUInt64(ref PROPERTYKEY key, out ulong pull);
        void GetBool(ref PROPERTYKEY key, out int pf);
    }

    /// <summary>
    /// Must match the native layout: a 16-byte Guid followed by a 4-byte pid, 20 bytes in all, with
    /// no padding added.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct PROPERTYKEY
    {
        public Guid fmtid;
        public uint pid;
    }

    /// <summary>
    /// Passed by ref to the COM calls, so TryProbeViaShellProperties copies these readonly fields
    /// into locals first.
    /// </summary>
    private static readonly PROPERTYKEY PkeyMediaDuration = new()
    {
        fmtid = new Guid("64440490-4C8B-11D1-8B70-080036B11A03"),
        pid = 3,
    };

    private static readonly PROPERTYKEY PkeyVideoFrameWidth = new()
    {
        fmtid = new Guid("64440491-4C8B-11D1-8B70-080036B11A03"),
        pid = 3,
    };

    private static readonly PROPERTYKEY PkeyVideoFrameHeight = new()
    {
        fmtid = new Guid("64440491-4C8B-11D1-8B70-080036B11A03"),
        pid = 4,
    };

    /// <summary>
    /// Values are left at 0 when a source cannot supply them; only DurationMs is checked before a
    /// result is accepted.
    /// </summary>
    public sealed class VideoProbeResult
    {
        public int Width { get; init; }
        public int Height { get; init; }
        public long DurationMs { get; init; }
    }

    /// <summary>尺寸与时长（秒传 metaKey），不合成视频帧。</summary>
    public static async Task<VideoProbeResult> ProbeAsync(string filePath)
    {
        // A missing file fails at once instead of reaching the fallbacks, each of which would fail
        // on its own.
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            throw new FileNotFoundException(L10n.S("TcpErr_VideoNotFound"), filePath);
        }

        // Any exception from the WinRT path is logged and swallowed, so control always goes on to
        // the shell probe.
        try
        {
            var winRtProbe = await TryProbeViaWinRtAsync(filePath).ConfigureAwait(false);
            if (winRtProbe != null && IsUsable(winRtProbe))
            {
                MobileTcpDebugLoginService.LogStatic(
                    $"video probe winrt ok w={winRtProbe.Width} h={winRtProbe.Height} durationMs={winRtProbe.DurationMs}");
                return winRtProbe;
            }

            // Reached when WinRT answered but the duration was under one second; the shell probe
            // is tried next.
            if (winRtProbe != null)
            {
                MobileTcpDebugLoginService.LogStatic(
                    $"video probe winrt incomplete w={winRtProbe.Width} h={winRtProbe.Height} durationMs={winRtProbe.DurationMs}, try mediaplayer");
            }
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic("video probe winrt failed: " + ex.Message);
        }

        try
        {
            // Runs on a thread-pool thread so the synchronous COM calls do not block the caller.
            var shellProps = await Task.Run(() => TryProbeViaShellProperties(filePath)).ConfigureAwait(false);
            if (shellProps != null && IsUsable(shellProps))
            {
                MobileTcpDebugLoginService.LogStatic(
                    $"video probe shell ok w={shellProps.Width} h={shellProps.Height} durationMs={shellProps.DurationMs}");
                return shellProps;
            }
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic("video probe shell failed: " + ex.Message);
        }

        // Last resort: its result is returned even if the duration is short or zero, and its
        // timeout or failure exceptions reach the caller.
        return await ProbeViaMediaPlayerAsync(filePath).ConfigureAwait(false);
    }

    /// <summary>
    /// Width and height are not checked, so for example a 0x0 result with 2000 ms passes, while
    /// 1920x1080 with 800 ms does not.
    /// </summary>
    private static bool IsUsable(VideoProbeResult r)
        => r.DurationMs >= 1000;

    private static async Task<VideoProbeResult?> TryProbeViaWinRtAsync(string filePath)
    {
        var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(filePath);
        var props = await file.Properties.GetVideoPropertiesAsync();
        var duration = props.Duration;
        // Truncates fractional milliseconds; a duration of 999.9 ms becomes 999 and fails
        // IsUsable.
        var durationMs = (long)duration.TotalMilliseconds;
        return new VideoProbeResult
        {
            Width = (int)props.Width,
            Height = (int)props.Height,
            DurationMs = durationMs,
        };
    }

    private static VideoProbeResult? TryProbeViaShellProperties(string filePath)
    {
        // Same GUID as the IShellItem2 attribute, so the returned object can be cast to that
        // interface below.
        var shellItemGuid = new Guid("7e9fb0d3-919f-4307-ab2e-9b1860310c93");
        SHCreateItemFromParsingName(filePath, nint.Zero, ref shellItemGuid, out var itemObj);
        if (itemObj is not IShellItem2 item)
        {
            return null;
        }

        var keyDuration = PkeyMediaDuration;
        var keyWidth = PkeyVideoFrameWidth;
        var keyHeight = PkeyVideoFrameHeight;

        long durationMs = 0;
        var width = 0;
        var height = 0;

        try
        {
            // Each property is read in its own try so a missing duration still leaves width and
            // height to be read, and the other way round.
            item.GetUInt64(ref keyDuration, out var durationTicks);
            if (durationTicks > 0)
            {
                // The value is treated as 100-ns ticks, so 12,345,678,900 ticks becomes 1,234,567
                // ms.
                durationMs = (long)(durationTicks / 10_000);
            }
        }
        catch
        {
            // ignored
        }

        try
        {
            item.GetUInt32(ref keyWidth, out var w);
            width = (int)w;
        }
        catch
        {
            // ignored
        }

        try
        {
            item.GetUInt32(ref keyHeight, out var h);
            height = (int)h;
        }
        catch
        {
            // ignored
        }

        // Null only when all three reads gave nothing; a partial result is returned and left for
        // IsUsable to judge.
        if (durationMs <= 0 && width <= 0 && height <= 0)
        {
            return null;
        }

        return new VideoProbeResult
        {
            Width = width,
            Height = height,
            DurationMs = durationMs,
        };
    }

    private static Task<VideoProbeResult> ProbeViaMediaPlayerAsync(string filePath)
    {
        // Continuations run asynchronously so completing the task from a dispatcher callback does
        // not run the awaiting code inline on the UI thread.
        var tcs = new TaskCompletionSource<VideoProbeResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher == null)
        {
            tcs.TrySetException(new InvalidOperationException(L10n.S("TcpErr_AppNotReadyVideo")));
            return tcs.Task;
        }

        // Shared latch between the timeout and the player callbacks: whichever CompareExchange
        // moves it from 0 to 1 first decides the outcome, and every later attempt returns without
        // acting.
        var completed = 0;
        // Set on the dispatcher when the player is created; it can still be null when the timeout
        // fires if the open action has not run yet.
        System.Windows.Media.MediaPlayer? playerRef = null;

        // Timeout branch: if it wins the latch it asks the dispatcher to close the player and
        // faults the task with a TimeoutException.
        _ = Task.Delay(MediaPlayerTimeout).ContinueWith(_ =>
        {
            if (Interlocked.CompareExchange(ref completed, 1, 0) != 0)
            {
                return;
            }

            try
            {
                dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        playerRef?.Close();
                    }
                    catch
                    {
                        // ignored
                    }
                }));
            }
            catch
            {
                // ignored
            }

            // Runs even if BeginInvoke threw, so the caller always sees the timeout.
            tcs.TrySetException(new TimeoutException(L10n.S("TcpErr_VideoInfoTimeout")));
        }, TaskScheduler.Default);

        // MediaPlayer is created and opened on the dispatcher thread, and its events are raised
        // there.
        _ = dispatcher.BeginInvoke(new Action(() =>
        {
            var player = new System.Windows.Media.MediaPlayer();
            playerRef = player;
            // Declared as null first so each handler can unsubscribe both itself and the other
            // one.
            System.EventHandler? openedHandler = null;
            EventHandler<System.Windows.Media.ExceptionEventArgs>? failedHandler = null;
            // Handlers detach before finishing, so a later event on the same player has nothing to
            // run.
            openedHandler = (_, _) =>
            {
                player.MediaOpened -= openedHandler;
                player.MediaFailed -= failedHandler;

                var w = player.NaturalVideoWidth;
                var h = player.NaturalVideoHeight;
                long durationMs = 0;
                // Without a known timespan the duration stays 0.
                if (player.NaturalDuration.HasTimeSpan)
                {
                    durationMs = (long)player.NaturalDuration.TimeSpan.TotalMilliseconds;
                }

                // The player is closed and the result set only if this path wins the latch against
                // the timeout.
                finishWithAction(() =>
                {
                    try
                    {
                        player.Close();
                    }
                    catch
                    {
                        // ignored
                    }

                    MobileTcpDebugLoginService.LogStatic(
                        $"video probe mediaplayer ok w={w} h={h} durationMs={durationMs}");
                    tcs.TrySetResult(new VideoProbeResult
                    {
                        Width = w,
                        Height = h,
                        DurationMs = durationMs,
                    });
                });
            };

            // Uses the player's own error when there is one, otherwise a localized generic
            // failure.
            failedHandler = (_, e) =>
            {
                player.MediaOpened -= openedHandler;
                player.MediaFailed -= failedHandler;
                finishWithAction(() =>
                {
                    player.Close();
                    tcs.TrySetException(
                        e.ErrorException ?? new InvalidOperationException(L10n.S("TcpErr_VideoInfoFailed")));
                });
            };

            player.MediaOpened += openedHandler;
            player.MediaFailed += failedHandler;

            // Any exception thrown by the action, such as from Close, is passed on to the task
            // instead of escaping into the dispatcher.
            void finishWithAction(Action action)
            {
                if (Interlocked.CompareExchange(ref completed, 1, 0) != 0)
                {
                    return;
                }

                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                }
            }

            try
            {
                // Needs an absolute path; a relative one throws here and takes the catch path
                // below.
                player.Open(new Uri(filePath, UriKind.Absolute));
            }
            catch (Exception ex)
            {
                player.MediaOpened -= openedHandler;
                player.MediaFailed -= failedHandler;
                finishWithAction(() =>
                {
                    player.Close();
                    tcs.TrySetException(ex);
                });
            }
        }));

        return tcs.Task;
    }
}

/// <summary>Windows 资源管理器同款视频缩略图（优先）。</summary>
internal static class ImVideoShellThumbHelper
{
    /// <summary>
    /// Used as the riid for SHCreateItemFromParsingName; the object returned is then cast to
    /// IShellItemImageFactory.
    /// </summary>
    private static readonly Guid ShellItemGuid = new("43826d1e-e718-42ee-bc55-a1e261c37bfe");
    private static readonly Guid ShellItemImageFactoryGuid = new("bcc18b79-ba16-442f-80c4-8a59db839a14");
    private const int SiigpfResizeToFit = 0x00;
    private const int SiigbfBiggerSizeOk = 0x01;
    private const int SiigbfThumbnailOnly = 0x08;
    /// <summary>
    /// Default request size for the shell; TrySaveJpeg later shrinks the longer side to
    /// OutgoingThumbMaxEdge.
    /// </summary>
    private const int ShellThumbRequestMaxEdge = 1280;
    private const int OutgoingThumbMaxEdge = 800;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    private static extern void SHCreateItemFromParsingName(
        [MarshalAs(UnmanagedType.LPWStr)] string pszPath,
        nint pbc,
        ref Guid riid,
        [MarshalAs(UnmanagedType.Interface)] out object ppv);

    /// <summary>
    /// Frees the HBITMAP that GetImage hands back, which the caller owns.
    /// </summary>
    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(nint hObject);

    [ComImport]
    [Guid("bcc18b79-ba16-442f-80c4-8a59db839a14")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemImageFactory
    {
        /// <summary>
        /// Single slot, so it must stay the only member for the vtable call to reach GetImage.
        /// </summary>
        void GetImage(SIZE size, int flags, out nint phbm);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SIZE
    {
        public int cx;
        public int cy;
    }

    /// <summary>Shell 缩略图；返回 null 表示需由调用方兜底。</summary>
    public static System.Windows.Media.Imaging.BitmapSource? TryLoadThumbnail(string videoPath, int maxEdge = ShellThumbRequestMaxEdge)
    {
        if (string.IsNullOrWhiteSpace(videoPath) || !File.Exists(videoPath))
        {
            return null;
        }

        // The first attempt asks for a real thumbnail only; if that gives nothing, the second
        // drops SiigbfThumbnailOnly so the shell may return another kind of image.
        return TryLoadThumbnailCore(videoPath, maxEdge, SiigbfBiggerSizeOk | SiigbfThumbnailOnly)
               ?? TryLoadThumbnailCore(videoPath, maxEdge, SiigbfBiggerSizeOk);
    }

    private static System.Windows.Media.Imaging.BitmapSource? TryLoadThumbnailCore(
        string videoPath,
        int maxEdge,
        int flags)
    {
        try
        {
            var guid = ShellItemGuid;
            SHCreateItemFromParsingName(videoPath, nint.Zero, ref guid, out var item);
            var factory = (IShellItemImageFactory)item;
            // The requested size is a square of maxEdge, and SiigbfBiggerSizeOk lets the shell
            // return a larger bitmap.
            factory.GetImage(new SIZE { cx = maxEdge, cy = maxEdge }, flags, out var hbmp);
            if (hbmp == nint.Zero)
            {
                return null;
            }

            try
            {
                var source = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                    hbmp,
                    nint.Zero,
                    System.Windows.Int32Rect.Empty,
                    System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
                // Frozen before the handle is deleted in finally, and so that the bitmap can be
                // used from other threads.
                source.Freeze();
                return source;
            }
            finally
            {
                DeleteObject(hbmp);
            }
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic("video shell thumb failed: " + ex.Message);
            return null;
        }
    }

    /// <summary>投递前压缩：JPEG 长边上限 800px。</summary>
    public static bool TrySaveJpeg(System.Windows.Media.Imaging.BitmapSource source, string outputPath, int quality = 85)
    {
        try
        {
            // Always scaled to OutgoingThumbMaxEdge, whatever size the source came in.
            var scaled = ScaleToMaxEdge(source, OutgoingThumbMaxEdge);
            var encoder = new System.Windows.Media.Imaging.JpegBitmapEncoder
            {
                QualityLevel = Math.Clamp(quality, 1, 100),
            };
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(scaled));
            Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
            // File.Create replaces any existing file at outputPath.
            using var stream = File.Create(outputPath);
            encoder.Save(stream);
            MobileTcpDebugLoginService.LogStatic(
                $"video thumb jpeg saved {scaled.PixelWidth}x{scaled.PixelHeight} q={quality}");
            return true;
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic("video thumb jpeg save failed: " + ex.Message);
            return false;
        }
    }

    private static System.Windows.Media.Imaging.BitmapSource ScaleToMaxEdge(
        System.Windows.Media.Imaging.BitmapSource source,
        int maxEdge)
    {
        // Sources that already fit are returned unchanged, never enlarged.
        if (source.PixelWidth <= maxEdge && source.PixelHeight <= maxEdge)
        {
            return source;
        }

        // Uniform scale from the tighter side: 1920x1080 at 800 gives min(0.4167, 0.7407) =
        // 0.4167, about 800x450.
        var scale = Math.Min((double)maxEdge / source.PixelWidth, (double)maxEdge / source.PixelHeight);
        var targetW = Math.Max(1, (int)(source.PixelWidth * scale));
        var targetH = Math.Max(1, (int)(source.PixelHeight * scale));
        var transformed = new System.Windows.Media.Imaging.TransformedBitmap(
            source,
            new System.Windows.Media.ScaleTransform(scale, scale));
        transformed.Freeze();
        return transformed;
    }
}

/// <summary>重试用：输入栏缩略图 / 落盘封面。</summary>
internal static class ImVideoThumbHelper
{
    /// <summary>
    /// Runs the whole lookup on the dispatcher because both the shell call and the MediaElement
    /// grab create WPF objects there.
    /// </summary>
    public static Task<System.Windows.Media.Imaging.BitmapSource?> TryLoadPreviewBitmapAsync(
        string videoPath,
        int maxEdge = 320)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher == null)
        {
            // Without a running WPF application there is no dispatcher, so the result is null
            // instead of an exception.
            return Task.FromResult<System.Windows.Media.Imaging.BitmapSource?>(null);
        }

        // InvokeAsync with an async lambda yields an operation whose result is itself a task;
        // Unwrap exposes the inner bitmap task.
        return dispatcher.InvokeAsync(async () =>
        {
            if (string.IsNullOrWhiteSpace(videoPath) || !File.Exists(videoPath))
            {
                return (System.Windows.Media.Imaging.BitmapSource?)null;
            }

            var preview = ImVideoShellThumbHelper.TryLoadThumbnail(videoPath, maxEdge);
            if (preview == null)
            {
                MobileTcpDebugLoginService.LogStatic("video compose preview: shell empty, try mediaelement");
                preview = await TryExtractFirstFrameWithMediaElementAsync(videoPath);
            }

            if (preview == null)
            {
                return (System.Windows.Media.Imaging.BitmapSource?)null;
            }

            // A MediaElement frame is already frozen; this also covers any image that is not.
            if (preview.CanFreeze && !preview.IsFrozen)
            {
                preview.Freeze();
            }

            return preview;
        }).Task.Unwrap();
    }

    /// <summary>
    /// Same flow as the preview, but requests a 1280-px shell image and writes it to disk as JPEG;
    /// false means no frame or no file.
    /// </summary>
    public static Task<bool> TryCreateThumbFileAsync(string videoPath, string outputPath, int quality = 85)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher == null)
        {
            return Task.FromResult(false);
        }

        return dispatcher.InvokeAsync(async () =>
        {
            if (string.IsNullOrWhiteSpace(videoPath) || !File.Exists(videoPath))
            {
                return false;
            }

            const int shellThumbRequestMaxEdge = 1280;
            var source = ImVideoShellThumbHelper.TryLoadThumbnail(videoPath, shellThumbRequestMaxEdge);
            if (source == null)
            {
                MobileTcpDebugLoginService.LogStatic("video shell thumb empty, try mediaelement fallback");
                source = await TryExtractFirstFrameWithMediaElementAsync(videoPath);
            }

            if (source == null)
            {
                return false;
            }

            return ImVideoShellThumbHelper.TrySaveJpeg(source, outputPath, quality);
        }).Task.Unwrap();
    }

    /// <summary>WPF MediaElement 离屏抓帧，需主线程。</summary>
    private static async Task<System.Windows.Media.Imaging.BitmapSource?> TryExtractFirstFrameWithMediaElementAsync(
        string videoPath)
    {
        // Set true on MediaOpened and false on MediaFailed; the wait below gives it 15 seconds.
        var opened = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        // Manual LoadedBehavior lets Play and Pause drive the element directly, and
        // ScrubbingEnabled makes a paused seek show a frame.
        var element = new System.Windows.Controls.MediaElement
        {
            LoadedBehavior = System.Windows.Controls.MediaState.Manual,
            UnloadedBehavior = System.Windows.Controls.MediaState.Close,
            ScrubbingEnabled = true,
            Volume = 0,
            Stretch = System.Windows.Media.Stretch.None,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            VerticalAlignment = System.Windows.VerticalAlignment.Top,
        };

        var host = new System.Windows.Controls.Grid
        {
            Background = System.Windows.Media.Brushes.Black,
        };
        host.Children.Add(element);

        // A 1x1 transparent window placed far off-screen gives the element a shown visual tree
        // without being visible to the user.
        var window = new System.Windows.Window
        {
            Width = 1,
            Height = 1,
            WindowStyle = System.Windows.WindowStyle.None,
            ShowInTaskbar = false,
            ShowActivated = false,
            Opacity = 0,
            Left = -20000,
            Top = -20000,
            Content = host,
        };

        try
        {
            // Pauses and seeks to 10 ms so a still frame is shown.
            element.MediaOpened += (_, _) =>
            {
                try
                {
                    element.Pause();
                    element.Position = TimeSpan.FromMilliseconds(10);
                }
                catch
                {
                    // ignored
                }

                opened.TrySetResult(true);
            };

            element.MediaFailed += (_, _) =>
            {
                opened.TrySetResult(false);
            };

            window.Show();
            element.Source = new Uri(videoPath, UriKind.Absolute);
            element.Play();

            // A timeout makes WaitAsync throw, which ends in the catch and returns null; zero
            // dimensions, as with audio-only media, also return null.
            if (!await opened.Task.WaitAsync(TimeSpan.FromSeconds(15))
                || element.NaturalVideoWidth <= 0
                || element.NaturalVideoHeight <= 0)
            {
                return null;
            }

            // Gives the seek time to put a frame on screen before capture.
            await Task.Delay(300);

            var width = element.NaturalVideoWidth;
            var height = element.NaturalVideoHeight;
            // Lays the element out at the video's natural size, since the host window is only 1x1
            // and Stretch is None.
            element.Measure(new System.Windows.Size(width, height));
            element.Arrange(new System.Windows.Rect(0, 0, width, height));

            // At 96 DPI one device-independent unit is one pixel, so the bitmap matches the
            // video's natural pixel size.
            var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(
                width,
                height,
                96,
                96,
                System.Windows.Media.PixelFormats.Pbgra32);
            rtb.Render(element);
            rtb.Freeze();
            MobileTcpDebugLoginService.LogStatic($"video mediaelement thumb ok {width}x{height}");
            return rtb;
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic("video mediaelement thumb failed: " + ex.Message);
            return null;
        }
        finally
        {
            try
            {
                element.Stop();
            }
            catch
            {
                // ignored
            }

            try
            {
                element.Source = null;
                element.Close();
            }
            catch
            {
                // ignored
            }

            window.Close();
        }
    }
}
