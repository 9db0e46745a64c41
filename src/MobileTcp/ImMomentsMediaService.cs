using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PigeonChat.Localization;
using PigeonChat.LocalDb;
using PigeonChat.MobileTcp.Models;

namespace PigeonChat.MobileTcp;

/// <summary>
/// 朋友圈媒体：发布前上传图片 / 视频（对象键 MomentsPicture/… 与 MomentsVideo/…），
/// 浏览时把远程图片与视频缓存到本地（moments-media-cache，落盘加密）。
/// </summary>
public static class ImMomentsMediaService
{
    private static readonly HttpClient HttpClient = CreateHttpClient();

    private static HttpClient CreateHttpClient()
    {
        var client = new HttpClient
        {
            Timeout = TimeSpan.FromMinutes(5)
        };
        client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "PigeonChat/1.0 (Windows)");
        return client;
    }

    /// <summary>
    /// Uploads the images in order and returns one media item per image, SortNo following the
    /// input order. Progress reports the percent of images done (0..100). Any failed upload throws,
    /// so a post is never published with part of its images.
    /// </summary>
    public static async Task<IReadOnlyList<MomentsPublishMediaItem>> UploadImagesAsync(
        string uid,
        IReadOnlyList<string> localPaths,
        IProgress<float>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var result = new List<MomentsPublishMediaItem>();
        if (localPaths == null || localPaths.Count == 0)
        {
            return result;
        }

        progress?.Report(0f);
        for (var i = 0; i < localPaths.Count; i++)
        {
            var path = localPaths[i];
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                throw new FileNotFoundException(L10n.S("TcpErr_PendingImageMissing"), path);
            }

            // The key is named after the content, so the same picture posted twice maps to one
            // object: MomentsPicture/{uid}/{md5}.{ext}.
            var md5 = LocalMediaCrypto.ComputeMd5Hex(path);
            var ext = NormalizeExtension(Path.GetExtension(path), ".jpg");
            var objectKey = $"{ImMomentsConst.S3PrefixPicture}/{uid}/{md5}{ext}";
            await UploadImageObjectAsync(path, objectKey, GuessContentType(ext), cancellationToken);

            var (width, height) = TryGetImageSize(path);
            result.Add(new MomentsPublishMediaItem
            {
                ObjectKey = objectKey,
                MediaType = ImMomentsConst.MediaTypeImage,
                SortNo = i,
                OriginUrl = ImMomentsParser.BuildMediaUrl(objectKey, ImMomentsConst.MediaTypeImage),
                Width = width,
                Height = height,
                Md5 = md5
            });
            progress?.Report((i + 1) * 100f / localPaths.Count);
        }

        return result;
    }

    /// <summary>
    /// Uploads one video and its cover frame. The duration must lie within the moments bounds
    /// (1 s to 60 s). Like chat videos, a video goes only through S3.
    /// </summary>
    public static async Task<MomentsPublishMediaItem> UploadVideoAsync(
        string uid,
        string localVideoPath,
        IProgress<float>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(localVideoPath) || !File.Exists(localVideoPath))
        {
            throw new FileNotFoundException(L10n.S("TcpErr_PendingVideoMissing"), localVideoPath);
        }

        if (!IsS3Enabled())
        {
            throw new InvalidOperationException(L10n.S("TcpErr_S3DisabledVideo"));
        }

        progress?.Report(0f);
        var probe = await ImVideoProbeHelper.ProbeAsync(localVideoPath).ConfigureAwait(false);
        if (probe.DurationMs < ImMomentsConst.MinVideoDurationMs)
        {
            throw new InvalidOperationException(L10n.S("TcpErr_VideoTooShortSend"));
        }

        if (probe.DurationMs > ImMomentsConst.MaxVideoDurationMs)
        {
            throw new InvalidOperationException(L10n.S("TcpErr_VideoTooLong"));
        }

        var md5 = LocalMediaCrypto.ComputeMd5Hex(localVideoPath);
        var ext = NormalizeExtension(Path.GetExtension(localVideoPath), ".mp4");
        var objectKey = $"{ImMomentsConst.S3PrefixVideo}/{uid}/{probe.DurationMs}_{md5}{ext}";
        await UploadS3ObjectAsync(localVideoPath, objectKey, GuessContentType(ext), cancellationToken);
        progress?.Report(90f);

        // The cover is best effort: a video whose first frame cannot be captured is still posted,
        // and the feed then shows its placeholder.
        string? coverKey = null;
        var coverPath = Path.Combine(LocalMediaCrypto.GetMomentsVideoThumbDirectory(), $"{md5}.jpg");
        if (File.Exists(coverPath) || await ImVideoThumbHelper.TryCreateThumbFileAsync(localVideoPath, coverPath))
        {
            coverKey = $"{ImMomentsConst.S3PrefixVideo}/{uid}/{probe.DurationMs}_{md5}_cover.jpg";
            await UploadS3ObjectAsync(coverPath, coverKey, "image/jpeg", cancellationToken);
        }

        progress?.Report(100f);
        return new MomentsPublishMediaItem
        {
            ObjectKey = objectKey,
            MediaType = ImMomentsConst.MediaTypeVideo,
            SortNo = 0,
            OriginUrl = ImMomentsParser.BuildMediaUrl(objectKey, ImMomentsConst.MediaTypeVideo),
            CoverUrl = coverKey,
            Width = probe.Width,
            Height = probe.Height,
            Md5 = md5,
            DurationMs = probe.DurationMs
        };
    }

    /// <summary>
    /// Downloads a remote image or video once into the moments media cache and returns the cached
    /// path; null when the download fails.
    /// </summary>
    public static async Task<string?> DownloadUrlToCacheAsync(string url, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return null;
        }

        var cached = TryResolveLocalMediaPath(url);
        if (cached != null)
        {
            return cached;
        }

        var cachePath = GetCachePath(url.Trim());
        var tempPath = cachePath + ".part";
        try
        {
            using var response = await HttpClient.GetAsync(url.Trim(), HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                MobileTcpDebugLoginService.LogStatic($"moments media download failed status={(int)response.StatusCode} url={url}");
                return null;
            }

            // Written under a temporary name first, so an interrupted download never looks cached.
            await using (var stream = await response.Content.ReadAsStreamAsync(cancellationToken))
            {
                await LocalMediaCrypto.WriteStreamSealedAsync(stream, tempPath, cancellationToken);
            }

            File.Move(tempPath, cachePath, overwrite: true);
            return cachePath;
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic("moments media download error: " + ex.Message);
            try { File.Delete(tempPath); } catch { /* ignore */ }
            return null;
        }
    }

    /// <summary>
    /// A local file is returned as it is (a post published from this machine keeps its own
    /// files); a URL returns its cached copy when one was downloaded. Otherwise null.
    /// </summary>
    public static string? TryResolveLocalMediaPath(string? src)
    {
        if (string.IsNullOrWhiteSpace(src))
        {
            return null;
        }

        var raw = src.Trim();
        if (!IsHttpUrl(raw))
        {
            return File.Exists(raw) ? raw : null;
        }

        var cachePath = GetCachePath(raw);
        return File.Exists(cachePath) && new FileInfo(cachePath).Length > 0 ? cachePath : null;
    }

    private static async Task UploadImageObjectAsync(
        string localPath,
        string objectKey,
        string contentType,
        CancellationToken cancellationToken)
    {
        if (IsS3Enabled())
        {
            await UploadS3ObjectAsync(localPath, objectKey, contentType, cancellationToken);
            return;
        }

        // Without S3 the picture goes to the file server's image uploader, as chat images do,
        // with the object key as its file name.
        await ImImageService.UploadWithLegacyHttpAsync(localPath, objectKey, cancellationToken);
        MobileTcpDebugLoginService.LogStatic($"moments image uploaded via MsgImageUploader key={objectKey}");
    }

    private static async Task UploadS3ObjectAsync(
        string localPath,
        string objectKey,
        string contentType,
        CancellationToken cancellationToken)
    {
        var token = MobileTcpDebugLoginSettings.LoginToken;
        if (string.IsNullOrWhiteSpace(token))
        {
            throw new InvalidOperationException(L10n.S("Moments_S3NotLoggedIn"));
        }

        var presignedUrl = await ImHttpApi.RequestS3PresignedUrlForUploadAsync(objectKey, token, cancellationToken);
        if (string.IsNullOrWhiteSpace(presignedUrl))
        {
            throw new InvalidOperationException(L10n.S("TcpErr_PresignFailed"));
        }

        await ImImageService.UploadWithPresignedUrlAsync(presignedUrl, localPath, contentType, cancellationToken);
        MobileTcpDebugLoginService.LogStatic($"moments media uploaded to s3 key={objectKey}");
    }

    /// <summary>
    /// Width and height go into the publish payload; an image that cannot be decoded here is sent
    /// without them (0 leaves the fields out).
    /// </summary>
    private static (int Width, int Height) TryGetImageSize(string path)
    {
        try
        {
            return ReadImageSize(path);
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic("moments image size unknown: " + ex.Message);
            return (0, 0);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static (int Width, int Height) ReadImageSize(string path)
    {
        using var stream = LocalMediaCrypto.OpenRead(path);
        var decoder = System.Windows.Media.Imaging.BitmapDecoder.Create(
            stream,
            System.Windows.Media.Imaging.BitmapCreateOptions.DelayCreation,
            System.Windows.Media.Imaging.BitmapCacheOption.None);
        var frame = decoder.Frames[0];
        return (frame.PixelWidth, frame.PixelHeight);
    }

    private static string GetCachePath(string url)
    {
        // The cache name is a hash of the whole URL plus the URL's own extension, so the same
        // address always maps to one file.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url))).ToLowerInvariant();
        var ext = string.Empty;
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            ext = NormalizeExtension(Path.GetExtension(uri.AbsolutePath), string.Empty);
        }

        return Path.Combine(LocalMediaCrypto.GetMomentsMediaCacheDirectory(), hash[..32] + ext);
    }

    private static string NormalizeExtension(string? ext, string fallback)
    {
        if (string.IsNullOrWhiteSpace(ext) || ext.Length > 6)
        {
            return fallback;
        }

        foreach (var c in ext.AsSpan(1))
        {
            if (!char.IsAsciiLetterOrDigit(c))
            {
                return fallback;
            }
        }

        return ext.ToLowerInvariant();
    }

    private static string GuessContentType(string ext)
    {
        return ext switch
        {
            ".png" => "image/png",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            ".bmp" => "image/bmp",
            ".mp4" => "video/mp4",
            ".mov" => "video/quicktime",
            ".m4v" => "video/x-m4v",
            _ => "image/jpeg"
        };
    }

    private static bool IsS3Enabled() =>
        string.Equals(MobileTcpConst.S3Enabled, "true", StringComparison.OrdinalIgnoreCase);

    private static bool IsHttpUrl(string value) =>
        value.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
        value.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
}
