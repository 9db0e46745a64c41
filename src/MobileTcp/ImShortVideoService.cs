/*
 * Prepares, uploads, downloads and caches chat short videos and their JPEG thumbnails on the local
 * disk. For sending, PrepareOutgoingAsync copies the source (decrypting a protected one first)
 * into the video cache under a name built from fingerprint, duration and content MD5, and makes
 * sure a sealed thumbnail exists. UploadThumbAsync and UploadVideoAsync then obtain presigned URLs
 * from ImHttpApi and PUT the files through UploadWithPresignedUrlAsync. For receiving,
 * DownloadVideoToCacheAsync tries the S3 or controller URL and then the legacy controller URL,
 * writing into a resumable ".plain_tmp" file that is sealed with LocalMediaCrypto only once
 * complete; thumbnails are sealed directly while streaming. The naming helpers must stay in
 * agreement, because sender cache names, S3 path segments and receiver cache paths are all derived
 * from the same "fingerprint_durationMs_md5.mp4" pattern.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Windows;
using PigeonChat.LocalDb;
using PigeonChat.Localization;
using PigeonChat.Models;
using PigeonChat.MobileTcp.Models;
using PigeonChat.Utils;

namespace PigeonChat.MobileTcp;

/// <summary>
/// Holds no instance state; the two HttpClients and the cache directories under
/// LocalApplicationData are shared by every caller in the process.
/// </summary>
public static class ImShortVideoService
{
    /// <summary>
    /// Prepended to any S3 key that does not already start with it (case-insensitive), so
    /// "s/r/f.mp4" becomes "ChatVideo/s/r/f.mp4" while "ChatVideo/s/r/f.mp4" is kept unchanged.
    /// </summary>
    const string S3ChatVideoPrefix = "ChatVideo/";
    /// <summary>
    /// JPEG quality passed to ImVideoThumbHelper when a thumbnail has to be extracted from the
    /// outgoing video.
    /// </summary>
    const int OutgoingThumbJpegQuality = 85;
    /// <summary>
    /// Created once and reused for all video and thumbnail GETs, so connections are pooled across
    /// downloads.
    /// </summary>
    static readonly HttpClient HttpClient = CreateDownloadHttpClient();
    // 大视频上传：独立 HttpClient，超时与下载分开
    static readonly HttpClient UploadHttpClient = CreateUploadHttpClient();
    /// <summary>
    /// Used only by IsVideoFile; the entries carry the leading dot because Path.GetExtension
    /// returns it that way.
    /// </summary>
    static readonly string[] VideoExtensions = [".mp4", ".mov", ".avi", ".mkv", ".wmv", ".webm", ".m4v", ".3gp", ".flv"];

    static HttpClient CreateDownloadHttpClient()
    {
        var c = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        c.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "PigeonChat/1.0 (Windows)");
        return c;
    }

    static HttpClient CreateUploadHttpClient()
    {
        var c = new HttpClient { Timeout = TimeSpan.FromHours(2) };
        c.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "PigeonChat/1.0 (Windows)");
        return c;
    }

    /// <summary>
    /// Judges by extension only, ignoring case, so "clip.MOV" is true and a blank or null path is
    /// false; file contents are never inspected.
    /// </summary>
    public static bool IsVideoFile(string? filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath)) return false;
        var ext = Path.GetExtension(filePath);
        return VideoExtensions.Contains(ext, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>是否仅 mp4（协议仅支持 mp4）。</summary>
    public static bool IsMp4File(string? filePath)
    {
        // Only the last extension counts, so "a.mp4.tmp" yields ".tmp" and returns false.
        if (string.IsNullOrWhiteSpace(filePath)) return false;
        return string.Equals(Path.GetExtension(filePath), ".mp4", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>文件名：durationMs_mediaFileMd5.mp4，用于 S3 对象名与缓存缩略图名。</summary>
    public static string BuildDurationMd5FileName(long durationMs, string fileMd5)
        => $"{durationMs}_{fileMd5}.mp4";

    /// <summary>S3 路径段：senderId/receiverId/fingerPrint_{duration}_{mediaFileMd5}.mp4</summary>
    public static string BuildPathSegment(string senderId, string receiverId, string fingerPrint, string durationMd5FileName)
        => $"{senderId}/{receiverId}/{fingerPrint}_{durationMd5FileName}";

    /// <summary>
    /// 与 Android 发送：源码复制到 chat_videos 后再 MD5 算文件名；副缩略图用编压阶段落盘的 preferredThumbPath；
    /// 若已存在则删除 staging，直接复用缓存里已有的原视频。
    /// </summary>
    public static async Task<PreparedOutgoingShortVideo> PrepareOutgoingAsync(
        string sourceFilePath,
        string fingerPrint,
        string? preferredThumbPath = null,
        CancellationToken cancellationToken = default)
    {
        // Existence is checked on the original path before any decryption, so a missing file fails
        // fast with a localized FileNotFoundException.
        if (!File.Exists(sourceFilePath))
            throw new FileNotFoundException(L10n.S("TcpErr_VideoNotFound"), sourceFilePath);

        // plainTemp is the decrypted copy owned by this call and deleted in the finally block;
        // workPath is whichever file the probe, size check and MD5 copy read.
        string? plainTemp = null;
        var workPath = sourceFilePath;
        try
        {
            // Protected sources are materialized to plaintext first, so duration, size and MD5 all
            // describe the plain video bytes exactly as for an unprotected source.
            if (LocalMediaCrypto.IsProtectedFile(sourceFilePath))
            {
                plainTemp = LocalMediaCrypto.MaterializePlainTemp(sourceFilePath);
                workPath = plainTemp;
            }

            // The size is taken from the plaintext working file, so the limit below applies to the
            // decrypted length.
            var fileLength = new FileInfo(workPath).Length;

            // Zero-length files and files above MobileTcpConst.SendShortVideoDataMaxLength are
            // rejected before the comparatively costly probe runs.
            if (fileLength <= 0 || fileLength > MobileTcpConst.SendShortVideoDataMaxLength)
                throw new InvalidOperationException(L10n.F("TcpErr_VideoSizeInvalid", 2L));

            cancellationToken.ThrowIfCancellationRequested();

            // Durations under one second are refused: 999 ms throws, 1000 ms passes. The probed
            // duration also becomes part of the cache and S3 file name.
            var probe = await ImVideoProbeHelper.ProbeAsync(workPath).ConfigureAwait(false);
            if (probe.DurationMs < 1000)
                throw new InvalidOperationException(L10n.S("TcpErr_VideoTooShortSend"));

            var videoCacheDir = GetVideoCacheDirectory();

            // The copy and hash run on the thread pool because CopyPlainFileComputingMd5 does
            // blocking synchronous IO; the lambda returns the hash, the duration-based name and
            // the final cache path as one tuple.
            var (fileMd5, durationMd5FileName, videoCachePath) = await Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The final name depends on the MD5, which is only known after the whole copy, so
                // the bytes go to a randomly named staging file in the same cache directory first.
                var staging = Path.Combine(videoCacheDir, "prep_" + Guid.NewGuid().ToString("N") + ".mp4");
                try
                {
                    var md5 = CopyPlainFileComputingMd5(workPath, staging, cancellationToken);
                    var durationNameLocal = BuildDurationMd5FileName(probe.DurationMs, md5);
                    // The cache name is fingerprint + "_" + durationMs + "_" + md5 + ".mp4";
                    // fingerprint "f", 5300 ms and md5 "ab12…" give "f_5300_ab12….mp4", the same
                    // last segment that BuildPathSegment yields and ResolveVideoCachePath looks
                    // up.
                    var fpName = fingerPrint + "_" + durationNameLocal;
                    var cachePathLocal = Path.Combine(videoCacheDir, fpName);
                    // A file with this name already holds the same fingerprint, duration and
                    // content, so the fresh copy is discarded and the cached file is reused; a
                    // failed delete is swallowed.
                    if (File.Exists(cachePathLocal))
                    {
                        try { File.Delete(staging); } catch { /* ignore */ }
                    }
                    else
                        FileIoRetry.MoveOverwrite(staging, cachePathLocal);

                    return (md5, durationNameLocal, cachePathLocal);
                }
                catch
                {
                    // Any failure, cancellation included, removes the staging file before the
                    // exception is rethrown to the caller.
                    try { if (File.Exists(staging)) File.Delete(staging); } catch { /* ignore */ }
                    throw;
                }
            }, cancellationToken).ConfigureAwait(false);

            // Thumbnail cache name fingerprint_thumb_md5.jpg, the same form BuildThumbLocalName
            // derives from a v4 video file name, so sender and receiver share one cache key.
            var thumbLocalName = fingerPrint + "_thumb_" + fileMd5 + ".jpg";
            var thumbCachePath = ResolveThumbCachePath(thumbLocalName);
            // Sources are tried in order: an existing cached thumbnail, then preferredThumbPath,
            // then a frame extracted from the video.
            if (!File.Exists(thumbCachePath))
            {
                if (!string.IsNullOrWhiteSpace(preferredThumbPath) && File.Exists(preferredThumbPath))
                {
                    try
                    {
                        // Cached thumbnails are always stored sealed: an already protected
                        // preferred thumb is copied as is, a plain one is encrypted into the cache
                        // path. Errors are only logged, leaving extraction as the fallback.
                        if (LocalMediaCrypto.IsProtectedFile(preferredThumbPath))
                            FileIoRetry.CopyOverwrite(preferredThumbPath, thumbCachePath);
                        else
                            LocalMediaCrypto.EncryptFile(preferredThumbPath, thumbCachePath);
                    }
                    catch (Exception ex)
                    {
                        MobileTcpDebugLoginService.LogStatic("reuse compose video thumb failed: " + ex.Message);
                    }
                }
            }
            // Checked again because the preferred thumbnail may have been absent or its copy may
            // have failed.
            if (!File.Exists(thumbCachePath))
            {
                // 封印态先物化明文再抽帧
                var plainVideoForThumb = LocalMediaCrypto.IsProtectedFile(videoCachePath)
                    ? LocalMediaCrypto.MaterializePlainTemp(videoCachePath)
                    : videoCachePath;
                try
                {
                    // The extracted frame goes to a plain side file and is then sealed into the
                    // cache path; if extraction fails nothing is written and ThumbLocalPath ends
                    // up null.
                    var thumbPlain = thumbCachePath + ".plain_tmp.jpg";
                    if (!await ImVideoThumbHelper.TryCreateThumbFileAsync(plainVideoForThumb, thumbPlain, OutgoingThumbJpegQuality).ConfigureAwait(false))
                    {
                        MobileTcpDebugLoginService.LogStatic("video thumb create failed");
                    }
                    else
                    {
                        LocalMediaCrypto.EncryptFile(thumbPlain, thumbCachePath);
                        try { File.Delete(thumbPlain); } catch { /* ignore */ }
                    }
                }
                finally
                {
                    // Only a materialized temp differs from videoCachePath, so the cached video
                    // itself is never deleted here.
                    if (!string.Equals(plainVideoForThumb, videoCachePath, StringComparison.OrdinalIgnoreCase))
                        LocalMediaCrypto.TryDeleteMaterializedPlainTemp(plainVideoForThumb);
                }
            }

            MobileTcpDebugLoginService.LogStatic(
                $"video prepared durationMs={probe.DurationMs} w={probe.Width} h={probe.Height} bytes={fileLength} md5={fileMd5}");

            // Width and height fall back to 320x240 when the probe reports zero or less;
            // ThumbLocalName is always filled even when no thumbnail file could be made.
            return new PreparedOutgoingShortVideo
            {
                LocalVideoPath = videoCachePath,
                DurationMd5FileName = durationMd5FileName,
                FileMd5 = fileMd5,
                FileLength = fileLength,
                DurationMs = probe.DurationMs,
                VideoWidth = probe.Width > 0 ? probe.Width : 320,
                VideoHeight = probe.Height > 0 ? probe.Height : 240,
                ThumbLocalPath = File.Exists(thumbCachePath) ? thumbCachePath : null,
                ThumbLocalName = thumbLocalName
            };
        }
        finally
        {
            // Runs on success and on every failure or cancellation; plainTemp stays null when the
            // source was not protected.
            LocalMediaCrypto.TryDeleteMaterializedPlainTemp(plainTemp);
        }
    }

    /// <summary>同步语境在线程上调用（与 Android 的 toFileMD5 + copyTo 一致要求 IO 线程）。</summary>
    static string CopyPlainFileComputingMd5(string sourcePath, string destPath, CancellationToken cancellationToken)
    {
        // Source is opened for shared reading with a 1 MiB buffer, so a file still held open
        // elsewhere can be copied.
        using var src = FileIoRetry.OpenSharedRead(sourcePath, 1024 * 1024);
        // Destination creation goes through FileIoRetry.Run with its retry arguments;
        // FileMode.Create truncates any leftover file of the same name, and FileShare.Read lets
        // others read while it is written.
        using var dst = FileIoRetry.Run(() =>
        {
            return new FileStream(
                destPath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.Read,
                1024 * 1024,
                FileOptions.SequentialScan);
        }, 10, 40);
        // Hashing the same buffers that are written means the file is read only once and the MD5
        // covers exactly the bytes in the destination.
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
        var buffer = new byte[1024 * 1024];
        int read;
        while ((read = src.Read(buffer, 0, buffer.Length)) > 0)
        {
            // Cancellation is checked per 1 MiB chunk; the resulting exception reaches the caller,
            // which deletes the staging file.
            cancellationToken.ThrowIfCancellationRequested();
            dst.Write(buffer, 0, read);
            hash.AppendData(buffer, 0, read);
        }

        // flushToDisk pushes the bytes to the disk before the caller moves the staging file to its
        // final cache name.
        dst.Flush(flushToDisk: true);
        // Always 32 lowercase hex characters, the form used inside cache names and S3 keys.
        return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
    }

    public static async Task UploadThumbAsync(
        string thumbLocalPath,
        string pathSegment,
        string fileMd5,
        CancellationToken cancellationToken = default)
    {
        // A missing local thumbnail is treated as an error, not a skip: it is logged and then
        // thrown.
        if (string.IsNullOrWhiteSpace(thumbLocalPath) || !File.Exists(thumbLocalPath))
        {
            MobileTcpDebugLoginService.LogStatic("video thumb upload skipped: local thumb missing");
            throw new InvalidOperationException(L10n.S("TcpErr_VideoThumbFailed"));
        }

        // S3Enabled is a string setting; only a case-insensitive "true" allows the upload,
        // anything else throws.
        if (!string.Equals(MobileTcpConst.S3Enabled, "true", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(L10n.S("TcpErr_S3DisabledVideoThumb"));

        // The login token is needed to request the presigned URL; a blank token throws before any
        // network call.
        var token = MobileTcpDebugLoginSettings.LoginToken;
        if (string.IsNullOrWhiteSpace(token))
            throw new InvalidOperationException(L10n.S("Moments_S3NotLoggedIn"));

        // The thumbnail key sits beside the video: "s/r/fp_5300_md5.mp4" becomes
        // "s/r/fp_thumb_md5.jpg", then "ChatVideo/s/r/fp_thumb_md5.jpg" after prefixing.
        var thumbSegment = BuildThumbPathSegment(pathSegment, fileMd5);
        var s3Key = thumbSegment.StartsWith(S3ChatVideoPrefix, StringComparison.OrdinalIgnoreCase)
            ? thumbSegment
            : S3ChatVideoPrefix + thumbSegment;

        var presignedUrl = await ImHttpApi.RequestS3PresignedUrlForUploadAsync(s3Key, token, cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(presignedUrl))
            throw new InvalidOperationException(L10n.S("TcpErr_VideoThumbPresignFailed"));

        // The content type is fixed to image/jpeg and no progress is reported for thumbnails.
        await UploadWithPresignedUrlAsync(presignedUrl, thumbLocalPath, "image/jpeg", progress: null, cancellationToken).ConfigureAwait(false);
        MobileTcpDebugLoginService.LogStatic("video thumb uploaded key=" + s3Key);
    }

    public static async Task UploadVideoAsync(
        string localVideoPath,
        string pathSegment,
        IProgress<FileDownloadProgress>? progress = null,
        CancellationToken cancellationToken = default,
        StreamPauseGate? pauseGate = null,
        string? uploadSessionKey = null)
    {
        if (!File.Exists(localVideoPath))
            throw new FileNotFoundException(L10n.S("TcpErr_PendingVideoMissing"), localVideoPath);

        if (!string.Equals(MobileTcpConst.S3Enabled, "true", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(L10n.S("TcpErr_S3DisabledVideo"));

        var token = MobileTcpDebugLoginSettings.LoginToken;
        if (string.IsNullOrWhiteSpace(token))
            throw new InvalidOperationException(L10n.S("Moments_S3NotLoggedIn"));

        // Same prefix rule as for thumbnails, so callers may pass the segment with or without
        // "ChatVideo/".
        var s3Key = pathSegment.StartsWith(S3ChatVideoPrefix, StringComparison.OrdinalIgnoreCase)
            ? pathSegment
            : S3ChatVideoPrefix + pathSegment;

        var presignedUrl = await ImHttpApi.RequestS3PresignedUrlForUploadAsync(s3Key, token, cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(presignedUrl))
            throw new InvalidOperationException(L10n.S("TcpErr_VideoPresignFailed"));

        // Chosen by extension, with video/mp4 as the default.
        var contentType = GuessVideoContentType(localVideoPath);
        // Registration with VideoTransferPauseHub needs both a key and a gate, while the finally
        // block unregisters whenever a key was given, even if nothing was registered.
        if (!string.IsNullOrWhiteSpace(uploadSessionKey) && pauseGate != null)
            VideoTransferPauseHub.Register(uploadSessionKey, pauseGate);

        try
        {
            await UploadWithPresignedUrlAsync(presignedUrl, localVideoPath, contentType, progress, cancellationToken, pauseGate)
                .ConfigureAwait(false);
        }
        finally
        {
            if (!string.IsNullOrWhiteSpace(uploadSessionKey))
                VideoTransferPauseHub.Unregister(uploadSessionKey);
        }

        // Completion is reported only after the PUT succeeded; if the length can no longer be
        // read, it is reported with 0 total bytes.
        long totalBytes = 0;
        try { totalBytes = new FileInfo(localVideoPath).Length; }
        catch { /* ignore */ }
        progress?.Report(FileDownloadProgress.Complete(totalBytes));

        MobileTcpDebugLoginService.LogStatic("video uploaded key=" + s3Key);
    }

    static async Task UploadWithPresignedUrlAsync(
        string presignedUrl,
        string localFilePath,
        string contentType,
        IProgress<FileDownloadProgress>? progress,
        CancellationToken cancellationToken,
        StreamPauseGate? pauseGate = null)
    {
        // 大于 32MB 的封印文件先物化为明文临时文件再上传
        string? plainTemp = null;
        var uploadPath = localFilePath;
        try
        {
            // Sealed files over 32 MiB (33,554,432 bytes, measured on the sealed size) are
            // decrypted to a plain temp on the thread pool; smaller sealed files are streamed
            // through LocalMediaCrypto.OpenRead instead.
            if (LocalMediaCrypto.IsProtectedFile(localFilePath))
            {
                var protectedLen = new FileInfo(localFilePath).Length;
                if (protectedLen > 32 * 1024 * 1024)
                {
                    MobileTcpDebugLoginService.LogStatic(
                        $"video upload materialize sealed file bytes={protectedLen} (avoid DecryptToMemory)");
                    plainTemp = await Task.Run(
                        () => LocalMediaCrypto.MaterializePlainTemp(localFilePath),
                        cancellationToken).ConfigureAwait(false);
                    uploadPath = plainTemp;
                }
            }

            // After materialization uploadPath points at the plain temp, so the plain FileStream
            // branch opens it; FileShare.ReadWrite | Delete keeps other writers and deleters from
            // being blocked during a long upload.
            await using var fileStream = LocalMediaCrypto.IsProtectedFile(uploadPath)
                ? LocalMediaCrypto.OpenRead(uploadPath)
                : FileIoRetry.Run(() =>
                    new FileStream(
                        uploadPath,
                        FileMode.Open,
                        FileAccess.Read,
                        FileShare.ReadWrite | FileShare.Delete,
                        1024 * 1024,
                        FileOptions.SequentialScan | FileOptions.Asynchronous), 10, 40);

            // A non-seekable stream gives 0, in which case Content-Length is left unset below.
            var totalBytes = fileStream.CanSeek ? fileStream.Length : 0;
            // The progress wrapper, which is also the only place pauseGate is handed on, is used
            // only when a progress sink is supplied.
            Stream uploadStream = progress == null
                ? fileStream
                : new ProgressReportingReadStream(fileStream, totalBytes, progress, pauseGate);

            using var content = new StreamContent(uploadStream);
            content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
            if (totalBytes > 0)
                content.Headers.ContentLength = totalBytes;

            using var request = new HttpRequestMessage(HttpMethod.Put, presignedUrl);
            request.Content = content;
        // x-amz-acl is sent only when the presigned signature covers it, because a signed header
        // that is missing or different makes the request fail; the value comes from the URL query,
        // else "public-read".
        if (PresignedUrlRequiresAclHeader(presignedUrl))
        {
            var aclValue = ExtractAclValueFromPresignedUrl(presignedUrl) ?? "public-read";
            request.Headers.TryAddWithoutValidation("x-amz-acl", aclValue);
        }

            // UploadHttpClient, with its two-hour timeout, is used so large uploads are not cut
            // off by the download client's ten-minute limit.
            using var response = await UploadHttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);

            // The response body is read and put into both the log and the thrown message so the
            // storage error text reaches the caller.
            if (!response.IsSuccessStatusCode)
            {
                var err = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                MobileTcpDebugLoginService.LogStatic($"video s3 upload failed status={(int)response.StatusCode} body={err}");
                throw new InvalidOperationException(L10n.F("TcpErr_S3VideoUploadFailed", (int)response.StatusCode, err));
            }
        }
        finally
        {
            // The plain temp is deleted whether the upload succeeded, failed or was cancelled.
            LocalMediaCrypto.TryDeleteMaterializedPlainTemp(plainTemp);
        }
    }

    /// <summary>
    /// Only the first X-Amz-SignedHeaders parameter decides: "host%3Bx-amz-acl" unescapes to
    /// "host;x-amz-acl" and returns true. Without that parameter the raw URL is searched for
    /// "x-amz-acl="; a URL that is not absolute returns false.
    /// </summary>
    static bool PresignedUrlRequiresAclHeader(string presignedUrl)
    {
        if (!Uri.TryCreate(presignedUrl, UriKind.Absolute, out var uri))
            return false;

        var query = uri.Query.TrimStart('?');
        foreach (var part in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            if (part.StartsWith("X-Amz-SignedHeaders=", StringComparison.OrdinalIgnoreCase))
            {
                var signed = Uri.UnescapeDataString(part["X-Amz-SignedHeaders=".Length..]);
                return signed.Contains("x-amz-acl", StringComparison.OrdinalIgnoreCase);
            }
        }

        return presignedUrl.Contains("x-amz-acl=", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the unescaped value of the first x-amz-acl query parameter, e.g.
    /// "x-amz-acl=public-read" gives "public-read"; null when absent or the URL is not absolute.
    /// </summary>
    static string? ExtractAclValueFromPresignedUrl(string presignedUrl)
    {
        if (!Uri.TryCreate(presignedUrl, UriKind.Absolute, out var uri))
            return null;

        var query = uri.Query.TrimStart('?');
        foreach (var part in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            if (part.StartsWith("x-amz-acl=", StringComparison.OrdinalIgnoreCase))
                return Uri.UnescapeDataString(part["x-amz-acl=".Length..]);
        }

        return null;
    }

    static string GuessVideoContentType(string localFilePath)
    {
        // Lower-cased first so ".MOV" maps to video/quicktime; ".mp4", ".flv" and unknown
        // extensions all fall through to video/mp4.
        var ext = Path.GetExtension(localFilePath).ToLowerInvariant();
        return ext switch
        {
            ".mov" => "video/quicktime",
            ".webm" => "video/webm",
            ".avi" => "video/x-msvideo",
            ".mkv" => "video/x-matroska",
            ".wmv" => "video/x-ms-wmv",
            ".m4v" => "video/x-m4v",
            ".3gp" => "video/3gpp",
            _ => "video/mp4"
        };
    }

    static string ComputeFileMd5Hex(string path) => LocalMediaCrypto.ComputeMd5Hex(path);

    /// <summary>
    /// CreateDirectory is a no-op for an existing directory, so every call returns a path whose
    /// directory exists.
    /// </summary>
    public static string GetVideoCacheDirectory()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PigeonChat", "chat_videos");
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static string GetThumbCacheDirectory()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PigeonChat", "chat_video_thumbs");
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Returns the text after the last '/', e.g. "s/r/f.mp4" gives "f.mp4"; without a slash the
    /// whole string is returned, a trailing slash yields "", and blank input yields "".
    /// </summary>
    public static string GetLocalFileNameFromPathSegment(string? pathSegment)
    {
        if (string.IsNullOrWhiteSpace(pathSegment))
            return string.Empty;
        var i = pathSegment.LastIndexOf('/');
        return i < 0 ? pathSegment : pathSegment[(i + 1)..];
    }

    /// <summary>v4 thumb object key from main video file name.</summary>
    public static string BuildThumbLocalName(string? videoFileName)
    {
        if (string.IsNullOrWhiteSpace(videoFileName))
            return string.Empty;
        // Accepts either a bare file name or a full path segment, since only the last segment is
        // examined.
        var name = GetLocalFileNameFromPathSegment(videoFileName);
        if (name.Contains('_', StringComparison.Ordinal))
        {
            var parts = name.Split('_', StringSplitOptions.None);
            // The v4 form is recognised when there are at least three '_' parts and the first is
            // 32+ characters containing '-': "fp_5300_md5.mp4" gives "fp_thumb_md5.jpg". Other
            // names keep their base name: "5300_md5.mp4" gives "5300_md5.jpg".
            if (parts.Length >= 3 && parts[0].Length >= 32 && parts[0].Contains('-', StringComparison.Ordinal))
            {
                var fp = parts[0];
                var mediaPart = parts[2];
                var md5 = mediaPart.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase)
                    ? mediaPart[..^4]
                    : mediaPart;
                return fp + "_thumb_" + md5 + ".jpg";
            }
        }

        return Path.GetFileNameWithoutExtension(name) + ".jpg";
    }

    /// <summary>视频文件名中第一个下划线前的 finger（取路径最后一段）。</summary>
    public static string? GetFingerprintFromVideoPathSegment(string? videoPathSegment)
    {
        // A '/' is required, so a bare file name returns null; for "s/r/fp_5300_md5.mp4" the
        // result is "fp", and a name starting with '_' or lacking one returns null.
        if (string.IsNullOrWhiteSpace(videoPathSegment) || !videoPathSegment.Contains('/'))
            return null;
        var fileName = videoPathSegment[(videoPathSegment.LastIndexOf('/') + 1)..];
        var underscore = fileName.IndexOf('_');
        if (underscore <= 0)
            return null;
        return fileName[..underscore];
    }

    /// <summary>v4 协议：thumb_image_file_name = finger_thumb_{mediaFileMd5}.jpg（部分服务端可用原视频名推导）。</summary>
    public static string BuildThumbPathSegment(string? videoFileName, string fileMd5)
    {
        // Falls back to the flat "thumb_" + md5 + ".jpg" when either input is blank or the video
        // segment has no directory or fingerprint.
        if (string.IsNullOrWhiteSpace(videoFileName) || string.IsNullOrWhiteSpace(fileMd5))
            return "thumb_" + fileMd5 + ".jpg";
        var fp = GetFingerprintFromVideoPathSegment(videoFileName);
        if (videoFileName.Contains('/') && fp != null)
        {
            // The directory keeps the sender and receiver parts, and the md5 argument is used
            // rather than the one inside the name: "s/r/fp_5300_x.mp4" with md5 "m" gives
            // "s/r/fp_thumb_m.jpg".
            var dir = videoFileName[..videoFileName.LastIndexOf('/')];
            return dir + "/" + fp + "_thumb_" + fileMd5 + ".jpg";
        }

        return "thumb_" + fileMd5 + ".jpg";
    }

    /// <summary>v4 视频缓存键：finger_durationMs_mediaFileMd5.mp4（取 path_segment 最后一段）。</summary>
    public static string ResolveVideoCachePath(string? pathSegment)
    {
        // Only the last segment is used, so segments with different directories but the same file
        // name map to one cache file; blank input becomes "video.mp4".
        var name = GetLocalFileNameFromPathSegment(pathSegment);
        if (string.IsNullOrWhiteSpace(name))
            name = "video.mp4";
        // Characters invalid in file names are replaced by '_' so a server-supplied name cannot
        // escape the cache directory or make Path.Combine fail.
        foreach (var invalid in Path.GetInvalidFileNameChars())
            name = name.Replace(invalid, '_');
        return Path.Combine(GetVideoCacheDirectory(), name);
    }

    /// <summary>封印前的"明文缓冲"文件路径（sealed-file 不能做 Range 续传，故另起文件）。</summary>
    public static string ResolveVideoPlainTmpPath(string? pathSegment)
        => ResolveVideoCachePath(pathSegment) + ".plain_tmp";

    /// <summary>检查短视频续传进度（已有封印缓存时视为已完成，返回 false）。</summary>
    public static bool TryGetPartialDownloadProgress(string? fileName, long expectedTotalBytes, out long bytesReceived, out double percent)
    {
        // Every false return leaves both out values at zero.
        bytesReceived = 0;
        percent = 0;
        if (string.IsNullOrWhiteSpace(fileName))
            return false;

        try
        {
            var cachePath = ResolveVideoCachePath(fileName);
            // A non-empty sealed cache file means the download finished, so there is no partial
            // progress to report.
            if (File.Exists(cachePath) && new FileInfo(cachePath).Length > 0)
                return false;

            var tmpPath = cachePath + ".plain_tmp";
            if (!File.Exists(tmpPath))
                return false;

            bytesReceived = new FileInfo(tmpPath).Length;
            if (bytesReceived <= 0)
                return false;

            // Clamped to 0..99 so a partial never shows as done: 30 MB of 40 MB gives 75, while 50
            // MB of 40 MB gives 99. With no expected total the percent stays 0 even though the
            // method returns true.
            if (expectedTotalBytes > 0)
                percent = Math.Clamp(bytesReceived * 100.0 / expectedTotalBytes, 0, 99);
            else
                percent = 0;

            return true;
        }
        catch
        {
            // Any IO error while inspecting files is treated as having no partial download.
            bytesReceived = 0;
            percent = 0;
            return false;
        }
    }

    /// <summary>将消息的本地视频路径与磁盘缓存对齐。</summary>
    public static string? ReconcileLocalVideoPath(Message? message)
    {
        if (message == null)
            return null;

        // The stored path counts only when the file exists and is non-empty; the message is
        // updated in memory here, not saved.
        if (!string.IsNullOrWhiteSpace(message.VideoLocalPath)
            && File.Exists(message.VideoLocalPath)
            && new FileInfo(message.VideoLocalPath).Length > 0)
        {
            return message.VideoLocalPath;
        }

        if (!string.IsNullOrWhiteSpace(message.VideoFileName))
        {
            var expected = ResolveVideoCachePath(message.VideoFileName);
            if (File.Exists(expected) && new FileInfo(expected).Length > 0)
            {
                message.VideoLocalPath = expected;
                return expected;
            }

            // Older outgoing caches used "durationMs_md5.mp4" without the fingerprint; such a file
            // is renamed to the current name so later lookups find it directly.
            var legacy = TryResolveLegacyOutgoingVideoCache(message);
            if (!string.IsNullOrWhiteSpace(legacy))
            {
                try
                {
                    // The expected file may exist yet be empty; then no move is attempted and the
                    // legacy file is used where it lies, as it also is when the move throws.
                    if (!File.Exists(expected))
                    {
                        File.Move(legacy, expected);
                        message.VideoLocalPath = expected;
                        return expected;
                    }
                }
                catch (Exception ex)
                {
                    MobileTcpDebugLoginService.LogStatic("video legacy cache migrate failed: " + ex.Message);
                }

                message.VideoLocalPath = legacy;
                return legacy;
            }
        }

        // Nothing usable was found, so a stale path on the message is cleared and null is
        // returned.
        if (!string.IsNullOrWhiteSpace(message.VideoLocalPath))
            message.VideoLocalPath = null;
        return null;
    }

    /// <summary>旧版缓存文件名：durationMs_md5.mp4（不含 finger 前缀）。</summary>
    static string? TryResolveLegacyOutgoingVideoCache(Message message)
    {
        if (string.IsNullOrWhiteSpace(message.VideoFileMd5))
            return null;
        // Duration comes from the message, or is parsed from the file name by FileMeta when the
        // message has none; a non-positive result means the legacy name cannot be built.
        var durationMs = message.VideoDurationMs > 0
            ? message.VideoDurationMs
            : FileMeta.ResolveDurationMsFromFileName(message.VideoFileName);
        if (durationMs <= 0)
            return null;

        // The md5 is trimmed and invalid characters replaced, so the name matches what
        // BuildDurationMd5FileName produced when the file was cached.
        var name = BuildDurationMd5FileName(durationMs, message.VideoFileMd5.Trim());
        foreach (var invalid in Path.GetInvalidFileNameChars())
            name = name.Replace(invalid, '_');
        var path = Path.Combine(GetVideoCacheDirectory(), name);
        return File.Exists(path) && new FileInfo(path).Length > 0 ? path : null;
    }

    public static string ResolveThumbCachePath(string? thumbLocalName)
    {
        // Null or blank names all map to "thumb.jpg", so nameless thumbnails share one cache file.
        var name = thumbLocalName ?? string.Empty;
        if (string.IsNullOrWhiteSpace(name))
            name = "thumb.jpg";
        foreach (var invalid in Path.GetInvalidFileNameChars())
            name = name.Replace(invalid, '_');
        return Path.Combine(GetThumbCacheDirectory(), name);
    }

    public static string GetVideoDownloadUrl(string? fileName, string? fileMd5)
    {
        // A blank name yields an empty URL, which callers treat as "cannot download".
        if (string.IsNullOrWhiteSpace(fileName))
            return string.Empty;

        // With S3 enabled the public object URL is used, otherwise the legacy controller URL
        // carrying user id, file name and md5.
        if (string.Equals(MobileTcpConst.S3Enabled, "true", StringComparison.OrdinalIgnoreCase))
        {
            var s3Key = fileName.StartsWith(S3ChatVideoPrefix, StringComparison.OrdinalIgnoreCase)
                ? fileName
                : S3ChatVideoPrefix + fileName;
            return BuildS3PublicUrl(s3Key);
        }

        return BuildLegacyVideoDownloadUrl(fileName, fileMd5);
    }

    public static string GetThumbDownloadUrl(string? videoFileName, string? thumbLocalName, string? fileMd5)
    {
        // A blank md5 yields an empty URL even when names are present, because both URL forms need
        // it.
        if (string.IsNullOrWhiteSpace(fileMd5))
            return string.Empty;

        if (string.Equals(MobileTcpConst.S3Enabled, "true", StringComparison.OrdinalIgnoreCase))
        {
            // The S3 key comes from the video segment and md5; thumbLocalName is used only by the
            // legacy URL.
            var thumbSegment = BuildThumbPathSegment(videoFileName, fileMd5);
            var s3Key = thumbSegment.StartsWith(S3ChatVideoPrefix, StringComparison.OrdinalIgnoreCase)
                ? thumbSegment
                : S3ChatVideoPrefix + thumbSegment;
            return BuildS3PublicUrl(s3Key);
        }

        return BuildLegacyThumbDownloadUrl(thumbLocalName, fileMd5);
    }

    public static async Task<string?> DownloadVideoToCacheAsync(
        string? fileName,
        string? fileMd5,
        IProgress<FileDownloadProgress>? progress = null,
        long expectedTotalBytes = 0,
        CancellationToken cancellationToken = default,
        StreamPauseGate? pauseGate = null,
        string? pauseSessionKey = null)
    {
        if (string.IsNullOrWhiteSpace(fileName))
            return null;

        var cachePath = ResolveVideoCachePath(fileName);
        // A non-empty sealed cache file is returned at once; the completion report carries
        // expectedTotalBytes, which may be 0.
        if (File.Exists(cachePath) && new FileInfo(cachePath).Length > 0)
        {
            progress?.Report(FileDownloadProgress.Complete(expectedTotalBytes));
            return cachePath;
        }

        var videoUrl = GetVideoDownloadUrl(fileName, fileMd5);
        if (string.IsNullOrWhiteSpace(videoUrl))
            return null;

        // The cache directory is derived from the resolved path rather than taken from the caller.
        Directory.CreateDirectory(Path.GetDirectoryName(cachePath)!);
        // 封印前先下到明文缓冲（路径 = 目标 + ".plain_tmp"），完成后 EncryptFile 封印，下载全程可 Range 续传
        var plainTmp = cachePath + ".plain_tmp";
        // Registration requires both a key and a gate; the finally block unregisters whenever a
        // key was given.
        if (!string.IsNullOrWhiteSpace(pauseSessionKey) && pauseGate != null)
            VideoTransferPauseHub.Register(pauseSessionKey, pauseGate);

        try
        {
            bool success;
            try
            {
                // The first attempt uses the URL chosen above without an Authorization header;
                // only HttpRequestException is turned into a fallback here, other errors go to the
                // outer handler.
                success = await TryResumableDownloadToPlainTmpAsync(videoUrl, plainTmp, expectedTotalBytes, progress,
                    cancellationToken, pauseGate, addAuthHeader: false).ConfigureAwait(false);
            }
            catch (HttpRequestException ex)
            {
                MobileTcpDebugLoginService.LogStatic("video s3 download error: " + ex.Message);
                success = false;
            }
            if (!success)
            {
                // The partial from the first source is deleted so bytes from two servers are never
                // joined; the fallback always uses the legacy controller URL with the login token,
                // even when the first URL was already that one.
                TryDeleteFile(plainTmp);
                var legacyUrl = BuildLegacyVideoDownloadUrl(fileName, fileMd5);
                success = await TryResumableDownloadToPlainTmpAsync(legacyUrl, plainTmp, expectedTotalBytes, progress,
                    cancellationToken, pauseGate, addAuthHeader: true).ConfigureAwait(false);
            }

            // A fallback failure returns null and leaves any partial plaintext file in place.
            if (!success || !File.Exists(plainTmp) || new FileInfo(plainTmp).Length <= 0)
                return null;

            // 完整下载完毕 → 封印并删除明文缓冲
            LocalMediaCrypto.EncryptFile(plainTmp, cachePath);
            // The plaintext buffer is removed only after sealing, so an interrupted seal can be
            // redone from the complete plain file.
            TryDeleteFile(plainTmp);

            MobileTcpDebugLoginService.LogStatic("video downloaded sealed");
            // The final total prefers the expected size and otherwise uses the sealed file's
            // length.
            progress?.Report(FileDownloadProgress.Complete(expectedTotalBytes > 0 ? expectedTotalBytes : new FileInfo(cachePath).Length));
            return cachePath;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic("video download error: " + ex.Message);
            return null;
        }
        finally
        {
            if (!string.IsNullOrWhiteSpace(pauseSessionKey))
                VideoTransferPauseHub.Unregister(pauseSessionKey);
        }
    }

    static async Task<bool> TryResumableDownloadToPlainTmpAsync(
        string url,
        string plainTmp,
        long expectedTotalBytes,
        IProgress<FileDownloadProgress>? progress,
        CancellationToken cancellationToken,
        StreamPauseGate? pauseGate,
        bool addAuthHeader)
    {
        if (string.IsNullOrWhiteSpace(url))
            return false;

        // The size of an existing plain buffer is the resume offset; any error reading it restarts
        // from zero.
        var existingBytes = 0L;
        try
        {
            if (File.Exists(plainTmp))
            {
                existingBytes = new FileInfo(plainTmp).Length;
                if (existingBytes < 0)
                    existingBytes = 0;
            }
        }
        catch
        {
            existingBytes = 0;
        }

        // A buffer already at or beyond the expected size counts as complete without a request,
        // e.g. 10 MB present of 10 MB expected; with no expected size a request is always made.
        if (existingBytes > 0 && expectedTotalBytes > 0 && existingBytes >= expectedTotalBytes)
        {
            progress?.Report(FileDownloadProgress.Complete(expectedTotalBytes));
            return true;
        }

        // An immediate report shows the resumed bytes, capped at 99 %, before any new data
        // arrives.
        if (existingBytes > 0)
        {
            progress?.Report(new FileDownloadProgress
            {
                BytesReceived = existingBytes,
                TotalBytes = expectedTotalBytes > 0 ? expectedTotalBytes : null,
                Percent = expectedTotalBytes > 0
                    ? Math.Min(99d, existingBytes * 100.0 / expectedTotalBytes)
                    : 0,
                BytesPerSecond = 0
            });
            MobileTcpDebugLoginService.LogStatic($"video download resume from bytes={existingBytes}");
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        // The raw token is sent as the Authorization value without a scheme, and only for legacy
        // controller requests.
        if (addAuthHeader)
        {
            var token = MobileTcpDebugLoginSettings.LoginToken;
            if (!string.IsNullOrWhiteSpace(token))
                request.Headers.TryAddWithoutValidation("Authorization", token);
        }

        // Asks for "bytes=existingBytes-", i.e. everything from the resume offset to the end.
        if (existingBytes > 0)
            request.Headers.Range = new RangeHeaderValue(existingBytes, null);

        using var response = await HttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);

        // A 416 means the offset no longer fits the remote file: the partial is deleted and, if
        // one existed, the download restarts once from zero; that retry has no Range, and if it
        // also gets a 416 it returns false.
        if (response.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable)
        {
            MobileTcpDebugLoginService.LogStatic("video download 416, reset partial");
            TryDeleteFile(plainTmp);
            if (existingBytes <= 0)
                return false;
            return await TryResumableDownloadToPlainTmpAsync(url, plainTmp, expectedTotalBytes, progress, cancellationToken, pauseGate, addAuthHeader)
                .ConfigureAwait(false);
        }

        // Any status other than 200 or 206 fails the attempt without touching the existing partial
        // file.
        if (response.StatusCode != System.Net.HttpStatusCode.OK
            && response.StatusCode != System.Net.HttpStatusCode.PartialContent)
        {
            MobileTcpDebugLoginService.LogStatic($"video download failed status={(int)response.StatusCode} url={url}");
            return false;
        }

        var isPartial = response.StatusCode == System.Net.HttpStatusCode.PartialContent;
        // A 200 answer to a Range request carries the whole file, so the offset is dropped and the
        // buffer is rewritten from the start.
        if (existingBytes > 0 && !isPartial)
        {
            MobileTcpDebugLoginService.LogStatic("video download got 200 for Range request, restart from 0");
            existingBytes = 0;
        }

        // Total size for progress, taken from the response headers when available.
        var totalBytes = ResolveDownloadTotalBytes(response, existingBytes, isPartial, expectedTotalBytes);

        await using var input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        // mode = Append（仅 Range 续传且 206 时）否则 Create；FileShare.Read 让估算/预览可并行读已落盘部分
        var fileMode = existingBytes > 0 && isPartial ? FileMode.Append : FileMode.Create;
        await using var output = new FileStream(
            plainTmp,
            fileMode,
            FileAccess.Write,
            FileShare.Read,
            1024 * 1024,
            FileOptions.SequentialScan | FileOptions.Asynchronous);

        // Resumed writes continue at existingBytes, the length measured before the request.
        if (existingBytes > 0 && isPartial)
        {
            output.Seek(existingBytes, SeekOrigin.Begin);
        }
        else
        {
            // 非续传：截断旧内容
            output.SetLength(0);
        }

        // Passing the resume offset makes received counts and percentages cover the whole file
        // rather than just this response.
        await CopyStreamWithProgressAsync(
            input,
            output,
            totalBytes,
            progress,
            cancellationToken,
            pauseGate,
            existingBytes > 0 && isPartial ? existingBytes : 0).ConfigureAwait(false);

        await output.FlushAsync(cancellationToken).ConfigureAwait(false);
        // Returns true as soon as the buffer holds any bytes.
        return File.Exists(plainTmp) && new FileInfo(plainTmp).Length > 0;
    }

    static long ResolveDownloadTotalBytes(
        HttpResponseMessage response,
        long existingBytes,
        bool isPartial,
        long expectedTotalBytes)
    {
        // For 206, Content-Range's full length wins ("bytes 1000-4999/5000" gives 5000), else the
        // offset plus Content-Length (1000 + 4000 = 5000); for 200, Content-Length; otherwise the
        // caller's expected size.
        if (isPartial)
        {
            var contentRange = response.Content.Headers.ContentRange;
            if (contentRange?.HasLength == true && contentRange.Length is long totalLen && totalLen > 0)
                return totalLen;

            var rangeLen = response.Content.Headers.ContentLength;
            if (rangeLen is > 0)
                return existingBytes + rangeLen.Value;
        }
        else
        {
            var contentLen = response.Content.Headers.ContentLength;
            if (contentLen is > 0)
                return contentLen.Value;
        }

        return expectedTotalBytes;
    }

    /// <summary>
    /// Best effort: a missing file or a delete error is ignored.
    /// </summary>
    static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
            // ignore
        }
    }

    public static async Task<string?> DownloadThumbToCacheAsync(
        string? videoFileName,
        string? fileMd5,
        CancellationToken cancellationToken = default)
    {
        // Both inputs are required, since the cache name needs the video name and every URL needs
        // the md5.
        if (string.IsNullOrWhiteSpace(videoFileName) || string.IsNullOrWhiteSpace(fileMd5))
            return null;

        // The local sealed cache is checked before any network request.
        var thumbLocalName = BuildThumbLocalName(videoFileName);
        var cachePath = ResolveThumbCachePath(thumbLocalName);
        if (File.Exists(cachePath) && new FileInfo(cachePath).Length > 0)
            return cachePath;

        var thumbUrl = GetThumbDownloadUrl(videoFileName, thumbLocalName, fileMd5);
        if (string.IsNullOrWhiteSpace(thumbUrl))
            return null;

        Directory.CreateDirectory(Path.GetDirectoryName(cachePath)!);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, thumbUrl);
            // The first request carries no Authorization header; a non-success status falls back
            // to the legacy controller URL with the token.
            using var response = await HttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                MobileTcpDebugLoginService.LogStatic($"video thumb download failed status={(int)response.StatusCode} url={thumbUrl}");
                return await TryLegacyThumbDownloadAsync(thumbLocalName, fileMd5, cachePath, cancellationToken);
            }

            await using var input = await response.Content.ReadAsStreamAsync(cancellationToken);
            // Thumbnails are streamed and sealed straight into the cache path, with no plain
            // buffer and no resume.
            await LocalMediaCrypto.WriteStreamSealedAsync(input, cachePath, cancellationToken);

            MobileTcpDebugLoginService.LogStatic("video thumb downloaded to " + cachePath);
            return cachePath;
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic("video thumb download error: " + ex.Message);
            return await TryLegacyThumbDownloadAsync(thumbLocalName, fileMd5, cachePath, cancellationToken);
        }
    }

    static async Task CopyStreamWithProgressAsync(
        Stream input,
        Stream output,
        long totalBytes,
        IProgress<FileDownloadProgress>? progress,
        CancellationToken cancellationToken,
        StreamPauseGate? pauseGate = null,
        long initialReceived = 0)
    {
        // received counts from the resume offset for percentages; sessionReceived counts only this
        // call's bytes for average speed and flush timing.
        var buffer = new byte[81920];
        var received = Math.Max(0, initialReceived);
        long sessionReceived = 0;
        var sw = Stopwatch.StartNew();
        long lastReportMs = 0;
        var lastDataMs = 0L;
        long windowBytes = 0;
        var windowStartMs = 0L;

        while (true)
        {
            // A paused gate blocks before each read, so a pause takes effect between 80 KiB
            // chunks.
            if (pauseGate != null)
                await pauseGate.WaitIfPausedAsync(cancellationToken).ConfigureAwait(false);

            // The read is raced against 800 ms delays; each time the delay wins, the speed window
            // is reset and a zero-speed report shows the stall while the same read keeps waiting.
            var readTask = input.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken).AsTask();
            while (!readTask.IsCompleted)
            {
                var delayTask = Task.Delay(800, cancellationToken);
                if (await Task.WhenAny(readTask, delayTask).ConfigureAwait(false) == readTask)
                    break;

                // 超过 800ms 未收到数据：重置速度窗口并上报
                windowBytes = 0;
                windowStartMs = sw.ElapsedMilliseconds;
                ReportIfNeeded(0);
            }

            // A cancelled delay ends the wait loop without throwing, so cancellation is raised
            // here.
            cancellationToken.ThrowIfCancellationRequested();

            var read = await readTask.ConfigureAwait(false);
            // A zero-byte read marks the end of the response body.
            if (read <= 0)
                break;

            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            received += read;
            sessionReceived += read;
            windowBytes += read;
            lastDataMs = sw.ElapsedMilliseconds;

            // 周期性 Flush，让外部读取能看到已落盘部分
            if (sessionReceived > 0 && sessionReceived % (4L * 1024 * 1024) < read)
                await output.FlushAsync(cancellationToken).ConfigureAwait(false);

            if (progress == null)
                continue;

            var elapsedMs = sw.ElapsedMilliseconds;
            // Reports are throttled to one per 120 ms, except that the chunk reaching totalBytes
            // is always reported.
            if (elapsedMs - lastReportMs < 120)
            {
                if (totalBytes <= 0 || received < totalBytes)
                    continue;
            }

            var windowMs = Math.Max(1L, elapsedMs - windowStartMs);
            // 短窗口瞬时速度与本次平均速度混合
            var instantBps = (long)(windowBytes * 1000.0 / windowMs);
            var avgBps = (long)(sessionReceived * 1000.0 / Math.Max(1L, elapsedMs));
            // For the first 300 ms only the window speed is used; afterwards it is blended (2 ×
            // instant + average) / 3, e.g. 3,000,000 and 1,500,000 B/s give 2,500,000.
            var bytesPerSecond = elapsedMs < 300 ? instantBps : (instantBps * 2 + avgBps) / 3;
            windowBytes = 0;
            windowStartMs = elapsedMs;
            ReportIfNeeded(bytesPerSecond);
        }

        void ReportIfNeeded(long bytesPerSecond)
        {
            if (progress == null)
                return;

            // Speed is shown as 0 while the network is reported unavailable or no data arrived for
            // 800 ms; percent is capped at 99 because completion is reported by the callers.
            if (!NetworkAvailabilityMonitor.IsNetworkAvailable
                || sw.ElapsedMilliseconds - lastDataMs >= 800)
                bytesPerSecond = 0;

            lastReportMs = sw.ElapsedMilliseconds;
            progress.Report(new FileDownloadProgress
            {
                BytesReceived = received,
                TotalBytes = totalBytes > 0 ? totalBytes : null,
                Percent = totalBytes > 0 ? Math.Min(99, received * 100.0 / totalBytes) : 0,
                BytesPerSecond = Math.Max(0, bytesPerSecond)
            });
        }
    }

    static async Task<string?> TryLegacyThumbDownloadAsync(
        string thumbLocalName,
        string? fileMd5,
        string cachePath,
        CancellationToken cancellationToken)
    {
        // Requests carry the login token when one is set; a non-success status or any exception
        // yields null.
        var legacyUrl = BuildLegacyThumbDownloadUrl(thumbLocalName, fileMd5);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, legacyUrl);
            var token = MobileTcpDebugLoginSettings.LoginToken;
            if (!string.IsNullOrWhiteSpace(token))
                request.Headers.TryAddWithoutValidation("Authorization", token);

            using var response = await HttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                MobileTcpDebugLoginService.LogStatic($"video thumb legacy download failed status={(int)response.StatusCode} url={legacyUrl}");
                return null;
            }

            await using var input = await response.Content.ReadAsStreamAsync(cancellationToken);
            // The response is streamed and sealed straight into the thumbnail cache path.
            await LocalMediaCrypto.WriteStreamSealedAsync(input, cachePath, cancellationToken);

            return cachePath;
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic("video thumb legacy download error: " + ex.Message);
            return null;
        }
    }

    static string BuildS3PublicUrl(string s3Key)
    {
        // Each key segment is escaped separately so the slashes stay as separators and empty
        // segments are dropped: "ChatVideo/a b//c.mp4" becomes base + "/ChatVideo/a%20b/c.mp4".
        var baseUrl = MobileTcpConst.S3ServerUrl.TrimEnd('/');
        var segments = s3Key.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var encoded = string.Join("/", segments.Select(Uri.EscapeDataString));
        return baseUrl + "/" + encoded;
    }

    static string BuildLegacyVideoDownloadUrl(string? fileName, string? fileMd5)
    {
        // Every query value is URI-escaped, and a missing user id or file name is sent as an empty
        // value.
        var userUid = MobileTcpDebugLoginSettings.LoginUserId ?? string.Empty;
        return MobileTcpConst.ShortVideoDownloadControllerUrlRoot
               + "?user_uid=" + Uri.EscapeDataString(userUid)
               + "&file_name=" + Uri.EscapeDataString(fileName ?? string.Empty)
               + "&file_md5=" + Uri.EscapeDataString(fileMd5 ?? string.Empty);
    }

    static string BuildLegacyThumbDownloadUrl(string? thumbLocalName, string? fileMd5)
    {
        var userUid = MobileTcpDebugLoginSettings.LoginUserId ?? string.Empty;
        // The thumbnail controller uses its own parameter names, thumb_image_file_name and
        // video_file_md5, rather than file_name and file_md5.
        return MobileTcpConst.ShortVideoThumbDownloadControllerUrlRoot
               + "?user_uid=" + Uri.EscapeDataString(userUid)
               + "&thumb_image_file_name=" + Uri.EscapeDataString(thumbLocalName ?? string.Empty)
               + "&video_file_md5=" + Uri.EscapeDataString(fileMd5 ?? string.Empty);
    }
}
