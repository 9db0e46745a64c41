/*
 * Moves chat file attachments between this machine and the server and keeps a sealed local cache
 * of them. An upload first decrypts a protected source to a plain temp file. It then either PUTs
 * the file to an S3 presigned URL or POSTs it as a multipart form to the legacy uploader,
 * depending on the S3 setting. A download skips the network when a sealed cache file exists.
 * Otherwise it fills a plain partial file from the S3 public URL, then from the legacy URL, seals
 * the partial into the cache and deletes it. Both directions register an optional pause gate with
 * VideoTransferPauseHub for the length of the call.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using PigeonChat.LocalDb;
using PigeonChat.Localization;
using PigeonChat.Models;

namespace PigeonChat.MobileTcp;

/// <summary>
/// 文件消息（ty=5）上传 / 下载与本地缓存。
///
/// S3：上传取 presign URL 后 PUT（ChatFile/ 前缀），下载 GET 公开对象，失败回落到 BigFileDownloader。
/// Legacy（S3 关闭）：multipart POST 到 BigFileUploader。
/// 缓存：{LocalAppData}/PigeonChat/chat_files/{path_segment 最后一段}，封印存放；
/// 下载中的明文缓冲为缓存路径 + ".plain_tmp"，可 Range 续传。
/// </summary>
public static class ImFileService
{
    /// <summary>
    /// Chat file object keys live under this prefix; S3Key adds it only when a path segment lacks
    /// it, compared case-insensitively.
    /// </summary>
    private const string S3ChatFilePrefix = "ChatFile/";

    /// <summary>
    /// Files may be up to 2 GB, so the upload client gets the same 2-hour timeout as videos;
    /// downloads use 30 minutes.
    /// </summary>
    private static readonly HttpClient HttpClient = CreateHttpClient(TimeSpan.FromMinutes(30));
    /// <summary>
    /// Kept apart from the download client because HttpClient.Timeout covers the whole request
    /// including the body transfer, so one client cannot carry both limits.
    /// </summary>
    private static readonly HttpClient UploadHttpClient = CreateHttpClient(TimeSpan.FromHours(2));

    private static HttpClient CreateHttpClient(TimeSpan timeout)
    {
        var client = new HttpClient { Timeout = timeout };
        client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "PigeonChat/1.0 (Windows)");
        return client;
    }

    /// <summary>
    /// Creates the folder on every call, so callers can write to the returned path without
    /// checking; CreateDirectory does nothing when the folder already exists.
    /// </summary>
    public static string GetFileCacheDirectory()
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PigeonChat",
            "chat_files");
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// The cache name is the last path segment ("&lt;fingerprint&gt;_&lt;name&gt;"), with every
    /// character not allowed in a file name replaced by '_' so a server name cannot leave the
    /// cache folder.
    /// </summary>
    public static string ResolveCachePath(string? fileName)
    {
        var name = FileMetaName(fileName);
        // A blank name falls back to file.bin, so every attachment whose name resolves blank
        // shares one cache path.
        if (string.IsNullOrWhiteSpace(name))
            name = "file.bin";
        // On Windows, characters such as ':' or '\' become '_' before the name is joined to the
        // cache folder.
        foreach (var invalid in Path.GetInvalidFileNameChars())
            name = name.Replace(invalid, '_');
        return Path.Combine(GetFileCacheDirectory(), name);
    }

    /// <summary>将消息的本地文件路径与磁盘缓存对齐；无可用文件时清空并返回 null。</summary>
    public static string? ReconcileLocalFilePath(Message? message)
    {
        if (message == null)
            return null;

        // An existing non-empty local path wins even when it lies outside the cache folder; a
        // zero-length file counts as missing.
        if (IsNonEmptyFile(message.AttachFileLocalPath))
            return message.AttachFileLocalPath;

        if (!string.IsNullOrWhiteSpace(message.AttachFileName))
        {
            // Falls back to the cache location derived from the attachment name and stores it on
            // the message, so later calls take the first branch.
            var expected = ResolveCachePath(message.AttachFileName);
            if (IsNonEmptyFile(expected))
            {
                message.AttachFileLocalPath = expected;
                return expected;
            }
        }

        // Only a non-blank stale path is cleared, so the message changes only when it held a path
        // that no longer names a usable file.
        if (!string.IsNullOrWhiteSpace(message.AttachFileLocalPath))
            message.AttachFileLocalPath = null;
        return null;
    }

    /// <summary>检查文件续传进度（已有封印缓存时视为已完成，返回 false）。</summary>
    public static bool TryGetPartialDownloadProgress(string? fileName, long expectedTotalBytes, out long bytesReceived, out double percent)
    {
        // Set first so every false return leaves both outputs at zero.
        bytesReceived = 0;
        percent = 0;
        if (string.IsNullOrWhiteSpace(fileName))
            return false;

        try
        {
            var cachePath = ResolveCachePath(fileName);
            // A sealed cache file means the download already finished, so no partial progress is
            // reported even if a stale .plain_tmp sits beside it.
            if (IsNonEmptyFile(cachePath))
                return false;

            // Must match the partial name built in DownloadFileToCacheAsync.
            var tmpPath = cachePath + ".plain_tmp";
            if (!File.Exists(tmpPath))
                return false;

            // Example: 50,000,000 bytes of a 200,000,000-byte file gives 25. A partial at or past
            // the expected size still gives 99, and an unknown total (0 or less) gives 0 while
            // still returning true.
            bytesReceived = new FileInfo(tmpPath).Length;
            if (bytesReceived <= 0)
                return false;

            // A partial never shows as finished: the percent stops at 99 until the file is sealed.
            percent = expectedTotalBytes > 0
                ? Math.Clamp(bytesReceived * 100.0 / expectedTotalBytes, 0, 99)
                : 0;
            return true;
        }
        catch
        {
            // An IO error, such as the partial vanishing between the check and the length read,
            // yields no progress instead of an exception.
            bytesReceived = 0;
            percent = 0;
            return false;
        }
    }

    /// <summary>
    /// The pause gate is registered with <see cref="VideoTransferPauseHub"/> under the session key
    /// (the message fingerprint) while the upload runs, so the bubble can pause and resume it.
    /// </summary>
    public static async Task UploadFileAsync(
        string localFilePath,
        string pathSegment,
        IProgress<FileDownloadProgress>? progress = null,
        CancellationToken cancellationToken = default,
        StreamPauseGate? pauseGate = null,
        string? uploadSessionKey = null)
    {
        // Checked before the pause gate is registered, so this throw leaves nothing to unregister.
        if (!File.Exists(localFilePath))
            throw new FileNotFoundException(L10n.S("TcpErr_PendingFileMissing"), localFilePath);

        // Read once. It authorizes the presign request on the S3 path and is the Authorization
        // header on the legacy path.
        var token = MobileTcpDebugLoginSettings.LoginToken;
        if (string.IsNullOrWhiteSpace(token))
            throw new InvalidOperationException(L10n.S("TcpErr_NotLoggedInUploadFile"));

        // Registration needs both a key and a gate, but the finally unregisters by key alone.
        if (!string.IsNullOrWhiteSpace(uploadSessionKey) && pauseGate != null)
            VideoTransferPauseHub.Register(uploadSessionKey, pauseGate);

        // Sealed sources are decrypted to a temp file, so the body length is known and the
        // server gets the plain bytes.
        string? plainTemp = null;
        try
        {
            var uploadPath = localFilePath;
            // Only protected files are decrypted; a plain source is uploaded from its own path and
            // plainTemp stays null.
            if (LocalMediaCrypto.IsProtectedFile(localFilePath))
            {
                // Runs decryption on the thread pool so a large file does not block the caller;
                // the token only prevents it from starting.
                plainTemp = await Task.Run(() => LocalMediaCrypto.MaterializePlainTemp(localFilePath), cancellationToken)
                    .ConfigureAwait(false);
                uploadPath = plainTemp;
            }

            // The setting is compared case-insensitively with "true"; any other value, including
            // empty, takes the legacy uploader.
            if (string.Equals(MobileTcpConst.S3Enabled, "true", StringComparison.OrdinalIgnoreCase))
                await UploadToS3Async(uploadPath, pathSegment, token, progress, pauseGate, cancellationToken).ConfigureAwait(false);
            else
                await UploadWithLegacyHttpAsync(uploadPath, pathSegment, token, progress, pauseGate, cancellationToken).ConfigureAwait(false);

            // The completion total is the size of the file actually sent, which for a protected
            // source is the decrypted temp, not the sealed original.
            progress?.Report(FileDownloadProgress.Complete(new FileInfo(uploadPath).Length));
        }
        finally
        {
            if (!string.IsNullOrWhiteSpace(uploadSessionKey))
                VideoTransferPauseHub.Unregister(uploadSessionKey);
            // Runs on success, failure and cancellation alike; null is passed when nothing was
            // decrypted.
            LocalMediaCrypto.TryDeleteMaterializedPlainTemp(plainTemp);
        }

        MobileTcpDebugLoginService.LogStatic("file uploaded pathSegment=" + pathSegment);
    }

    /// <summary>
    /// Returns the sealed cache path, or null when no source delivers the file. Cancellation (the
    /// bubble's pause) is rethrown and leaves the partial in place for a Range resume.
    /// </summary>
    public static async Task<string?> DownloadFileToCacheAsync(
        string? fileName,
        string? fileMd5,
        IProgress<FileDownloadProgress>? progress = null,
        long expectedTotalBytes = 0,
        CancellationToken cancellationToken = default,
        StreamPauseGate? pauseGate = null,
        string? pauseSessionKey = null)
    {
        // A blank name returns null without reporting any progress.
        if (string.IsNullOrWhiteSpace(fileName))
            return null;

        var cachePath = ResolveCachePath(fileName);
        // A cache hit reports completion with the caller's expected size, which may be 0. It
        // returns before any pause gate is registered.
        if (IsNonEmptyFile(cachePath))
        {
            progress?.Report(FileDownloadProgress.Complete(expectedTotalBytes));
            return cachePath;
        }

        // Same partial name that TryGetPartialDownloadProgress inspects.
        var plainTmp = cachePath + ".plain_tmp";
        if (!string.IsNullOrWhiteSpace(pauseSessionKey) && pauseGate != null)
            VideoTransferPauseHub.Register(pauseSessionKey, pauseGate);

        try
        {
            var legacyUrl = BuildLegacyDownloadUrl(fileName, fileMd5);
            var success = false;
            if (string.Equals(MobileTcpConst.S3Enabled, "true", StringComparison.OrdinalIgnoreCase))
            {
                // The S3 request targets a public object and sends no Authorization header; only
                // the legacy request adds it.
                success = await TryResumableDownloadAsync(BuildS3PublicUrl(S3Key(fileName)), plainTmp, expectedTotalBytes,
                    progress, pauseGate, addAuthHeader: false, cancellationToken).ConfigureAwait(false);
                // Bytes from one source are never appended to a partial from the other.
                if (!success)
                    TryDeleteFile(plainTmp);
            }

            if (!success)
            {
                // After a failed S3 attempt the partial is gone, so this starts from zero. With S3
                // off, a partial left by an earlier legacy attempt is resumed.
                success = await TryResumableDownloadAsync(legacyUrl, plainTmp, expectedTotalBytes,
                    progress, pauseGate, addAuthHeader: true, cancellationToken).ConfigureAwait(false);
            }

            // On failure the partial stays in place for a later resume; an empty partial counts as
            // failure.
            if (!success || !IsNonEmptyFile(plainTmp))
                return null;

            // The sealed file is written before the partial is deleted, so an interruption between
            // the two leaves a plain copy behind.
            LocalMediaCrypto.EncryptFile(plainTmp, cachePath);
            TryDeleteFile(plainTmp);
            // Without an expected size, the total is read back from the sealed file's plain
            // length.
            progress?.Report(FileDownloadProgress.Complete(
                expectedTotalBytes > 0 ? expectedTotalBytes : LocalMediaCrypto.GetPlainLength(cachePath)));
            MobileTcpDebugLoginService.LogStatic("file downloaded sealed");
            return cachePath;
        }
        catch (OperationCanceledException)
        {
            // Cancellation bypasses the generic catch, so the caller sees the pause and the
            // partial survives; finally still unregisters the gate.
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure is logged and turned into null; the partial is not removed here.
            MobileTcpDebugLoginService.LogStatic("file download error: " + ex.Message);
            return null;
        }
        finally
        {
            if (!string.IsNullOrWhiteSpace(pauseSessionKey))
                VideoTransferPauseHub.Unregister(pauseSessionKey);
        }
    }

    private static async Task UploadToS3Async(
        string uploadPath,
        string pathSegment,
        string token,
        IProgress<FileDownloadProgress>? progress,
        StreamPauseGate? pauseGate,
        CancellationToken cancellationToken)
    {
        // The same prefixed key is used for the public download URL, so uploads and downloads
        // address one object.
        var s3Key = S3Key(pathSegment);
        var presignedUrl = await ImHttpApi.RequestS3PresignedUrlForUploadAsync(s3Key, token, cancellationToken)
            .ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(presignedUrl))
            throw new InvalidOperationException(L10n.S("TcpErr_PresignFailed"));

        await using var fileStream = OpenUploadStream(uploadPath);
        using var content = new StreamContent(WrapWithProgress(fileStream, progress, pauseGate));
        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        // An explicit length, taken from the unwrapped stream, lets the wrapped body go out with
        // Content-Length instead of chunked encoding.
        content.Headers.ContentLength = fileStream.Length;
        using var request = new HttpRequestMessage(HttpMethod.Put, presignedUrl) { Content = content };
        // The ACL header goes out only when the signature covers it, as for images and videos.
        var acl = ReadAclFromPresignedUrl(presignedUrl);
        if (acl != null)
            request.Headers.TryAddWithoutValidation("x-amz-acl", acl);

        using var response = await UploadHttpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // Throws with the status code and response body; the caller's finally still unregisters
        // the gate and deletes the temp.
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            throw new InvalidOperationException(L10n.F("TcpErr_S3UploadFailed", (int)response.StatusCode, body));
        }
    }

    private static async Task UploadWithLegacyHttpAsync(
        string uploadPath,
        string pathSegment,
        string token,
        IProgress<FileDownloadProgress>? progress,
        StreamPauseGate? pauseGate,
        CancellationToken cancellationToken)
    {
        var userId = MobileTcpDebugLoginSettings.LoginUserId;
        await using var fileStream = OpenUploadStream(uploadPath);
        using var form = new MultipartFormDataContent();
        var fileContent = new StreamContent(WrapWithProgress(fileStream, progress, pauseGate));
        fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        // As for images: the bare name is the part's file name, the full path segment is file_name.
        form.Add(fileContent, "file", FileMetaName(pathSegment) ?? "file.bin");
        // The logged-in user id is sent as the user_uid form field.
        form.Add(new StringContent(userId), "user_uid");
        form.Add(new StringContent(pathSegment), "file_name");

        using var request = new HttpRequestMessage(HttpMethod.Post, MobileTcpConst.BigFileUploadControllerUrlRoot)
        {
            Content = form
        };
        // The token is the whole Authorization value, with no scheme prefix.
        request.Headers.TryAddWithoutValidation("Authorization", token);
        using var response = await UploadHttpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            throw new InvalidOperationException(L10n.F("TcpErr_FileHttpUploadFailed", (int)response.StatusCode, body));
        }
    }

    /// <summary>
    /// ReadWrite and Delete sharing keep other handles from blocking the open; the 1 MiB buffer and
    /// async sequential options suit one pass.
    /// </summary>
    private static FileStream OpenUploadStream(string path) =>
        new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1024 * 1024,
            FileOptions.SequentialScan | FileOptions.Asynchronous);

    /// <summary>
    /// Wraps only when there is a progress sink or a pause gate. A missing sink becomes an empty
    /// Progress, so the wrapper always has one.
    /// </summary>
    private static Stream WrapWithProgress(FileStream fileStream, IProgress<FileDownloadProgress>? progress, StreamPauseGate? pauseGate) =>
        progress == null && pauseGate == null
            ? fileStream
            : new ProgressReportingReadStream(fileStream, fileStream.Length, progress ?? new Progress<FileDownloadProgress>(), pauseGate);

    /// <summary>
    /// Resumes from the partial's length with a Range request; a server that ignores Range (200)
    /// restarts the file from zero, and a 416 drops the partial and retries once from zero.
    /// </summary>
    private static async Task<bool> TryResumableDownloadAsync(
        string url,
        string plainTmp,
        long expectedTotalBytes,
        IProgress<FileDownloadProgress>? progress,
        StreamPauseGate? pauseGate,
        bool addAuthHeader,
        CancellationToken cancellationToken)
    {
        // Example: a 30,000,000-byte partial of a 100,000,000-byte file sends Range
        // bytes=30000000-. A partial at or above a known expected size is treated as done without
        // a request.
        var existingBytes = File.Exists(plainTmp) ? new FileInfo(plainTmp).Length : 0L;
        if (existingBytes > 0 && expectedTotalBytes > 0 && existingBytes >= expectedTotalBytes)
            return true;

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (addAuthHeader && !string.IsNullOrWhiteSpace(MobileTcpDebugLoginSettings.LoginToken))
            request.Headers.TryAddWithoutValidation("Authorization", MobileTcpDebugLoginSettings.LoginToken);
        if (existingBytes > 0)
            request.Headers.Range = new RangeHeaderValue(existingBytes, null);

        // ResponseHeadersRead returns once headers arrive, so the body streams to disk instead of
        // being buffered in memory.
        using var response = await HttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        // A 416 without a partial returns false. With one, the file is deleted and the call
        // repeats once with existingBytes 0, which cannot recurse again.
        if (response.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable)
        {
            TryDeleteFile(plainTmp);
            return existingBytes > 0
                   && await TryResumableDownloadAsync(url, plainTmp, expectedTotalBytes, progress, pauseGate, addAuthHeader, cancellationToken)
                       .ConfigureAwait(false);
        }

        if (response.StatusCode != System.Net.HttpStatusCode.OK
            && response.StatusCode != System.Net.HttpStatusCode.PartialContent)
        {
            MobileTcpDebugLoginService.LogStatic($"file download failed status={(int)response.StatusCode}");
            return false;
        }

        // A 200 answer to a Range request carries the whole file, so the partial is overwritten
        // from zero instead of appended to.
        var append = existingBytes > 0 && response.StatusCode == System.Net.HttpStatusCode.PartialContent;
        if (!append)
            existingBytes = 0;
        // Example: resuming 30,000,000 bytes with a 206 Content-Length of 70,000,000 gives
        // 100,000,000. Without a positive Content-Length, the caller's expected size is used.
        var totalBytes = response.Content.Headers.ContentLength is > 0
            ? existingBytes + response.Content.Headers.ContentLength.Value
            : expectedTotalBytes;

        await using var input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        await using var output = new FileStream(plainTmp, append ? FileMode.Append : FileMode.Create, FileAccess.Write,
            FileShare.Read, 1024 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);

        var buffer = new byte[81920];
        var received = existingBytes;
        var clock = Stopwatch.StartNew();
        long lastReportMs = 0, windowBytes = 0, windowStartMs = 0;
        while (true)
        {
            // The pause wait comes before each read, so a paused download keeps the response open
            // without reading from it.
            if (pauseGate != null)
                await pauseGate.WaitIfPausedAsync(cancellationToken).ConfigureAwait(false);

            var read = await input.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken).ConfigureAwait(false);
            if (read <= 0)
                break;

            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            received += read;
            windowBytes += read;
            var nowMs = clock.ElapsedMilliseconds;
            // Throttles reports to at most one per 120 ms; bytes keep accumulating in the window
            // between reports.
            if (progress == null || nowMs - lastReportMs < 120)
                continue;

            // Example: 2,400,000 bytes over a 120 ms window gives 20,000,000 bytes per second. The
            // percent stops at 99 until the completion report after sealing.
            progress.Report(new FileDownloadProgress
            {
                BytesReceived = received,
                TotalBytes = totalBytes > 0 ? totalBytes : null,
                Percent = totalBytes > 0 ? Math.Min(99, received * 100.0 / totalBytes) : 0,
                BytesPerSecond = (long)(windowBytes * 1000.0 / Math.Max(1, nowMs - windowStartMs))
            });
            lastReportMs = nowMs;
            windowStartMs = nowMs;
            windowBytes = 0;
        }

        await output.FlushAsync(cancellationToken).ConfigureAwait(false);
        // True whenever any bytes exist, even if fewer than expected arrived; on a resume,
        // received includes the earlier partial.
        return received > 0;
    }

    private static string S3Key(string pathSegment) =>
        pathSegment.StartsWith(S3ChatFilePrefix, StringComparison.OrdinalIgnoreCase)
            ? pathSegment
            : S3ChatFilePrefix + pathSegment;

    private static string BuildS3PublicUrl(string s3Key)
    {
        // Escapes each segment separately so '/' separators stay literal, and drops empty segments
        // from doubled slashes. Example: ChatFile/a b.txt becomes ChatFile/a%20b.txt after the
        // server root.
        var segments = s3Key.Split('/', StringSplitOptions.RemoveEmptyEntries);
        return MobileTcpConst.S3ServerUrl.TrimEnd('/') + "/" + string.Join("/", segments.Select(Uri.EscapeDataString));
    }

    /// <summary>
    /// A missing md5 or user id is sent as an empty query value rather than left out.
    /// </summary>
    private static string BuildLegacyDownloadUrl(string fileName, string? fileMd5) =>
        MobileTcpConst.BigFileDownloadControllerUrlRoot
        + "?user_uid=" + Uri.EscapeDataString(MobileTcpDebugLoginSettings.LoginUserId ?? string.Empty)
        + "&file_name=" + Uri.EscapeDataString(fileName)
        + "&file_md5=" + Uri.EscapeDataString(fileMd5 ?? string.Empty);

    /// <summary>
    /// The x-amz-acl value to send: only when X-Amz-SignedHeaders lists it (or, without that
    /// parameter, when the query names it), taken from the query or public-read.
    /// </summary>
    private static string? ReadAclFromPresignedUrl(string presignedUrl)
    {
        if (!Uri.TryCreate(presignedUrl, UriKind.Absolute, out var uri))
            return null;

        string? signedHeaders = null;
        string? acl = null;
        // Splits the query by hand on '&' and matches parameter names case-insensitively; a later
        // duplicate overwrites an earlier one.
        foreach (var part in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            if (part.StartsWith("X-Amz-SignedHeaders=", StringComparison.OrdinalIgnoreCase))
                signedHeaders = Uri.UnescapeDataString(part["X-Amz-SignedHeaders=".Length..]);
            else if (part.StartsWith("x-amz-acl=", StringComparison.OrdinalIgnoreCase))
                acl = Uri.UnescapeDataString(part["x-amz-acl=".Length..]);
        }

        // Example: SignedHeaders=host;x-amz-acl with no acl parameter yields public-read.
        // SignedHeaders=host yields null even when x-amz-acl=private is present. Without
        // SignedHeaders, an acl parameter is returned as it stands.
        var required = signedHeaders != null
            ? signedHeaders.Contains("x-amz-acl", StringComparison.OrdinalIgnoreCase)
            : acl != null;
        return required ? acl ?? "public-read" : null;
    }

    private static string? FileMetaName(string? pathSegment) =>
        PigeonChat.MobileTcp.Models.FileMeta.GetLocalFileNameFromPathSegment(pathSegment);

    /// <summary>
    /// Zero-length files count as absent throughout this class, so an empty cache or partial never
    /// passes as a finished download.
    /// </summary>
    private static bool IsNonEmptyFile(string? path) =>
        !string.IsNullOrWhiteSpace(path) && File.Exists(path) && new FileInfo(path).Length > 0;

    /// <summary>
    /// Best effort: a locked or missing file is left as it is, without throwing.
    /// </summary>
    private static void TryDeleteFile(string path)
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
}
