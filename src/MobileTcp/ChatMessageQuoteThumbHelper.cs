/*
 * Finds a local file path for the small thumbnail beside a quote, for image and video quotes only.
 * Each resolver checks candidates in order: the hint message's local file if it exists; the hint
 * again once its file name matches the parsed quote content; a non-empty cached file; and finally
 * a download into the cache, whose result is returned as is. Quote content that cannot be parsed,
 * or that has no file name, gives null before the cache is checked.
 */
using System.IO;
using PigeonChat.Models;
using PigeonChat.MobileTcp.Models;

namespace PigeonChat.MobileTcp;

/// <summary>
/// 引用条左侧小预览缩略图：仅图片与视频；其他类型或无法取得时返回 null。
/// </summary>
public static class ChatMessageQuoteThumbHelper
{
    public static bool SupportsThumb(int quoteType)
    {
        return quoteType == MobileTcpConst.ChatMsgTypeImage
            || quoteType == MobileTcpConst.ChatMsgTypeVideo;
    }

    public static async Task<string?> ResolveLocalThumbPathAsync(
        int quoteType,
        string quoteContent,
        Message? sourceHint = null)
    {
        // Unsupported types and blank content return null before any file access.
        if (!SupportsThumb(quoteType) || string.IsNullOrWhiteSpace(quoteContent))
        {
            return null;
        }

        return quoteType switch
        {
            MobileTcpConst.ChatMsgTypeImage => await ResolveImageThumbAsync(quoteContent, sourceHint).ConfigureAwait(true),
            MobileTcpConst.ChatMsgTypeVideo => await ResolveVideoThumbAsync(quoteContent, sourceHint).ConfigureAwait(true),
            _ => null
        };
    }

    private static async Task<string?> ResolveImageThumbAsync(string quoteContent, Message? sourceHint)
    {
        // When the hint already has an existing local image, that image is returned without
        // parsing the quote content.
        if (sourceHint != null
            && !string.IsNullOrWhiteSpace(sourceHint.ImageLocalPath)
            && File.Exists(sourceHint.ImageLocalPath!))
        {
            return sourceHint.ImageLocalPath;
        }

        if (!ImageMeta.TryParse(quoteContent, out var meta) || string.IsNullOrWhiteSpace(meta.PhotoName))
        {
            return null;
        }

        if (sourceHint != null
            && string.Equals(sourceHint.ImagePhotoName, meta.PhotoName, StringComparison.Ordinal)
            && !string.IsNullOrWhiteSpace(sourceHint.ImageLocalPath)
            && File.Exists(sourceHint.ImageLocalPath!))
        {
            return sourceHint.ImageLocalPath;
        }

        var cachePath = ImImageService.ResolveCachePath(meta.PhotoName);
        // A cached file of zero length is treated as missing, so the image is downloaded again.
        if (File.Exists(cachePath) && new FileInfo(cachePath).Length > 0)
        {
            return cachePath;
        }

        return await ImImageService.DownloadToCacheAsync(meta.PhotoName).ConfigureAwait(true);
    }

    private static async Task<string?> ResolveVideoThumbAsync(string quoteContent, Message? sourceHint)
    {
        // A video quote uses the hint's thumbnail file first if it exists, following the same
        // order as images.
        if (sourceHint != null
            && !string.IsNullOrWhiteSpace(sourceHint.VideoThumbLocalPath)
            && File.Exists(sourceHint.VideoThumbLocalPath!))
        {
            return sourceHint.VideoThumbLocalPath;
        }

        if (!FileMeta.TryParse(quoteContent, out var meta) || string.IsNullOrWhiteSpace(meta.FileName))
        {
            return null;
        }

        if (sourceHint != null
            && string.Equals(sourceHint.VideoFileName, meta.FileName, StringComparison.Ordinal)
            && !string.IsNullOrWhiteSpace(sourceHint.VideoThumbLocalPath)
            && File.Exists(sourceHint.VideoThumbLocalPath!))
        {
            return sourceHint.VideoThumbLocalPath;
        }

        // The cached thumbnail path is derived from the video's file name. A cache miss downloads
        // the thumbnail using both the file name and its FileMd5.
        var thumbName = ImShortVideoService.BuildThumbLocalName(meta.FileName);
        var thumbPath = ImShortVideoService.ResolveThumbCachePath(thumbName);
        if (File.Exists(thumbPath) && new FileInfo(thumbPath).Length > 0)
        {
            return thumbPath;
        }

        return await ImShortVideoService.DownloadThumbToCacheAsync(meta.FileName, meta.FileMd5).ConfigureAwait(true);
    }
}
