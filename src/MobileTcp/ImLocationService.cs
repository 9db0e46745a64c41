/*
 * Downloads location-message preview images and writes them, sealed through LocalMediaCrypto, into
 * a shared cache folder under LocalApplicationData. DownloadToCacheAsync returns an existing cache
 * file at once. Otherwise it builds the URL with GetDownloadUrl: a public S3 object URL under
 * ChatPicture/ when S3 is enabled, or else the binary download controller URL carrying the login
 * uid. A failed S3 request, or any exception, leads to one retry through the legacy URL, and a
 * failed legacy attempt yields null. All requests share one static HttpClient.
 */
using System.IO;
using System.Net.Http;
using System.Web;
using PigeonChat.LocalDb;

namespace PigeonChat.MobileTcp;

/// <summary>
/// 位置消息预览图下载与本地解密缓存。
/// </summary>
public static class ImLocationService
{
    private const string S3ChatPicturePrefix = "ChatPicture/";

    /// <summary>
    /// Built once for the static HttpClient field below, with a two-minute timeout and a fixed
    /// User-Agent header.
    /// </summary>
    private static HttpClient CreateDownloadHttpClient()
    {
        var client = new HttpClient
        {
            Timeout = TimeSpan.FromMinutes(2)
        };
        client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "PigeonChat/1.0 (Windows)");
        return client;
    }

    private static readonly HttpClient HttpClient = CreateDownloadHttpClient();

    public static string GetCacheDirectory()
    {
        var root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PigeonChat",
            "chat_location_previews");
        // CreateDirectory does nothing when the folder already exists, so every call also makes
        // sure the folder is there.
        Directory.CreateDirectory(root);
        return root;
    }

    public static string ResolveCachePath(string previewFileName)
    {
        // The cache file is named after the local name derived from the preview path; when that
        // name comes out blank, the fixed "location_preview.jpg" is used.
        var localName = ImImageService.GetLocalFileNameFromPathSegment(previewFileName);
        if (string.IsNullOrWhiteSpace(localName))
        {
            localName = "location_preview.jpg";
        }

        return Path.Combine(GetCacheDirectory(), localName);
    }

    public static string GetDownloadUrl(string previewFileName)
    {
        if (string.IsNullOrWhiteSpace(previewFileName))
        {
            return string.Empty;
        }

        // S3 mode is on only when S3Enabled equals "true", ignoring case; any other value uses the
        // legacy controller URL.
        if (string.Equals(MobileTcpConst.S3Enabled, "true", StringComparison.OrdinalIgnoreCase))
        {
            // Example: "/abc.jpg" becomes "ChatPicture/abc.jpg", while "chatpicture/abc.jpg" is
            // kept as is because the prefix check ignores case.
            var s3Key = previewFileName.StartsWith('/')
                ? previewFileName[1..]
                : previewFileName;
            if (!s3Key.StartsWith(S3ChatPicturePrefix, StringComparison.OrdinalIgnoreCase))
            {
                s3Key = S3ChatPicturePrefix + s3Key;
            }

            return BuildS3PublicUrl(s3Key);
        }

        return BuildLegacyDownloadUrl(previewFileName);
    }

    /// <summary>
    /// 下载并解密到缓存；成功返回本地路径。
    /// </summary>
    public static async Task<string?> DownloadToCacheAsync(
        string previewFileName,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(previewFileName))
        {
            return null;
        }

        var cachePath = ResolveCachePath(previewFileName);
        // Any existing file at the cache path counts as a hit and is returned without a network
        // request.
        if (File.Exists(cachePath))
        {
            return cachePath;
        }

        var url = GetDownloadUrl(previewFileName);
        if (string.IsNullOrWhiteSpace(url))
        {
            return null;
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(cachePath)!);

            // ResponseHeadersRead returns once the headers arrive, so the body can be streamed
            // straight into the sealed writer instead of being buffered first.
            using var response = await HttpClient.GetAsync(
                url,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                // Only S3 mode falls back on an HTTP error status; in legacy mode the URL that
                // just failed is already the legacy one.
                if (string.Equals(MobileTcpConst.S3Enabled, "true", StringComparison.OrdinalIgnoreCase))
                {
                    return await TryLegacyDownloadAsync(previewFileName, cachePath, cancellationToken);
                }

                return null;
            }

            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            await LocalMediaCrypto.WriteStreamSealedAsync(stream, cachePath, cancellationToken);
            return cachePath;
        }
        catch
        {
            // Any exception, whether from the request or from writing the sealed file, leads to
            // one legacy attempt.
            return await TryLegacyDownloadAsync(previewFileName, cachePath, cancellationToken);
        }
    }

    private static async Task<string?> TryLegacyDownloadAsync(
        string previewFileName,
        string cachePath,
        CancellationToken cancellationToken)
    {
        var legacyUrl = BuildLegacyDownloadUrl(previewFileName);
        if (string.IsNullOrWhiteSpace(legacyUrl))
        {
            return null;
        }

        try
        {
            using var response = await HttpClient.GetAsync(
                legacyUrl,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            await LocalMediaCrypto.WriteStreamSealedAsync(stream, cachePath, cancellationToken);
            return cachePath;
        }
        catch
        {
            return null;
        }
    }

    private static string BuildS3PublicUrl(string s3Key)
    {
        var server = MobileTcpConst.S3ServerUrl.TrimEnd('/');
        // Each segment is escaped on its own so the slashes stay as separators, and empty segments
        // are dropped; for example "ChatPicture/a b.jpg" becomes "{server}/ChatPicture/a%20b.jpg".
        var pathSegments = s3Key.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var encodedPath = string.Join(
            "/",
            pathSegments.Select(Uri.EscapeDataString));
        return $"{server}/{encodedPath}";
    }

    private static string BuildLegacyDownloadUrl(string fileName)
    {
        var uid = MobileTcpDebugLoginSettings.LoginUserId;
        return $"{MobileTcpConst.BinaryDownloadControllerUrlRoot}?action=location_d"
            + $"&user_uid={Uri.EscapeDataString(uid)}"
            + $"&file_name={Uri.EscapeDataString(fileName)}"
            + "&need_dump=0";
    }
}
