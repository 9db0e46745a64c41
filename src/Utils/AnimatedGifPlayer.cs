/*
 * Plays an animated GIF on a WPF Image by decoding all frames up front, compositing each onto a
 * canvas the size of the GIF's logical screen, and swapping the Image's Source on a
 * DispatcherTimer. TryStart is the only way to get an instance. It reads the file through
 * LocalMediaCrypto, builds the list of frozen composed frames with their delays, shows the first
 * one, and starts the timer only when there is more than one frame. Each tick, Advance moves to
 * the next entry and sets the timer to that frame's delay. Dispose stops the timer and empties the
 * list, but the Image keeps the last frame it showed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using PigeonChat.LocalDb;

namespace PigeonChat.Utils;

/// <summary>在 WPF Image 上逐帧播放 GIF（图片库表情动图）。</summary>
public sealed class AnimatedGifPlayer : IDisposable
{
    private readonly Image _target;
    /// <summary>
    /// Each entry is a full-canvas bitmap already composed over the frames before it, paired with
    /// how long it stays on screen. Index 0 is shown first.
    /// </summary>
    private readonly List<(BitmapSource Source, int DelayMs)> _frames = new();
    private DispatcherTimer? _timer;
    private int _index;
    private bool _disposed;

    private AnimatedGifPlayer(Image target)
    {
        _target = target;
    }

    public int PixelWidth { get; private set; }

    public int PixelHeight { get; private set; }

    /// <summary>
    /// The extension is checked first, and the stream is read only when the extension is not .gif.
    /// The content test accepts the GIF87a and GIF89a signatures. Any failure to open or read
    /// answers false instead of throwing.
    /// </summary>
    public static bool LooksLikeGif(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;
        if (Path.GetExtension(path).Equals(".gif", StringComparison.OrdinalIgnoreCase))
            return true;
        try
        {
            using var fs = LocalMediaCrypto.OpenRead(path);
            Span<byte> header = stackalloc byte[6];
            var read = fs.Read(header);
            return read >= 6
                && header[0] == (byte)'G'
                && header[1] == (byte)'I'
                && header[2] == (byte)'F'
                && header[3] == (byte)'8'
                && (header[4] == (byte)'7' || header[4] == (byte)'9')
                && header[5] == (byte)'a';
        }
        catch
        {
            return false;
        }
    }

    /// <summary>解码并开始播放；单帧 GIF 仅设首帧静态图。</summary>
    public static AnimatedGifPlayer? TryStart(Image target, string? path)
    {
        if (target is null || string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return null;

        try
        {
            using var fs = LocalMediaCrypto.OpenRead(path);
            using var ms = new MemoryStream();
            // The whole file is buffered into a seekable MemoryStream. That stream stays open
            // until the try block ends, so every frame is decoded while it is still available.
            fs.CopyTo(ms);
            ms.Position = 0;
            if (ms.Length < 6)
                return null;

            var decoder = new GifBitmapDecoder(
                ms,
                BitmapCreateOptions.PreservePixelFormat,
                BitmapCacheOption.OnLoad);
            if (decoder.Frames.Count == 0)
                return null;

            // Frames after the first may cover only part of the logical screen, so each one is
            // drawn over the canvas left by the previous frame's disposal method.
            var screen = decoder.Metadata as BitmapMetadata;
            // The logical screen size becomes the canvas size. A missing field reads as 0 and
            // falls back to the first frame's size: no screen width and a 120-pixel-wide first
            // frame gives PixelWidth 120.
            var screenWidth = ReadGifNumber(screen, "/logscrdesc/Width");
            var screenHeight = ReadGifNumber(screen, "/logscrdesc/Height");
            var player = new AnimatedGifPlayer(target)
            {
                PixelWidth = screenWidth > 0 ? screenWidth : decoder.Frames[0].PixelWidth,
                PixelHeight = screenHeight > 0 ? screenHeight : decoder.Frames[0].PixelHeight,
            };
            BitmapSource? canvas = null;
            foreach (var frame in decoder.Frames)
            {
                var delay = ReadFrameDelayMs(frame);
                var meta = frame.Metadata as BitmapMetadata;
                var area = new Rect(
                    ReadGifNumber(meta, "/imgdesc/Left"),
                    ReadGifNumber(meta, "/imgdesc/Top"),
                    frame.PixelWidth,
                    frame.PixelHeight);
                // Composed frames are frozen so the same BitmapSource can be reassigned on every
                // tick without being tied to a mutable decoder state.
                var composed = Compose(canvas, frame, area, player.PixelWidth, player.PixelHeight);
                player._frames.Add((composed, delay));
                // Disposal 2 restores the frame's area to the (transparent) background, 3 restores
                // the canvas as it was before this frame; anything else leaves the frame in place.
                var disposal = ReadGifNumber(meta, "/grctlext/Disposal");
                // With three frames where frame 1 has disposal 2, frame 2 is drawn over frame 1's
                // result with frame 1's rectangle made transparent. With disposal 3 instead, frame
                // 2 is drawn over the canvas that frame 1 itself was drawn onto.
                if (disposal == 2)
                    canvas = Compose(canvas, null, area, player.PixelWidth, player.PixelHeight);
                else if (disposal != 3)
                    canvas = composed;
            }

            if (player._frames.Count == 0)
                return null;

            // A single-frame GIF gets no timer and stays static, but the player is still returned.
            target.Source = player._frames[0].Source;
            if (player._frames.Count > 1)
                player.StartTimer();
            return player;
        }
        catch (Exception ex)
        {
            try
            {
                MobileTcp.MobileTcpDebugLoginService.LogStatic($"gif decode failed: {ex.Message}");
            }
            catch
            {
                // ignore
            }

            return null;
        }
    }

    private void StartTimer()
    {
        // DispatcherTimer ticks on the dispatcher of the thread that creates it, so TryStart has
        // to run on the thread that owns the Image. The first interval is frame 0's delay, because
        // frame 0 is already on screen.
        _timer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(_frames[0].DelayMs),
        };
        _timer.Tick += (_, _) => Advance();
        _timer.Start();
    }

    private void Advance()
    {
        if (_disposed || _frames.Count == 0)
            return;
        // The modulo makes playback loop: with 3 frames the index runs 0, 1, 2, 0, and so on.
        _index = (_index + 1) % _frames.Count;
        var (source, delay) = _frames[_index];
        _target.Source = source;
        // The interval becomes the delay of the frame just shown, so each frame stays up for its
        // own delay.
        if (_timer is not null)
            _timer.Interval = TimeSpan.FromMilliseconds(delay);
    }

    /// <summary>
    /// GIF delays are stored in hundredths of a second. A positive value is converted to
    /// milliseconds with a 20 ms floor, and a missing, zero, unreadable or non-integer value gives
    /// 100 ms. For example, 5 gives 50 ms, 1 gives 20 ms and 0 gives 100 ms.
    /// </summary>
    private static int ReadFrameDelayMs(BitmapFrame frame)
    {
        try
        {
            if (frame.Metadata is BitmapMetadata meta && meta.ContainsQuery("/grctlext/Delay"))
            {
                var raw = meta.GetQuery("/grctlext/Delay");
                var cs = raw switch
                {
                    ushort u => u,
                    short s => s,
                    int i => i,
                    _ => 0,
                };
                if (cs > 0)
                    return Math.Max(20, cs * 10);
            }
        }
        catch
        {
            // ignore
        }

        return 100;
    }

    /// <summary>Draws <paramref name="frame"/> at <paramref name="area"/> over
    /// <paramref name="canvas"/>; with no frame, returns the canvas with that area cleared.</summary>
    private static BitmapSource Compose(
        BitmapSource? canvas, BitmapSource? frame, Rect area, int width, int height)
    {
        var full = new Rect(0, 0, width, height);
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            if (canvas is not null)
            {
                if (frame is null)
                {
                    // When clearing, the old canvas is drawn through a clip that excludes the
                    // frame rectangle, which leaves that rectangle transparent in the new bitmap.
                    dc.PushClip(new CombinedGeometry(
                        GeometryCombineMode.Exclude,
                        new RectangleGeometry(full),
                        new RectangleGeometry(area)));
                }

                dc.DrawImage(canvas, full);
                if (frame is null)
                    dc.Pop();
            }

            if (frame is not null)
                dc.DrawImage(frame, area);
        }

        // At 96 DPI one device-independent unit is one pixel, so the pixel-based area rectangle
        // lines up. Pbgra32 keeps transparency.
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>Reads a GIF block field (logical screen size, image offset, disposal method) as an
    /// int; a missing field or any read failure counts as 0.</summary>
    private static int ReadGifNumber(BitmapMetadata? meta, string query)
    {
        try
        {
            if (meta is not null && meta.ContainsQuery(query))
            {
                return meta.GetQuery(query) switch
                {
                    byte b => b,
                    ushort u => u,
                    short s => s,
                    int i => i,
                    _ => 0,
                };
            }
        }
        catch
        {
            // ignore
        }

        return 0;
    }

    /// <summary>
    /// Calling this again does nothing. A Tick that is already queued returns early through the
    /// _disposed check.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _timer?.Stop();
        _timer = null;
        _frames.Clear();
    }
}
