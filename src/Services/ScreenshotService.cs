/*
 * Captures all monitors as one image, lets the user edit it in a modal overlay, and saves results
 * as encrypted PNG files under the temp folder. CaptureWithEditor grabs the screen first, hands
 * the frozen bitmap to the overlay, and returns the overlay's result path. The bounds come from
 * GetSystemMetrics with the virtual-screen indexes, so the capture spans every monitor in physical
 * pixels.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;
using PigeonChat.Views;

namespace PigeonChat.Services;

public static class ScreenshotService
{
    /// <summary>
    /// Stays set for the whole capture and editing session, so a second request returns null
    /// instead of opening another overlay. It is reset in finally even when the capture throws.
    /// </summary>
    private static bool _isCapturing;
    private const int SmXvirtualscreen = 76;
    private const int SmYvirtualscreen = 77;
    private const int SmCxvirtualscreen = 78;
    private const int SmCyvirtualscreen = 79;

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int nIndex);

    public static bool IsCapturing => _isCapturing;

    public static string? CaptureWithEditor(System.Windows.Window owner)
    {
        if (_isCapturing)
            return null;

        _isCapturing = true;
        try
        {
            var source = CaptureVirtualScreenBitmap();
            if (source is null)
                return null;

            var overlay = new ScreenshotOverlayWindow(source)
            {
                Owner = owner
            };
            // Only a dialog that returns true yields a path; cancelling or closing gives null.
            return overlay.ShowDialog() == true ? overlay.ResultFilePath : null;
        }
        finally
        {
            _isCapturing = false;
        }
    }

    public static BitmapSource? CaptureVirtualScreenBitmap()
    {
        // The virtual-screen origin can be negative when a monitor sits left of or above the
        // primary one, for example x = -1920 with width 3840. CopyFromScreen starts there and
        // writes to 0,0 of the bitmap.
        var x = GetSystemMetrics(SmXvirtualscreen);
        var y = GetSystemMetrics(SmYvirtualscreen);
        var width = GetSystemMetrics(SmCxvirtualscreen);
        var height = GetSystemMetrics(SmCyvirtualscreen);
        if (width <= 0 || height <= 0)
            return null;

        using var bitmap = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
        {
            graphics.CopyFromScreen(x, y, 0, 0, new System.Drawing.Size(width, height),
                System.Drawing.CopyPixelOperation.SourceCopy);
        }

        return ToBitmapSource(bitmap);
    }

    public static string SavePngToTemp(BitmapSource source)
    {
        var dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "PigeonChat", "Screenshots");
        System.IO.Directory.CreateDirectory(dir);
        var path = System.IO.Path.Combine(dir, $"shot_{DateTime.Now:yyyyMMdd_HHmmss_fff}.png");
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(source));
        // The PNG bytes go to a sibling temporary file first, and LocalMediaCrypto.EncryptFile
        // writes the returned path from that file. The plain file is deleted whether or not
        // encryption succeeds.
        var plainPath = path + ".plain_tmp";
        try
        {
            using (var stream = System.IO.File.Create(plainPath))
                encoder.Save(stream);
            LocalDb.LocalMediaCrypto.EncryptFile(plainPath, path);
        }
        finally
        {
            try
            {
                System.IO.File.Delete(plainPath);
            }
            catch
            {
                // ignored
            }
        }

        return path;
    }

    public static (int X, int Y, int Width, int Height) GetVirtualScreenPixels()
    {
        return (
            GetSystemMetrics(SmXvirtualscreen),
            GetSystemMetrics(SmYvirtualscreen),
            GetSystemMetrics(SmCxvirtualscreen),
            GetSystemMetrics(SmCyvirtualscreen));
    }

    private static BitmapSource ToBitmapSource(System.Drawing.Bitmap bitmap)
    {
        var rect = new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height);
        var data = bitmap.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly,
            System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            // Format32bppArgb stores bytes as B, G, R, A in memory, which matches Bgra32. The
            // buffer size is stride times height.
            var source = BitmapSource.Create(
                data.Width,
                data.Height,
                bitmap.HorizontalResolution,
                bitmap.VerticalResolution,
                System.Windows.Media.PixelFormats.Bgra32,
                null,
                data.Scan0,
                data.Stride * data.Height,
                data.Stride);
            // Freezing makes the image read-only and usable from other threads.
            source.Freeze();
            return source;
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
    }
}
