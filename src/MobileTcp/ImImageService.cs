/*
 * Turns a local picture into a size-capped, correctly oriented file in a sealed cache, uploads it,
 * and downloads incoming pictures into the same cache. PrepareOutgoingAsync decodes and orients
 * the source, re-encodes it into a plain temp file until it fits the byte cap, then seals it into
 * the cache under its MD5 name. BuildPathSegment joins sender, receiver, fingerprint and that name
 * into a segment. UploadChatImageAsync prefixes the segment with the chat-picture key and sends it
 * by presigned PUT or multipart POST, chosen by the S3Enabled flag. ResolveCachePath and
 * DownloadToCacheAsync map a photo name back to a cache file. All HTTP traffic goes through one
 * shared static client.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PigeonChat.Localization;
using PigeonChat.LocalDb;

namespace PigeonChat.MobileTcp;

public static class ImImageService
{
    /// <summary>
    /// Key prefix for stored pictures. GetDownloadUrl adds it only when the name lacks it, while
    /// UploadChatImageAsync always prepends it to the path segment.
    /// </summary>
    private const string S3ChatPicturePrefix = "ChatPicture/";
    /// <summary>
    /// Starting JPEG quality for photo-like sources. The size loop lowers it in steps of 4.
    /// </summary>
    private const int OutgoingJpegQuality = 92;
    /// <summary>
    /// Starting quality when a screenshot or lossless source must fall back to JPEG. That loop
    /// lowers it in steps of 2.
    /// </summary>
    private const int ScreenshotJpegQuality = 98;
    /// <summary>
    /// Lower bound checked by the first quality loops. The photo path can still go below it after
    /// its final downscale.
    /// </summary>
    private const int OutgoingJpegQualityFloor = 82;
    /// <summary>
    /// Longest side in pixels above which an oversized encode is first scaled down.
    /// </summary>
    private const int OutgoingMaxSidePx = 2560;
    /// <summary>
    /// One client, built once with a five-minute timeout and a fixed User-Agent, is shared by every
    /// upload and download here.
    /// </summary>
    private static readonly HttpClient HttpClient = CreateDownloadHttpClient();

    private static HttpClient CreateDownloadHttpClient()
    {
        var client = new HttpClient
        {
            Timeout = TimeSpan.FromMinutes(5)
        };
        client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "PigeonChat/1.0 (Windows)");
        return client;
    }

    /// <summary>
    /// Returns the per-user image cache folder under LocalApplicationData, creating it if absent.
    /// Prepared outgoing images and downloaded images both land here.
    /// </summary>
    public static string GetSendCacheDirectory()
    {
        var directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PigeonChat",
            "chat_images");
        Directory.CreateDirectory(directory);
        return directory;
    }

    /// <summary>
    /// Keeps the text after the last '/', so "u1/u2/fp9_abc.jpg" gives "fp9_abc.jpg". Blank input
    /// gives an empty string.
    /// </summary>
    public static string GetLocalFileNameFromPathSegment(string pathSegment)
    {
        if (string.IsNullOrWhiteSpace(pathSegment))
        {
            return string.Empty;
        }

        var slash = pathSegment.LastIndexOf('/');
        return slash >= 0 ? pathSegment.Substring(slash + 1) : pathSegment;
    }

    /// <summary>
    /// Example: ("u1", "u2", "fp9", "abc.jpg") gives "u1/u2/fp9_abc.jpg". No part is escaped.
    /// </summary>
    public static string BuildPathSegment(string senderId, string receiverId, string fingerPrint, string localFileName)
    {
        return $"{senderId}/{receiverId}/{fingerPrint}_{localFileName}";
    }

    /// <summary>
    /// Names starting with "th_" go to the legacy endpoint whatever the flag says. Otherwise the
    /// S3Enabled flag ("true", any case) chooses a public key URL, with the prefix added when
    /// missing, over the legacy URL. Blank input returns an empty string, which
    /// DownloadToCacheAsync treats as no URL.
    /// </summary>
    public static string GetDownloadUrl(string photoName)
    {
        if (string.IsNullOrWhiteSpace(photoName))
        {
            return string.Empty;
        }

        if (photoName.StartsWith("th_", StringComparison.OrdinalIgnoreCase))
        {
            return BuildLegacyDownloadUrl(photoName);
        }

        if (string.Equals(MobileTcpConst.S3Enabled, "true", StringComparison.OrdinalIgnoreCase))
        {
            var s3Key = photoName.StartsWith(S3ChatPicturePrefix, StringComparison.OrdinalIgnoreCase)
                ? photoName
                : S3ChatPicturePrefix + photoName;
            return BuildS3PublicUrl(s3Key);
        }

        return BuildLegacyDownloadUrl(photoName);
    }

    /// <summary>
    /// Escapes each key piece separately so the slashes stay path separators, and drops empty
    /// pieces. Example: "ChatPicture/u1/u2/fp_a b.jpg" gives
    /// "&lt;base&gt;/ChatPicture/u1/u2/fp_a%20b.jpg". The base URL's trailing slash is trimmed so
    /// no double slash appears.
    /// </summary>
    private static string BuildS3PublicUrl(string s3Key)
    {
        var baseUrl = MobileTcpConst.S3ServerUrl.TrimEnd('/');
        var encodedKey = string.Join("/", s3Key.Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select(Uri.EscapeDataString));
        return $"{baseUrl}/{encodedKey}";
    }


    /// <summary>
    /// Reduces a photo name to its last segment, defaulting to "image.jpg", and replaces characters
    /// not allowed in file names with '_'. An existing cache file wins first, then an existing
    /// hash-named fallback. Otherwise the primary path is returned even though it does not exist,
    /// so DownloadToCacheAsync can write into it.
    /// </summary>
    public static string ResolveCachePath(string photoName)
    {
        var localFileName = GetLocalFileNameFromPathSegment(photoName);
        if (string.IsNullOrWhiteSpace(localFileName))
        {
            localFileName = "image.jpg";
        }

        foreach (var invalid in Path.GetInvalidFileNameChars())
        {
            localFileName = localFileName.Replace(invalid, '_');
        }

        var dir = GetSendCacheDirectory();
        var path = Path.Combine(dir, localFileName);
        if (File.Exists(path))
        {
            return path;
        }

        // PrepareOutgoingAsync caches the sender's copy as "<md5><ext>", and BuildPathSegment
        // makes the last segment "<fingerprint>_<md5><ext>". Stripping back to the 32-hex part
        // lets the sender find its own copy without downloading.
        var sealedFallback = TryExtractContentHashFileName(localFileName);
        if (!string.IsNullOrWhiteSpace(sealedFallback))
        {
            var altPath = Path.Combine(dir, sealedFallback);
            if (File.Exists(altPath))
            {
                return altPath;
            }
        }
        return path;
    }

    /// <summary>
    /// Extract a 32-char hex content fingerprint that follows the last underscore of an image file name.
    /// </summary>
    internal static string TryExtractContentHashFileName(string localFileName)
    {
        if (string.IsNullOrWhiteSpace(localFileName))
        {
            return null;
        }

        var ext = Path.GetExtension(localFileName);
        var name = Path.GetFileNameWithoutExtension(localFileName);
        var underscore = name.LastIndexOf('_');
        // No underscore, or an underscore as the last character, leaves no hash section to check.
        if (underscore < 0 || underscore >= name.Length - 1)
        {
            return null;
        }

        var hashSection = name.Substring(underscore + 1);
        if (hashSection.Length != 32)
        {
            return null;
        }

        // Accepts hex digits in either case. An MD5 hex string is 32 characters.
        for (var i = 0; i < hashSection.Length; i++)
        {
            var c = hashSection[i];
            var isHex = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
            if (!isHex)
            {
                return null;
            }
        }

        // Example: "fp9_0123456789abcdef0123456789abcdef.png" gives
        // "0123456789abcdef0123456789abcdef.png". A name without an extension gets ".jpg".
        return hashSection + (string.IsNullOrEmpty(ext) ? ".jpg" : ext);
    }

    /// <summary>
    /// Decides by extension alone; the file content is never read. Only .jpg, .jpeg, .png and .gif
    /// pass.
    /// </summary>
    public static bool IsChatImageFile(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return false;
        }

        var ext = Path.GetExtension(filePath);
        return ext.Equals(".jpg", StringComparison.OrdinalIgnoreCase)
               || ext.Equals(".jpeg", StringComparison.OrdinalIgnoreCase)
               || ext.Equals(".png", StringComparison.OrdinalIgnoreCase)
               || ext.Equals(".gif", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Also decided by extension only, so a renamed non-GIF file still takes the GIF copy path in
    /// PrepareOutgoingAsync.
    /// </summary>
    public static bool IsGifFile(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return false;
        }

        return Path.GetExtension(filePath).Equals(".gif", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Does all work synchronously and returns a completed task. Cancellation is checked once,
    /// before decoding. There are three branches: GIF copy, lossless PNG or JPEG fallback, and
    /// photo JPEG. Each branch ends at the shared size check, then at MD5 naming and sealing into
    /// the cache.
    /// </summary>
    public static Task<PreparedOutgoingImage> PrepareOutgoingAsync(string sourceFilePath, string fingerPrint, CancellationToken cancellationToken = default)
    {
        if (!File.Exists(sourceFilePath))
        {
            throw new FileNotFoundException(L10n.S("TcpErr_ImageNotFound"), sourceFilePath);
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Width and height are read after EXIF orientation is applied, so a rotated photo reports
        // its displayed size.
        var source = LoadOrientedBitmapSource(sourceFilePath);
        var pixelWidth = source.PixelWidth;
        var pixelHeight = source.PixelHeight;
        var isGif = IsGifFile(sourceFilePath);
        // GIFs are excluded here so an animated .gif takes the byte-copy branch, not a PNG
        // re-encode.
        var isScreenshotOrLosslessSource = !isGif && IsLikelyScreenshotOrLosslessSource(sourceFilePath);
        // GIF and screenshot/lossless sources get the screenshot cap. Every other source gets the
        // ordinary image cap.
        var maxBytes = (isGif || isScreenshotOrLosslessSource) ? MobileTcpConst.LocalScreenshotImageFileDataMaxLength : MobileTcpConst.LocalImageFileDataMaxLength;

        // Temp files are plain, not sealed, and named from the fingerprint, so two preparations
        // with the same fingerprint share one temp path.
        var plainTempDir = LocalMediaCrypto.GetPlainTempDirectory();
        string tempPath;
        string tempExt;
        int qualityUsed = 0;

        if (isGif)
        {
            // Keep the original GIF bytes so the animation is preserved.
            tempPath = Path.Combine(plainTempDir, fingerPrint + "_temp.gif");
            tempExt = ".gif";
            // Re-encoding would keep only the first frame, so the bytes are copied as-is. A failed
            // or empty copy throws, and an oversized GIF cannot be shrunk, so it is rejected
            // below.
            if (!TryCopySourcePlain(sourceFilePath, tempPath) || new FileInfo(tempPath).Length <= 0)
            {
                throw new InvalidOperationException(L10n.S("TcpErr_ImageNotFound"));
            }
            qualityUsed = 100;
            if (new FileInfo(tempPath).Length > maxBytes)
            {
                TryDelete(tempPath);
                // The message shows the cap in whole MiB by integer division. For example,
                // 5,242,880 bytes shows as 5.
                throw new InvalidOperationException(L10n.F("TcpErr_ImageStillTooLarge", maxBytes / 1024 / 1024));
            }
        }
        else if (isScreenshotOrLosslessSource)
        {
            tempPath = Path.Combine(plainTempDir, fingerPrint + "_temp.png");
            tempExt = ".png";
            // A PNG source that copies and fits the cap is sent byte-for-byte. Anything else is
            // re-encoded from the decoded bitmap.
            if (IsPngExtension(sourceFilePath) && TryCopySourcePlain(sourceFilePath, tempPath) && new FileInfo(tempPath).Length <= maxBytes)
            {
                qualityUsed = 100;
            }
            else
            {
                SaveAsPng(source, tempPath);
                qualityUsed = 100;
                // Scales down only when the PNG is both over the cap and wider or taller than 2560
                // pixels. A small but heavy PNG goes straight to the JPEG fallback.
                if (new FileInfo(tempPath).Length > maxBytes && Math.Max(pixelWidth, pixelHeight) > OutgoingMaxSidePx)
                {
                    source = ScaleDown(source, OutgoingMaxSidePx);
                    pixelWidth = source.PixelWidth;
                    pixelHeight = source.PixelHeight;
                    SaveAsPng(source, tempPath);
                }

                // JPEG fallback tries 98, 96, …, 82, up to nine encodes. If still too large, it
                // does one encode at 2048 pixels at the last quality.
                if (new FileInfo(tempPath).Length > maxBytes)
                {
                    TryDelete(tempPath);
                    tempPath = Path.Combine(plainTempDir, fingerPrint + "_temp.jpg");
                    tempExt = ".jpg";
                    var quality = ScreenshotJpegQuality;
                    SaveAsJpeg(source, tempPath, quality);
                    qualityUsed = quality;
                    while (new FileInfo(tempPath).Length > maxBytes && quality > OutgoingJpegQualityFloor)
                    {
                        quality -= 2;
                        SaveAsJpeg(source, tempPath, quality);
                        qualityUsed = quality;
                    }
                    if (new FileInfo(tempPath).Length > maxBytes)
                    {
                        source = ScaleDown(source, 2048);
                        pixelWidth = source.PixelWidth;
                        pixelHeight = source.PixelHeight;
                        // The loop stops at the floor, so quality is already at least 82 here.
                        // Math.Max only guards that bound.
                        quality = Math.Max(OutgoingJpegQualityFloor, quality);
                        SaveAsJpeg(source, tempPath, quality);
                        qualityUsed = quality;
                    }
                }
            }
        }
        else
        {
            // Photo path order: encode at 92, downscale to 2560 if needed, step quality down by 4,
            // downscale to 2048, then step down by 5.
            tempPath = Path.Combine(plainTempDir, fingerPrint + "_temp.jpg");
            tempExt = ".jpg";
            var quality = OutgoingJpegQuality;
            SaveAsJpeg(source, tempPath, quality);
            qualityUsed = quality;

            if (new FileInfo(tempPath).Length > maxBytes && Math.Max(pixelWidth, pixelHeight) > OutgoingMaxSidePx)
            {
                source = ScaleDown(source, OutgoingMaxSidePx);
                pixelWidth = source.PixelWidth;
                pixelHeight = source.PixelHeight;
                // Quality is unchanged by the rescale, so qualityUsed from the first encode still
                // holds.
                SaveAsJpeg(source, tempPath, quality);
            }

            // The floor is checked before subtracting, so the tries run 88, 84, 80 and can end at
            // 80.
            while (new FileInfo(tempPath).Length > maxBytes && quality > OutgoingJpegQualityFloor)
            {
                quality -= 4;
                SaveAsJpeg(source, tempPath, quality);
                qualityUsed = quality;
            }

            if (new FileInfo(tempPath).Length > maxBytes)
            {
                source = ScaleDown(source, Math.Min(OutgoingMaxSidePx, 2048));
                pixelWidth = source.PixelWidth;
                pixelHeight = source.PixelHeight;
                // Quality is clamped into 82–92 for the 2048-pixel encode. A loop that ended at 80
                // is raised back to 82 here.
                quality = Math.Max(OutgoingJpegQualityFloor, Math.Min(quality, OutgoingJpegQuality));
                SaveAsJpeg(source, tempPath, quality);
                qualityUsed = quality;
            }

            // Last resort at the smaller size: 77, 72, then 67, after which 67 > 70 fails and the
            // loop stops.
            while (new FileInfo(tempPath).Length > maxBytes && quality > 70)
            {
                quality -= 5;
                SaveAsJpeg(source, tempPath, quality);
                qualityUsed = quality;
            }
        }

        // Common final check for the non-GIF branches. The temp file is removed before throwing.
        if (new FileInfo(tempPath).Length > maxBytes)
        {
            TryDelete(tempPath);
            throw new InvalidOperationException(L10n.F("TcpErr_ImageStillTooLarge", maxBytes / 1024 / 1024));
        }

        // The cache name comes from the encoded bytes. Identical encodes map to one cache file,
        // and an existing file is kept rather than resealed.
        var md5 = ComputeFileMd5Hex(tempPath);
        var localFileName = md5 + tempExt;
        var cacheDir = GetSendCacheDirectory();
        var cachePath = Path.Combine(cacheDir, localFileName);
        try
        {
            if (!File.Exists(cachePath))
            {
                // Seal the outgoing image into the local cache.
                LocalMediaCrypto.CopyPlainFileSealed(tempPath, cachePath);
            }
        }
        finally
        {
            // Runs even if sealing throws, so no plain temp copy is left behind on that path.
            TryDelete(tempPath);
        }

        MobileTcpDebugLoginService.LogStatic($"image prepared w={pixelWidth} h={pixelHeight} q={qualityUsed} ext={tempExt} file={localFileName}");
        // Width and Height are the final pixel size after orientation and any downscaling.
        return Task.FromResult(new PreparedOutgoingImage
        {
            LocalCachePath = cachePath,
            LocalFileName = localFileName,
            Width = pixelWidth,
            Height = pixelHeight
        });
    }

    /// <summary>
    /// Best-effort delete: a missing file or any delete failure is silently ignored.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    private static bool IsPngExtension(string path)
    {
        return Path.GetExtension(path).Equals(".png", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reads through LocalMediaCrypto.OpenRead and reports success only for a non-empty result. Any
    /// exception is logged, any partial file is removed, and false is returned.
    /// </summary>
    private static bool TryCopySourcePlain(string sourceFilePath, string plainTempPath)
    {
        try
        {
            using var src = LocalMediaCrypto.OpenRead(sourceFilePath);
            using var dst = File.Create(plainTempPath);
            src.CopyTo(dst);
            return new FileInfo(plainTempPath).Length > 0;
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic("image plain copy failed: " + ex.Message);
            try
            {
                if (File.Exists(plainTempPath))
                {
                    File.Delete(plainTempPath);
                }
            }
            catch
            {
            }

            return false;
        }
    }

    /// <summary>
    /// Lossless extensions count outright. Any path containing "Screenshots" in any case also
    /// counts, so a JPEG in a Screenshots folder gets the PNG-first handling and the larger cap.
    /// </summary>
    private static bool IsLikelyScreenshotOrLosslessSource(string sourceFilePath)
    {
        var ext = Path.GetExtension(sourceFilePath);
        if (ext.Equals(".png", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".bmp", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".tif", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".tiff", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return sourceFilePath.Contains(Path.Combine("PigeonChat", "Screenshots"), StringComparison.OrdinalIgnoreCase)
               || sourceFilePath.Contains("Screenshots", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The key is the prefix plus the full path segment. With S3 on, a login token is required to
    /// obtain a presigned URL, and a blank URL throws. With S3 off, the segment goes to the
    /// multipart endpoint unchanged.
    /// </summary>
    public static async Task UploadChatImageAsync(string localFilePath, string pathSegment, CancellationToken cancellationToken = default)
    {
        if (!File.Exists(localFilePath))
        {
            throw new FileNotFoundException(L10n.S("TcpErr_PendingImageMissing"), localFilePath);
        }

        var s3Key = S3ChatPicturePrefix + pathSegment;

        if (string.Equals(MobileTcpConst.S3Enabled, "true", StringComparison.OrdinalIgnoreCase))
        {
            var token = MobileTcpDebugLoginSettings.LoginToken;
            if (string.IsNullOrWhiteSpace(token))
            {
                throw new InvalidOperationException(L10n.S("Moments_S3NotLoggedIn"));
            }

            var presignedUrl = await ImHttpApi.RequestS3PresignedUrlForUploadAsync(s3Key, token, cancellationToken);
            if (string.IsNullOrWhiteSpace(presignedUrl))
            {
                throw new InvalidOperationException(L10n.S("TcpErr_PresignFailed"));
            }

            var contentType = GuessImageContentType(localFilePath);
            await UploadWithPresignedUrlAsync(presignedUrl, localFilePath, contentType, cancellationToken);
            MobileTcpDebugLoginService.LogStatic($"image uploaded to s3 key={s3Key}");
            return;
        }

        await UploadWithLegacyHttpAsync(localFilePath, pathSegment, cancellationToken);
        MobileTcpDebugLoginService.LogStatic($"image uploaded via MsgImageUploader pathSegment={pathSegment}");
    }

    /// <summary>
    /// Cache-first: a non-empty cached file is returned with no network call. A blank name or an
    /// empty URL returns null. A non-success status falls back to the legacy endpoint. Exceptions
    /// from the first request are not caught and reach the caller.
    /// </summary>
    public static async Task<string> DownloadToCacheAsync(string photoName, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(photoName))
        {
            return null;
        }

        var cachePath = ResolveCachePath(photoName);
        if (File.Exists(cachePath) && new FileInfo(cachePath).Length > 0)
        {
            return cachePath;
        }

        var url = GetDownloadUrl(photoName);
        if (string.IsNullOrWhiteSpace(url))
        {
            return null;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(cachePath));

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        // ResponseHeadersRead lets the body stream straight into the sealed file instead of being
        // buffered in memory.
        using var response = await HttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            MobileTcpDebugLoginService.LogStatic($"image download failed status={(int)response.StatusCode} url={url}");
            return await TryLegacyDownloadAsync(photoName, cachePath, cancellationToken);
        }

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        await LocalMediaCrypto.WriteStreamSealedAsync(stream, cachePath, cancellationToken);

        MobileTcpDebugLoginService.LogStatic("image downloaded sealed");
        return cachePath;
    }

    /// <summary>
    /// "th_" names already used the legacy URL in GetDownloadUrl, so retrying it would repeat the
    /// same request. This attempt sends the login token when present. Every exception, cancellation
    /// included, becomes a logged null.
    /// </summary>
    private static async Task<string> TryLegacyDownloadAsync(string photoName, string cachePath, CancellationToken cancellationToken)
    {
        if (photoName.StartsWith("th_", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var legacyUrl = BuildLegacyDownloadUrl(photoName);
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
                MobileTcpDebugLoginService.LogStatic($"image legacy download failed status={(int)response.StatusCode} url={legacyUrl}");
                return null;
            }

            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            await LocalMediaCrypto.WriteStreamSealedAsync(stream, cachePath, cancellationToken);
            MobileTcpDebugLoginService.LogStatic("image legacy downloaded sealed");
            return cachePath;
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic("image legacy download error: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Streams the local file as the PUT body with the given content type. When the presigned URL
    /// signed the ACL header, the header is sent with the URL's value, or with "public-read" if
    /// none is given, so it matches what was signed. A failure status reads the body, logs it and
    /// throws with status and body.
    /// </summary>
    internal static async Task UploadWithPresignedUrlAsync(
        string presignedUrl,
        string localFilePath,
        string contentType,
        CancellationToken cancellationToken)
    {
        await using var fileStream = LocalMediaCrypto.OpenRead(localFilePath);
        using var content = new StreamContent(fileStream);
        content.Headers.ContentType = new MediaTypeHeaderValue(contentType);

        using var request = new HttpRequestMessage(HttpMethod.Put, presignedUrl)
        {
            Content = content
        };

        if (PresignedUrlRequiresAclHeader(presignedUrl))
        {
            var acl = ExtractAclValueFromPresignedUrl(presignedUrl) ?? "public-read";
            request.Headers.TryAddWithoutValidation("x-amz-acl", acl);
        }

        using var response = await HttpClient.SendAsync(request, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            MobileTcpDebugLoginService.LogStatic($"image s3 upload failed status={(int)response.StatusCode} body={body}");
            throw new InvalidOperationException(L10n.F("TcpErr_S3UploadFailed", (int)response.StatusCode, body));
        }
    }

    /// <summary>
    /// Reads the signed header list from X-Amz-SignedHeaders; for example "host%3Bx-amz-acl"
    /// unescapes to "host;x-amz-acl" and returns true. Without that parameter it falls back to a
    /// plain substring test for an "x-amz-acl=" query value. An unparsable URL returns false.
    /// </summary>
    private static bool PresignedUrlRequiresAclHeader(string presignedUrl)
    {
        if (!Uri.TryCreate(presignedUrl, UriKind.Absolute, out var uri))
        {
            return false;
        }

        var query = uri.Query.TrimStart('?');
        foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            if (pair.StartsWith("X-Amz-SignedHeaders=", StringComparison.OrdinalIgnoreCase))
            {
                return Uri.UnescapeDataString(pair.Substring("X-Amz-SignedHeaders=".Length))
                    .Contains("x-amz-acl", StringComparison.OrdinalIgnoreCase);
            }
        }

        return presignedUrl.Contains("x-amz-acl=", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the first x-amz-acl query value, unescaped, or null when it is absent or the URL
    /// cannot be parsed.
    /// </summary>
    private static string ExtractAclValueFromPresignedUrl(string presignedUrl)
    {
        if (!Uri.TryCreate(presignedUrl, UriKind.Absolute, out var uri))
        {
            return null;
        }

        var query = uri.Query.TrimStart('?');
        foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            if (pair.StartsWith("x-amz-acl=", StringComparison.OrdinalIgnoreCase))
            {
                return Uri.UnescapeDataString(pair.Substring("x-amz-acl=".Length));
            }
        }

        return null;
    }

    /// <summary>
    /// Maps by lower-cased extension. Any unlisted extension, .jpg and .jpeg included, is sent as
    /// image/jpeg.
    /// </summary>
    private static string GuessImageContentType(string localFilePath)
    {
        var ext = Path.GetExtension(localFilePath).ToLowerInvariant();
        return ext switch
        {
            ".png" => "image/png",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            ".bmp" => "image/bmp",
            _ => "image/jpeg"
        };
    }

    /// <summary>
    /// Requires both user id and token. The file part "image1" carries only the last segment as its
    /// file name, while "file_name" carries the whole segment. The token goes into Authorization
    /// as-is, without a scheme prefix.
    /// </summary>
    internal static async Task UploadWithLegacyHttpAsync(string localFilePath, string pathSegment, CancellationToken cancellationToken)
    {
        var userId = MobileTcpDebugLoginSettings.LoginUserId;
        var token = MobileTcpDebugLoginSettings.LoginToken;
        if (string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(token))
        {
            throw new InvalidOperationException(L10n.S("TcpErr_NotLoggedInUploadImage"));
        }

        var localFileName = GetLocalFileNameFromPathSegment(pathSegment);
        await using var fileStream = LocalMediaCrypto.OpenRead(localFilePath);
        using var form = new MultipartFormDataContent();
        var fileContent = new StreamContent(fileStream);
        fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        form.Add(fileContent, "image1", localFileName);
        form.Add(new StringContent(userId), "user_uid");
        form.Add(new StringContent(pathSegment), "file_name");

        using var request = new HttpRequestMessage(HttpMethod.Post, MobileTcpConst.MessageImageUploadControllerUrlRoot);
        request.Headers.TryAddWithoutValidation("Authorization", token);
        request.Content = form;

        using var response = await HttpClient.SendAsync(request, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            throw new InvalidOperationException(L10n.F("TcpErr_ImageHttpUploadFailed", (int)response.StatusCode, body));
        }
    }

    /// <summary>
    /// User id and file name are escaped into the query string. A null login user id makes
    /// Uri.EscapeDataString throw.
    /// </summary>
    private static string BuildLegacyDownloadUrl(string fileName)
    {
        var uid = MobileTcpDebugLoginSettings.LoginUserId;
        return MobileTcpConst.BinaryDownloadControllerUrlRoot
            + $"?action=image_d"
            + $"&user_uid={Uri.EscapeDataString(uid)}"
            + $"&file_name={Uri.EscapeDataString(fileName)}"
            + "&need_dump=0";
    }

    /// <summary>
    /// Only the first frame is decoded. OnLoad caching copies the pixels before the stream is
    /// disposed, and freezing lets the bitmap be used from any thread.
    /// </summary>
    private static BitmapSource LoadOrientedBitmapSource(string path)
    {
        using var stream = LocalMediaCrypto.OpenRead(path);
        var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        var frame = decoder.Frames[0];
        var orientation = GetExifOrientation(frame);
        frame.Freeze();
        return ApplyExifOrientation(frame, orientation);
    }

    /// <summary>
    /// Tag 274 is the EXIF Orientation tag. A missing tag, a value that is not a ushort, or any
    /// metadata exception falls back to 1, meaning no transform.
    /// </summary>
    private static int GetExifOrientation(BitmapFrame frame)
    {
        try
        {
            if (frame.Metadata is not BitmapMetadata metadata)
            {
                return 1;
            }

            if (metadata.ContainsQuery("/app1/ifd/{ushort=274}"))
            {
                var value = metadata.GetQuery("/app1/ifd/{ushort=274}");
                if (value is ushort orientation)
                {
                    return orientation;
                }
            }
        }
        catch
        {
        }

        return 1;
    }

    private static BitmapSource ApplyExifOrientation(BitmapSource source, int orientation)
    {
        // EXIF values 2–8 become mirrors and rotations. For example, 6 rotates 90° clockwise, so a
        // 4000×3000 stored photo becomes 3000×4000.
        Transform transform = orientation switch
        {
            2 => new ScaleTransform(-1, 1),
            3 => new RotateTransform(180),
            4 => new ScaleTransform(1, -1),
            5 => new TransformGroup { Children = { new RotateTransform(90), new ScaleTransform(-1, 1) } },
            6 => new RotateTransform(90),
            7 => new TransformGroup { Children = { new RotateTransform(-90), new ScaleTransform(-1, 1) } },
            8 => new RotateTransform(-90),
            _ => null
        };

        if (transform == null)
        {
            return source;
        }

        var bitmap = new TransformedBitmap(source, transform);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// Quality is clamped to 1–100 and one frame is encoded. File.Create overwrites the temp file
    /// on each retry.
    /// </summary>
    private static void SaveAsJpeg(BitmapSource source, string path, int quality)
    {
        var encoder = new JpegBitmapEncoder
        {
            QualityLevel = Math.Clamp(quality, 1, 100)
        };
        encoder.Frames.Add(BitmapFrame.Create(source));
        using var stream = File.Create(path);
        encoder.Save(stream);
    }

    private static void SaveAsPng(BitmapSource source, string path)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(source));
        using var stream = File.Create(path);
        encoder.Save(stream);
    }

    /// <summary>
    /// Scales both axes by the same factor so the longer side equals maxSide. For example,
    /// 4000×3000 to 2560 uses 0.64 and gives 2560×1920. Images already within the limit are
    /// returned unchanged.
    /// </summary>
    private static BitmapSource ScaleDown(BitmapSource source, int maxSide)
    {
        var currentMax = Math.Max(source.PixelWidth, source.PixelHeight);
        if (currentMax <= maxSide)
        {
            return source;
        }

        var scale = (double)maxSide / currentMax;
        var scaled = new TransformedBitmap(source, new ScaleTransform(scale, scale));
        scaled.Freeze();
        return scaled;
    }

    private static string ComputeFileMd5Hex(string path)
    {
        return LocalMediaCrypto.ComputeMd5Hex(path);
    }
}
