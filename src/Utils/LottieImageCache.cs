/*
 * Decodes a sticker PNG from disk once per path and decode width, then returns the same frozen
 * bitmap on later calls from any thread.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Windows.Media.Imaging;

namespace PigeonChat.Utils;

/// <summary>表情包 PNG 解码缓存，首页推荐与表情面板共用。</summary>
public static class LottieImageCache
{
    private static readonly ConcurrentDictionary<string, BitmapImage> Cache = new(StringComparer.OrdinalIgnoreCase);

    public static BitmapImage? GetOrLoad(string? path, int decodePixelWidth = 0)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return null;
        }

        // The width is part of the key, so "a.png" at 64 px and at full size are cached separately
        // as "a.png|w64" and "a.png". Missing files return null and are never cached.
        var key = decodePixelWidth > 0 ? path + "|w" + decodePixelWidth : path;
        return Cache.GetOrAdd(key, _ => Load(path, decodePixelWidth));
    }

    private static BitmapImage Load(string path, int decodePixelWidth)
    {
        var bmp = new BitmapImage();
        bmp.BeginInit();
        // OnLoad reads the whole file during EndInit, and Freeze makes the bitmap read-only so it
        // can be shared across threads.
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.UriSource = new Uri(path, UriKind.Absolute);
        if (decodePixelWidth > 0)
        {
            bmp.DecodePixelWidth = decodePixelWidth;
        }

        bmp.EndInit();
        bmp.Freeze();
        return bmp;
    }
}
