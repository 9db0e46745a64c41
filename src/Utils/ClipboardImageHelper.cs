/*
 * Pulls an image out of the Windows clipboard for pasting, trying several clipboard
 * representations in turn until one yields a picture. TryGetImage first looks for a copied image
 * file and returns its path. It then tries encoded PNG data, then a raw device-independent bitmap
 * rebuilt into a BMP file in memory, then the WinForms and WPF image getters. Each source sits in
 * its own try block, so a failure in one only moves on to the next. Bitmaps are frozen before
 * being returned.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using WpfClipboard = System.Windows.Clipboard;
using WinFormsClipboard = System.Windows.Forms.Clipboard;

namespace PigeonChat.Utils;

/// <summary>从剪贴板读取图片（截图/文件复制）。</summary>
public static class ClipboardImageHelper
{
    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr hObject);

    /// <summary>
    /// On success only one output is set: existingFilePath for a copied file, or bitmap for image
    /// data; false means no source produced an image.
    /// </summary>
    public static bool TryGetImage(out BitmapSource? bitmap, out string? existingFilePath)
    {
        bitmap = null;
        existingFilePath = null;

        try
        {
            if (WinFormsClipboard.ContainsFileDropList())
            {
                foreach (string path in WinFormsClipboard.GetFileDropList())
                {
                    // The first file that exists and has an image extension is returned, and the
                    // rest of the list is ignored.
                    if (IsImageFile(path))
                    {
                        existingFilePath = path;
                        return true;
                    }
                }
            }
        }
        catch
        {
            // ignore
        }

        try
        {
            var dataObject = WpfClipboard.GetDataObject();
            if (dataObject is not null && TryFromPng(dataObject, out bitmap))
                return true;

            if (dataObject is not null && TryFromDib(dataObject, out bitmap))
                return true;
        }
        catch
        {
            // ignore
        }

        try
        {
            if (WinFormsClipboard.ContainsImage())
            {
                using var image = WinFormsClipboard.GetImage();
                if (image is not null)
                {
                    bitmap = ToBitmapSource(image);
                    return bitmap is not null;
                }
            }
        }
        catch
        {
            // ignore
        }

        try
        {
            if (WpfClipboard.ContainsImage())
            {
                var wpfImage = WpfClipboard.GetImage();
                if (wpfImage is not null)
                {
                    bitmap = wpfImage;
                    return true;
                }
            }
        }
        catch
        {
            // ignore
        }

        return false;
    }

    /// <summary>
    /// Diagnostic text listing every clipboard format, including ones the data object can convert
    /// to; errors come back as text instead of being thrown.
    /// </summary>
    public static string DescribeFormats()
    {
        try
        {
            var data = WpfClipboard.GetDataObject();
            if (data is null)
                return "(null)";
            return string.Join(", ", data.GetFormats(true) ?? Array.Empty<string>());
        }
        catch (Exception ex)
        {
            return "error: " + ex.Message;
        }
    }

    private static bool TryFromPng(System.Windows.IDataObject data, out BitmapSource? bitmap)
    {
        bitmap = null;
        foreach (var format in new[] { "PNG", "image/png", "Format17" })
        {
            if (!data.GetDataPresent(format, false))
                continue;

            try
            {
                using var stream = CopyToMemoryStream(data.GetData(format, false));
                // Eight bytes is the length of the PNG signature, so anything shorter cannot be a
                // PNG.
                if (stream is null || stream.Length < 8)
                    continue;

                stream.Position = 0;
                var decoder = new BitmapImage();
                decoder.BeginInit();
                // OnLoad decodes the whole image during EndInit, which lets the using block
                // dispose the stream right afterwards.
                decoder.CacheOption = BitmapCacheOption.OnLoad;
                decoder.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                decoder.StreamSource = stream;
                decoder.EndInit();
                decoder.Freeze();
                bitmap = decoder;
                return true;
            }
            catch
            {
                // try next format
            }
        }

        return false;
    }

    private static bool TryFromDib(System.Windows.IDataObject data, out BitmapSource? bitmap)
    {
        bitmap = null;
        if (!data.GetDataPresent(System.Windows.DataFormats.Dib, false) &&
            !data.GetDataPresent(System.Windows.DataFormats.Dib, true))
        {
            return false;
        }

        try
        {
            var raw = data.GetData(System.Windows.DataFormats.Dib, false)
                      ?? data.GetData(System.Windows.DataFormats.Dib, true);
            using var dibStream = CopyToMemoryStream(raw);
            // Forty bytes is the size of a BITMAPINFOHEADER, the least that BuildBmpFileHeader
            // needs to read its fields.
            if (dibStream is null || dibStream.Length < 40)
                return false;

            var dib = dibStream.ToArray();
            // Clipboard DIB data lacks the 14-byte BMP file header that the BitmapFrame decoder
            // needs, so one is built and prepended.
            var header = BuildBmpFileHeader(dib);
            using var bmpStream = new MemoryStream(header.Length + dib.Length);
            bmpStream.Write(header, 0, header.Length);
            bmpStream.Write(dib, 0, dib.Length);
            bmpStream.Position = 0;

            var frame = BitmapFrame.Create(bmpStream, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad);
            frame.Freeze();
            bitmap = frame;
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static byte[] BuildBmpFileHeader(byte[] dib)
    {
        // Reads biSize, biBitCount, biCompression and biClrUsed from the BITMAPINFOHEADER at the
        // start of the DIB.
        var dibHeaderSize = BitConverter.ToInt32(dib, 0);
        var bitCount = dib.Length >= 16 ? BitConverter.ToInt16(dib, 14) : (short)0;
        var clrUsed = dib.Length >= 36 ? BitConverter.ToInt32(dib, 32) : 0;
        var compression = dib.Length >= 20 ? BitConverter.ToInt32(dib, 16) : 0;
        var colorTable = 0;
        // Only formats of 8 bits or fewer carry a palette; the three color masks for BI_BITFIELDS
        // follow a 40-byte header and are added here.
        if (bitCount is > 0 and <= 8)
        {
            var entries = clrUsed > 0 ? clrUsed : (1 << bitCount);
            colorTable = entries * 4;
        }

        if (compression == 3 && dibHeaderSize == 40)
            colorTable += 12;

        const int fileHeaderSize = 14;
        // The offset tells the decoder where the pixels begin. A 24-bit DIB with a 40-byte header
        // has no palette, so the offset is 14 + 40 = 54. An 8-bit one with biClrUsed 0 gets 256
        // four-byte entries, giving 1078. A 32-bit BI_BITFIELDS one gives 14 + 40 + 12 = 66.
        var dataOffset = fileHeaderSize + dibHeaderSize + colorTable;
        var fileSize = fileHeaderSize + dib.Length;
        // Bytes 6 to 9 are the reserved fields and stay zero.
        var header = new byte[fileHeaderSize];
        header[0] = (byte)'B';
        header[1] = (byte)'M';
        BitConverter.GetBytes(fileSize).CopyTo(header, 2);
        BitConverter.GetBytes(dataOffset).CopyTo(header, 10);
        return header;
    }

    private static MemoryStream? CopyToMemoryStream(object? raw)
    {
        // A MemoryStream is copied from its start and then its position is restored, so the
        // clipboard's own stream is left as found. Other streams are copied from wherever they
        // stand. Each copy ends positioned at its end, so callers either rewind it or use ToArray.
        if (raw is MemoryStream ms)
        {
            var copy = new MemoryStream();
            var pos = ms.Position;
            ms.Position = 0;
            ms.CopyTo(copy);
            ms.Position = pos;
            return copy;
        }

        if (raw is Stream stream)
        {
            var copy = new MemoryStream();
            stream.CopyTo(copy);
            return copy;
        }

        if (raw is byte[] bytes)
            return new MemoryStream(bytes);

        // Any other payload type yields null, which callers treat as no data.
        return null;
    }

    private static BitmapSource? ToBitmapSource(global::System.Drawing.Image image)
    {
        using var bmp = new Bitmap(image);
        // GetHbitmap creates a GDI handle that garbage collection does not release, so the finally
        // block frees it with DeleteObject even if conversion throws.
        var hBitmap = bmp.GetHbitmap();
        try
        {
            var source = Imaging.CreateBitmapSourceFromHBitmap(
                hBitmap,
                IntPtr.Zero,
                Int32Rect.Empty,
                System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
            source.Freeze();
            return source;
        }
        finally
        {
            DeleteObject(hBitmap);
        }
    }

    private static bool IsImageFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return false;

        var ext = Path.GetExtension(path);
        // Only the extension is checked, case-insensitively; the file contents are not inspected.
        return new[] { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".webp" }
            .Any(e => ext.Equals(e, StringComparison.OrdinalIgnoreCase));
    }
}
