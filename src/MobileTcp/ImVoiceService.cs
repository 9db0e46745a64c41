/*
 * Moves voice-message audio between local disk and the server. Upload checks its inputs, requires
 * S3 to be enabled and a login token to exist, asks ImHttpApi for a presigned URL for a key under
 * ChatVoice/, PUTs the file there, then tries to copy it into the local cache. Download returns a
 * non-empty cached file if one exists. Otherwise it GETs the public S3 URL, or the
 * BinaryDownloader URL when S3 is off, and if that first request fails it retries through the
 * BinaryDownloader URL. Cache files are named after the last segment of the payload path, so
 * upload and download meet at the same file for a given path, and all requests share one static
 * HttpClient.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using PigeonChat.LocalDb;
using PigeonChat.Localization;

namespace PigeonChat.MobileTcp;

/// <summary>
/// 语音消息 HTTP 上传/下载。
///
/// S3：
///   上传：获取 presign URL → HTTP PUT（ChatVoice/ 前缀）
///   下载：GET {S3ServerUrl}/ChatVoice/... （公开对象）
///   本地缓存路径：{LocalAppData}/PigeonChat/chat_voices/{file_name}
///
/// Legacy：以 Payload 的 Path 拼 BinaryDownloader URL 下载 —— 保留兜底。
/// </summary>
public static class ImVoiceService
{
    // 复用 HttpClient，避免 socket 耗尽；BaseAddress 留空，用绝对 URL。
    private static readonly HttpClient HttpClient = CreateDownloadHttpClient();
    /// <summary>
    /// Key prefix for voice objects. GetDownloadUrl and UploadVoiceAsync add it only when the path
    /// does not already start with it (ignoring case), so "ChatVoice/a/b.m4a" and "a/b.m4a" map to
    /// the same key.
    /// </summary>
    private const string S3ChatVoicePrefix = "ChatVoice/";

    /// <summary>
    /// Builds the shared client. The five-minute timeout bounds each send made through it, and no
    /// base address is set, so every caller must pass an absolute URL.
    /// </summary>
    private static HttpClient CreateDownloadHttpClient()
    {
        var h = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        h.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "PigeonChat/1.0 (Windows)");
        return h;
    }

    /// <summary>
    /// Returns the voice cache folder under the user's local application data and creates it on
    /// every call; CreateDirectory does nothing when the folder already exists.
    /// </summary>
    public static string GetCacheDirectory()
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PigeonChat",
            "chat_voices");
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Keeps only the text after the last '/', e.g. "ChatVoice/u1/u2/f_300_ab.m4a" gives
    /// "f_300_ab.m4a". A value with no '/' comes back whole, and a blank value or one ending in '/'
    /// gives an empty string. Backslashes are not split here.
    /// </summary>
    public static string GetLocalFileNameFromPathSegment(string? pathSegment)
    {
        if (string.IsNullOrWhiteSpace(pathSegment))
        {
            return string.Empty;
        }

        var slash = pathSegment.LastIndexOf('/');
        return slash < 0 ? pathSegment : pathSegment[(slash + 1)..];
    }

    /// <summary>
    /// S3 counts as on only when the S3Enabled setting equals "true" ignoring case; any other text,
    /// such as "1", selects the BinaryDownloader URL. Blank input returns empty, and
    /// DownloadToCacheAsync treats that as nothing to fetch.
    /// </summary>
    public static string GetDownloadUrl(string? pathSegment)
    {
        if (string.IsNullOrWhiteSpace(pathSegment))
        {
            return string.Empty;
        }

        if (string.Equals(MobileTcpConst.S3Enabled, "true", StringComparison.OrdinalIgnoreCase))
        {
            // Adds the prefix at most once, so the URL points at the same key UploadVoiceAsync
            // PUT.
            return BuildS3PublicUrl(pathSegment.StartsWith(S3ChatVoicePrefix, StringComparison.OrdinalIgnoreCase)
                ? pathSegment
                : S3ChatVoicePrefix + pathSegment);
        }

        // Legacy fallback
        return BuildLegacyDownloadUrl(pathSegment);
    }

    /// <summary>
    /// Only the last path segment names the cache file, so two paths that differ only in their
    /// folders share one cache file.
    /// </summary>
    public static string ResolveCachePath(string? pathSegment)
    {
        // pathSegment 可能含路径分隔符，磁盘只保留文件名部分
        var safe = GetLocalFileNameFromPathSegment(pathSegment);
        // A blank segment, from empty input or a path ending in '/', falls back to one fixed name,
        // so all such inputs share that file.
        if (string.IsNullOrWhiteSpace(safe))
        {
            safe = "voice.m4a";
        }

        // Characters the OS forbids in file names, such as ':' on Windows, become '_', so the
        // result is a single file name inside the cache folder.
        foreach (var c in Path.GetInvalidFileNameChars())
        {
            safe = safe.Replace(c, '_');
        }

        return Path.Combine(GetCacheDirectory(), safe);
    }

    /// <summary>
    /// S3 路径格式：pathSegment = srcUid/destId/fingerPrint_durationMs_contentHash.m4a
    /// 最终 S3 Key = ChatVoice/ + pathSegment
    /// </summary>
    public static string BuildPathSegment(string srcUid, string destId, string fingerPrint,
        long durationMs, string? contentHash = null, string? extension = ".m4a")
    {
        // Without a content hash, the first eight hex characters of a new GUID are used, so
        // repeated calls with the same inputs give different paths. For example, srcUid "u1",
        // destId "u2", fingerPrint "a1", durationMs 3000 and hash "ff" give
        // "u1/u2/a1_3000_ff.m4a".
        var hashPart = string.IsNullOrWhiteSpace(contentHash)
            ? Guid.NewGuid().ToString("N")[..8]
            : contentHash;
        // A blank extension becomes ".m4a", and one without a leading dot gets one, so "mp3"
        // becomes ".mp3". The result carries no ChatVoice/ prefix; UploadVoiceAsync adds it.
        var ext = string.IsNullOrWhiteSpace(extension) ? ".m4a" : extension;
        if (!ext.StartsWith("."))
        {
            ext = "." + ext;
        }
        var fileName = $"{fingerPrint}_{durationMs}_{hashPart}{ext}";
        return $"{srcUid}/{destId}/{fileName}";
    }

    /// <summary>
    /// 语音上传：presign → PUT S3（ChatVoice/ 前缀）。
    /// </summary>
    /// <param name="localFilePath">本地语音文件路径。</param>
    /// <param name="pathSegment">语音消息 payload 的 Path（含 ChatVoice/ 或旧版裸名）。</param>
    public static async Task UploadVoiceAsync(string localFilePath, string pathSegment, CancellationToken cancellationToken = default)
    {
        // All four checks run before any network call, so a missing file, blank path, disabled S3
        // or missing login token throws without sending anything.
        if (string.IsNullOrWhiteSpace(localFilePath) || !File.Exists(localFilePath))
        {
            throw new FileNotFoundException(L10n.S("TcpErr_VoiceNotFound"), localFilePath);
        }

        if (string.IsNullOrWhiteSpace(pathSegment))
        {
            throw new ArgumentException(L10n.S("TcpErr_PathSegmentEmpty"), nameof(pathSegment));
        }

        // Unlike download, upload has no BinaryDownloader route and works only when S3 is enabled.
        if (!string.Equals(MobileTcpConst.S3Enabled, "true", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(L10n.S("TcpErr_S3DisabledVoice"));
        }

        var loginToken = MobileTcpDebugLoginSettings.LoginToken;
        if (string.IsNullOrWhiteSpace(loginToken))
        {
            throw new InvalidOperationException(L10n.S("Moments_S3NotLoggedIn"));
        }

        var s3Key = pathSegment.StartsWith(S3ChatVoicePrefix, StringComparison.OrdinalIgnoreCase)
            ? pathSegment
            : S3ChatVoicePrefix + pathSegment;

        // The content type is guessed from the local file's extension, not from pathSegment; the
        // size is only logged.
        var contentType = GuessVoiceContentType(localFilePath);
        var fileSize = new FileInfo(localFilePath).Length;

        MobileTcpDebugLoginService.LogStatic($"voice upload start key={s3Key} bytes={fileSize}");

        // The presign request carries the login token, and a blank URL in reply is treated as
        // failure.
        var presignedUrl = await ImHttpApi.RequestS3PresignedUrlForUploadAsync(s3Key, loginToken, cancellationToken);
        if (string.IsNullOrWhiteSpace(presignedUrl))
        {
            throw new InvalidOperationException(L10n.S("TcpErr_PresignFailed"));
        }

        // A failed PUT throws here, so the cache copy below runs only after a successful upload.
        await UploadWithPresignedUrlAsync(presignedUrl, localFilePath, contentType, cancellationToken);

        try
        {
            // The copy lands at the path DownloadToCacheAsync checks first, so later playback of
            // this message finds it without a request.
            var cachePath = ResolveCachePath(pathSegment);
            Directory.CreateDirectory(Path.GetDirectoryName(cachePath)!);
            // When the recording already sits at the cache path (compared ignoring case), copying
            // a file onto itself is skipped.
            if (!string.Equals(cachePath, localFilePath, StringComparison.OrdinalIgnoreCase))
            {
                LocalMediaCrypto.CopyPlainFileSealed(localFilePath, cachePath);
            }
        }
        catch
        {
            // 缓存写入失败不影响已成功的 S3 上传
        }

        MobileTcpDebugLoginService.LogStatic($"voice upload ok pathSegment={pathSegment}");
    }

    /// <summary>
    /// Returns a local file path, or null when the path is blank or both download routes fail. A
    /// cached file counts only if it exists and is non-empty, so a zero-byte file is fetched again
    /// and overwritten.
    /// </summary>
    public static async Task<string?> DownloadToCacheAsync(string? pathSegment, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(pathSegment))
        {
            return null;
        }

        var cachePath = ResolveCachePath(pathSegment);
        if (File.Exists(cachePath) && new FileInfo(cachePath).Length > 0)
        {
            return cachePath;
        }

        var url = GetDownloadUrl(pathSegment);
        if (string.IsNullOrWhiteSpace(url))
        {
            return null;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(cachePath)!);

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            // ResponseHeadersRead lets the body stream into the cache file rather than being
            // buffered in memory first.
            using var response = await HttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            // A non-success status also triggers the BinaryDownloader retry. When S3 is disabled,
            // the URL tried here is already the BinaryDownloader one, so that URL is requested a
            // second time.
            if (!response.IsSuccessStatusCode)
            {
                MobileTcpDebugLoginService.LogStatic($"voice download failed status={(int)response.StatusCode} url={url}");
                return await TryLegacyDownloadAsync(pathSegment, cachePath, cancellationToken);
            }

            await using var remoteStream = await response.Content.ReadAsStreamAsync(cancellationToken);
            await LocalMediaCrypto.WriteStreamSealedAsync(remoteStream, cachePath, cancellationToken);
            MobileTcpDebugLoginService.LogStatic("voice downloaded to " + cachePath);
            return cachePath;
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic("voice download error: " + ex.Message);
            return await TryLegacyDownloadAsync(pathSegment, cachePath, cancellationToken);
        }
    }

    /// <summary>
    /// If the presigned URL signed the x-amz-acl header, the PUT must send that header with the
    /// signed value or S3 rejects the signature. The value is taken from the URL's own x-amz-acl
    /// parameter, else "public-read". A non-success response is logged with its body and rethrown
    /// as InvalidOperationException.
    /// </summary>
    private static async Task UploadWithPresignedUrlAsync(
        string presignedUrl,
        string localFilePath,
        string contentType,
        CancellationToken cancellationToken)
    {
        await using var fileStream = LocalMediaCrypto.OpenRead(localFilePath);
        using var content = new StreamContent(fileStream);
        content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
        using var request = new HttpRequestMessage(HttpMethod.Put, presignedUrl) { Content = content };
        if (PresignedUrlRequiresAclHeader(presignedUrl))
        {
            var acl = ExtractAclValueFromPresignedUrl(presignedUrl) ?? "public-read";
            request.Headers.TryAddWithoutValidation("x-amz-acl", acl);
        }

        using var response = await HttpClient.SendAsync(request, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            MobileTcpDebugLoginService.LogStatic($"voice s3 upload failed status={(int)response.StatusCode} body={body}");
            throw new InvalidOperationException(L10n.F("TcpErr_S3VoiceUploadFailed", (int)response.StatusCode, body));
        }
    }

    /// <summary>
    /// X-Amz-SignedHeaders holds a ';'-separated list, e.g. "host;x-amz-acl" returns true. Without
    /// that parameter, any "x-amz-acl=" text in the URL decides, and an unparsable URL returns
    /// false.
    /// </summary>
    private static bool PresignedUrlRequiresAclHeader(string presignedUrl)
    {
        if (!Uri.TryCreate(presignedUrl, UriKind.Absolute, out var uri))
        {
            return false;
        }

        foreach (var pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            if (pair.StartsWith("X-Amz-SignedHeaders=", StringComparison.OrdinalIgnoreCase))
            {
                var headers = Uri.UnescapeDataString(pair["X-Amz-SignedHeaders=".Length..]);
                return headers.Contains("x-amz-acl", StringComparison.OrdinalIgnoreCase);
            }
        }

        return presignedUrl.Contains("x-amz-acl=", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the decoded value of the first x-amz-acl query parameter, or null when it is absent
    /// or the URL does not parse; the caller then uses "public-read".
    /// </summary>
    private static string? ExtractAclValueFromPresignedUrl(string presignedUrl)
    {
        if (!Uri.TryCreate(presignedUrl, UriKind.Absolute, out var uri))
        {
            return null;
        }

        foreach (var pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            if (pair.StartsWith("x-amz-acl=", StringComparison.OrdinalIgnoreCase))
            {
                return Uri.UnescapeDataString(pair["x-amz-acl=".Length..]);
            }
        }

        return null;
    }

    /// <summary>
    /// The extension is lowercased first, so ".M4A" maps to "audio/mp4"; unknown or missing
    /// extensions give application/octet-stream.
    /// </summary>
    private static string GuessVoiceContentType(string localFilePath)
    {
        var ext = Path.GetExtension(localFilePath).ToLowerInvariant();
        return ext switch
        {
            ".m4a" => "audio/mp4",
            ".mp3" => "audio/mpeg",
            ".aac" => "audio/aac",
            ".wav" => "audio/wav",
            ".ogg" => "audio/ogg",
            _ => "application/octet-stream",
        };
    }

    /// <summary>
    /// Never throws. Network errors, bad statuses and cancellation are logged and return null. When
    /// a token exists it is sent as the raw Authorization value, and success writes to the same
    /// cachePath as the S3 route.
    /// </summary>
    private static async Task<string?> TryLegacyDownloadAsync(string pathSegment, string cachePath, CancellationToken cancellationToken)
    {
        var legacyUrl = BuildLegacyDownloadUrl(pathSegment);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, legacyUrl);
            var token = MobileTcpDebugLoginSettings.LoginToken;
            if (!string.IsNullOrWhiteSpace(token))
            {
                request.Headers.TryAddWithoutValidation("Authorization", token);
            }

            using var response = await HttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                MobileTcpDebugLoginService.LogStatic($"voice legacy download failed status={(int)response.StatusCode} url={legacyUrl}");
                return null;
            }

            await using var remoteStream = await response.Content.ReadAsStreamAsync(cancellationToken);
            await LocalMediaCrypto.WriteStreamSealedAsync(remoteStream, cachePath, cancellationToken);
            MobileTcpDebugLoginService.LogStatic("voice legacy downloaded to " + cachePath);
            return cachePath;
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic("voice legacy download error: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Each '/'-separated segment is percent-encoded on its own, so slashes stay separators and
    /// empty segments are dropped. For example, "ChatVoice/u 1//a.m4a" becomes root +
    /// "/ChatVoice/u%201/a.m4a", and trailing slashes on the root are trimmed so exactly one
    /// separates root and key.
    /// </summary>
    private static string BuildS3PublicUrl(string s3Key)
    {
        var root = MobileTcpConst.S3ServerUrl.TrimEnd('/');
        var segments = s3Key.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var encoded = string.Join("/", segments.Select(Uri.EscapeDataString));
        return root + "/" + encoded;
    }

    /// <summary>
    /// The whole path segment, not only its file name, goes into file_name, escaped so its '/'
    /// become %2F. user_uid is empty when no user is logged in.
    /// </summary>
    private static string BuildLegacyDownloadUrl(string fileName)
    {
        // BinaryDownloader?action=voice_d&user_uid=&file_name=
        var uid = MobileTcpDebugLoginSettings.LoginUserId ?? string.Empty;
        return MobileTcpConst.BinaryDownloadControllerUrlRoot
             + "?action=voice_d&user_uid=" + Uri.EscapeDataString(uid)
             + "&file_name=" + Uri.EscapeDataString(fileName)
             + "&need_dump=0";
    }
}
