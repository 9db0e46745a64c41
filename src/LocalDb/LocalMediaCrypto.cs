/*
 * Seals media files with AES-256-CBC plus an HMAC-SHA256 tag under one 64-byte key, and reads them
 * back as bytes, streams, bitmaps or temporary plaintext copies. The key is loaded once from a
 * wrapped key file (App lock DPK or DPAPI), cached under KeyGate and handed out as copies; every
 * encrypt and decrypt path starts with GetOrCreateKeyMaterial. Writes build a temporary file that
 * replaces the target only after the tag is written. Readers tell sealed from plain files by the
 * leading magic, so callers can pass either kind. Decryption verifies the tag, buffering files up
 * to 32 MiB in memory and streaming larger ones to disk; the class also creates and empties its
 * temp, cache and draft directories.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using PigeonChat.Infrastructure;

namespace PigeonChat.LocalDb
{
    /// <summary>媒体 AES-CBC + HMAC，主密钥使用 App lock DPK 或本机 DPAPI 保护。</summary>
    public static class LocalMediaCrypto
    {
        // Media seal format: PCMED1(6) + version(1) + IV(16) + cipher + HMAC-SHA256 tag (32).
        private const string Magic = "PCMED1";
        /// <summary>
        /// Only version 1 is written, and both decrypt paths reject any other version byte even
        /// when the magic matches.
        /// </summary>
        private const byte Version = 1;
        private const int IvLength = 16;
        private const int MacLength = 32;
        /// <summary>
        /// 23 bytes: magic (6), version (1), IV (16). A file shorter than HeaderLength + MacLength
        /// (55 bytes) cannot be sealed media; a real sealed file is at least 71 bytes, because
        /// PKCS7 always adds at least one 16-byte block.
        /// </summary>
        private const int HeaderLength = 6 + 1 + IvLength;
        /// <summary>
        /// Resolved by GetKeyFilePath under the directory returned by
        /// AndroidDbPaths.GetAppDataDirectory.
        /// </summary>
        private const string KeyFileName = "pigeonchat_mediakey.bin";
        /// <summary>
        /// Key file markers: the first six bytes choose whether LoadKeyMaterialFromDisk unwraps the
        /// rest with DPAPI or with the App lock DPK. Both markers have the same length, so one
        /// length check serves both.
        /// </summary>
        private const string KeyMagicDpapi = "PCMK01";
        private const string KeyMagicDpk = "PCMK02";

        /// <summary>
        /// KeyGate guards every read and write of _keyMaterial. Callers receive a copy of the cached
        /// array, so ClearCachedKeyMaterial never zeroes bytes that callers are holding.
        /// </summary>
        private static readonly object KeyGate = new();
        /// <summary>
        /// Cached 64-byte key: bytes 0–31 are the AES-256 key and bytes 32–63 the HMAC-SHA256 key.
        /// Null until the first load or creation, and null again after ClearCachedKeyMaterial.
        /// </summary>
        private static byte[] _keyMaterial;
        /// <summary>
        /// Used as a set of paths whose background seal is queued or running; the byte value is
        /// ignored. Keys are the path strings as passed, compared case-insensitively, with no
        /// normalization to full paths.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> PendingSealPaths =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Creates the directory on each call, so callers may write into the returned path at once;
        /// IsMaterializedPlainTemp also calls it and therefore creates it as a side effect.
        /// </summary>
        public static string GetPlainTempDirectory()
        {
            var root = Path.Combine(Path.GetTempPath(), "PigeonChat", "media_plain");
            Directory.CreateDirectory(root);
            return root;
        }

        /// <summary>
        /// 加载或创建媒体主密钥。
        /// 不会批量重写媒体文件，避免性能损耗。
        /// </summary>
        public static void WarmUp()
        {
            // Loads or creates the key now instead of on first media access; a key file that
            // exists but cannot be opened makes this throw CryptographicException.
            _ = GetOrCreateKeyMaterial();
        }

        /// <summary>
        /// Checks only the length and the six-byte magic; version and tag are checked later by the
        /// decrypt paths. Any exception while opening or reading yields false.
        /// </summary>
        public static bool IsProtectedFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return false;
            }

            try
            {
                using var fs = File.OpenRead(path);
                // Files under 55 bytes cannot hold a header plus a tag, so they count as plain
                // even when they begin with the magic.
                if (fs.Length < HeaderLength + MacLength)
                {
                    return false;
                }

                Span<byte> header = stackalloc byte[6];
                if (fs.Read(header) != 6)
                {
                    return false;
                }

                return Encoding.ASCII.GetString(header) == Magic;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Replaces a plain file with its sealed form at the same path. Sealed files and missing
        /// paths are ignored, so calling twice does not encrypt twice.
        /// </summary>
        public static void SealInPlace(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path) || IsProtectedFile(path))
            {
                return;
            }

            // EncryptFile stages through its own .enc_tmp file and then moves it onto this
            // .seal_tmp; only the final move replaces the plain file, so a failure before that
            // leaves the original untouched.
            var temp = path + ".seal_tmp";
            try
            {
                EncryptFile(path, temp);
                PigeonChat.Utils.FileIoRetry.MoveOverwrite(temp, path);
            }
            catch
            {
                // Removes the partial sealed copy; the plain original is still in place and the
                // error goes to the caller.
                TryDelete(temp);
                throw;
            }
        }

        /// <summary>
        /// 后台密封媒体文件，不阻塞 UI 线程（视频缩略图提取等）。
        /// </summary>
        public static void ScheduleSealInPlace(string? path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            var full = path;
            // TryAdd fails while the same path string is already queued, so repeated requests
            // collapse into one work item; the entry is removed in finally, which lets a later
            // request seal again.
            if (!PendingSealPaths.TryAdd(full, 0))
            {
                return;
            }

            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    // Checked again on the worker because the file may have been sealed, moved or
                    // deleted between queuing and running.
                    if (File.Exists(full) && !IsProtectedFile(full))
                    {
                        SealInPlace(full);
                    }
                }
                catch
                {
                    // 密封失败时保留明文文件，避免数据丢失。
                }
                finally
                {
                    PendingSealPaths.TryRemove(full, out byte _);
                }
            });
        }

        /// <summary>
        /// Reads the plaintext through FileIoRetry.OpenSharedRead and leaves the source path as it
        /// was; the sealed result appears at encryptedPath only once it is complete.
        /// </summary>
        public static void EncryptFile(string plainPath, string encryptedPath)
        {
            using var src = PigeonChat.Utils.FileIoRetry.OpenSharedRead(plainPath, 1024 * 1024);
            EncryptStream(src, encryptedPath);
        }

        /// <summary>
        /// Awaits EncryptStreamAsync; the caller's stream is read from its current position to its
        /// end but is not disposed here.
        /// </summary>
        public static async Task WriteStreamSealedAsync(System.IO.Stream plain, string encryptedPath, CancellationToken ct = default)
        {
            await EncryptStreamAsync(plain, encryptedPath, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Same as EncryptFile; the source file is neither deleted nor modified.
        /// </summary>
        public static void CopyPlainFileSealed(string plainSourcePath, string encryptedPath)
        {
            EncryptFile(plainSourcePath, encryptedPath);
        }

        /// <summary>
        /// True when the full path lies inside the plain temp directory or is that directory. The
        /// separator appended before StartsWith keeps a sibling such as media_plain2 from matching,
        /// which lets callers use this to guard deletions.
        /// </summary>
        public static bool IsMaterializedPlainTemp(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            try
            {
                var full = Path.GetFullPath(path);
                var temp = Path.GetFullPath(GetPlainTempDirectory());
                return full.StartsWith(temp.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase)
                    || string.Equals(full, temp, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Deletes only files under the plain temp directory, so a source that MaterializePlainTemp
        /// returned unchanged (an unsealed file elsewhere) is never removed. Blocks for up to about
        /// three seconds while the file stays locked.
        /// </summary>
        public static void TryDeleteMaterializedPlainTemp(string path)
        {
            if (!IsMaterializedPlainTemp(path))
            {
                return;
            }

            TryDeleteWithRetry(path);
        }

        /// <summary>
        /// Created on each call; ClearVoiceScratchDirectory removes only the files directly inside
        /// it.
        /// </summary>
        public static string GetVoiceScratchDirectory()
        {
            var root = Path.Combine(Path.GetTempPath(), "PigeonChat", "voice_scratch");
            Directory.CreateDirectory(root);
            return root;
        }

        public static int ClearVoiceScratchDirectory()
        {
            return ClearDirectoryContents(GetVoiceScratchDirectory());
        }

        /// <summary>
        /// Lives under local application data, unlike the plain temp and voice scratch directories,
        /// which sit under the system temp path.
        /// </summary>
        public static string GetMomentsMediaCacheDirectory()
        {
            var root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PigeonChat",
                "moments-media-cache");
            Directory.CreateDirectory(root);
            return root;
        }

        public static string GetMomentsVideoThumbDirectory()
        {
            var root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PigeonChat",
                "moments_video_thumbs");
            Directory.CreateDirectory(root);
            return root;
        }

        /// <summary>
        /// Returns the total number of files removed from both directories; files that cannot be
        /// deleted are skipped and not counted.
        /// </summary>
        public static int ClearMomentsMediaCaches()
        {
            return ClearDirectoryContents(GetMomentsMediaCacheDirectory())
                + ClearDirectoryContents(GetMomentsVideoThumbDirectory());
        }

        /// <summary>
        /// Runs the delete on the thread pool after delayMs (default 1500 ms), so a reader that
        /// still holds the file has time to close it; a zero or negative delay deletes at once.
        /// Nothing is reported back, and paths outside the plain temp directory are ignored.
        /// </summary>
        public static void ScheduleDeleteMaterializedPlainTemp(string path, int delayMs = 1500)
        {
            if (!IsMaterializedPlainTemp(path))
            {
                return;
            }

            _ = Task.Run(async () =>
            {
                try
                {
                    if (delayMs > 0)
                    {
                        await Task.Delay(delayMs).ConfigureAwait(false);
                    }

                    TryDeleteWithRetry(path);
                }
                catch { }
            });
        }

        /// <summary>
        /// Returns as soon as the file is gone or has been deleted; after each failed attempt it
        /// sleeps 250 ms, so the default 12 attempts block for at most about 3 seconds before
        /// giving up silently.
        /// </summary>
        private static void TryDeleteWithRetry(string path, int attempts = 12)
        {
            for (var i = 0; i < attempts; i++)
            {
                try
                {
                    if (!File.Exists(path))
                    {
                        return;
                    }

                    File.Delete(path);
                    return;
                }
                catch
                {
                    Thread.Sleep(250);
                }
            }
        }

        /// <summary>
        /// Encrypts a stream of any length in one pass: whole AES blocks go through TransformBlock
        /// as they arrive, a partial trailing block is carried to the next read, and the HMAC is
        /// fed each ciphertext chunk in the order it is written. The result is built in
        /// encryptedPath + ".enc_tmp" and moved over encryptedPath only after the tag is written
        /// and the file is closed.
        /// </summary>
        public static async Task EncryptStreamAsync(System.IO.Stream plain, string encryptedPath, CancellationToken ct = default)
        {
            var keys = GetOrCreateKeyMaterial();
            // A fresh random IV per file, so sealing the same plaintext twice gives different
            // ciphertext.
            var iv = RandomNumberGenerator.GetBytes(IvLength);
            var temp = encryptedPath + ".enc_tmp";

            try
            {
                await using (var outFile = PigeonChat.Utils.FileIoRetry.Run<FileStream>(
                    () => new FileStream(
                        temp,
                        FileMode.Create,
                        FileAccess.Write,
                        FileShare.None,
                        128 * 1024,
                        useAsync: true),
                    10,
                    40))
                {
                    // v1 layout: header(23) + ciphertext + tag(HMAC(macKey, version || iv || ciphertext)).
                    var header = new byte[HeaderLength];
                    Encoding.ASCII.GetBytes(Magic, 0, 6, header, 0);
                    header[6] = Version;
                    Buffer.BlockCopy(iv, 0, header, 7, IvLength);
                    await outFile.WriteAsync(header, ct).ConfigureAwait(false);

                    using var aes = Aes.Create();
                    // First 32 bytes for AES-256, next 32 for HMAC; both decrypt paths use the
                    // same split, so changing it makes existing sealed media unreadable.
                    aes.Key = keys.AsSpan(0, MacLength).ToArray();
                    aes.IV = iv;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;

                    using var hmac = new HMACSHA256(keys.AsSpan(MacLength, MacLength).ToArray());
                    // The tag covers the version and the IV before the ciphertext, in that order,
                    // and leaves out the magic; DecryptToMemory and DecryptToFileStreaming feed
                    // the HMAC in the same order.
                    hmac.TransformBlock(new byte[] { Version }, 0, 1, null, 0);
                    hmac.TransformBlock(iv, 0, iv.Length, null, 0);

                    using var encryptor = aes.CreateEncryptor();
                    var blockSize = encryptor.InputBlockSize;
                    var input = new byte[64 * 1024];
                    var output = new byte[input.Length + blockSize];
                    // Holds 0 to blockSize-1 leftover plaintext bytes between reads; it goes to
                    // TransformBlock only once it is full.
                    var pending = new byte[blockSize];
                    var pendingLen = 0;

                    int read;
                    while ((read = await plain.ReadAsync(input.AsMemory(0, input.Length), ct).ConfigureAwait(false)) > 0)
                    {
                        var offset = 0;
                        // Worked case with 16-byte blocks: a first read of 20 bytes encrypts 16
                        // and leaves 4 pending; a second read of 30 bytes first tops pending up
                        // with 12 and encrypts it, then encrypts 16 more from offset 12 and leaves
                        // 2 pending.
                        if (pendingLen > 0)
                        {
                            var copy = Math.Min(blockSize - pendingLen, read);
                            Buffer.BlockCopy(input, 0, pending, pendingLen, copy);
                            pendingLen += copy;
                            offset = copy;
                            if (pendingLen == blockSize)
                            {
                                var transformed = encryptor.TransformBlock(pending, 0, blockSize, output, 0);
                                if (transformed > 0)
                                {
                                    await outFile.WriteAsync(output.AsMemory(0, transformed), ct).ConfigureAwait(false);
                                    hmac.TransformBlock(output, 0, transformed, null, 0);
                                }

                                pendingLen = 0;
                            }
                        }

                        var remaining = read - offset;
                        if (remaining > 0)
                        {
                            // Rounds down to whole blocks; for example, 18 remaining bytes give
                            // 16.
                            var fullLen = remaining / blockSize * blockSize;
                            if (fullLen > 0)
                            {
                                var transformed = encryptor.TransformBlock(input, offset, fullLen, output, 0);
                                if (transformed > 0)
                                {
                                    await outFile.WriteAsync(output.AsMemory(0, transformed), ct).ConfigureAwait(false);
                                    hmac.TransformBlock(output, 0, transformed, null, 0);
                                }

                                offset += fullLen;
                                remaining = read - offset;
                            }

                            if (remaining > 0)
                            {
                                Buffer.BlockCopy(input, offset, pending, 0, remaining);
                                pendingLen = remaining;
                            }
                        }
                    }

                    // Pads the 0–15 pending bytes with PKCS7 into one final block; even an empty
                    // input yields a 16-byte padding block, so the ciphertext is never empty.
                    var final = encryptor.TransformFinalBlock(pending, 0, pendingLen);
                    if (final.Length > 0)
                    {
                        await outFile.WriteAsync(final, ct).ConfigureAwait(false);
                        hmac.TransformBlock(final, 0, final.Length, null, 0);
                    }

                    // Finishes the tag over everything fed so far and appends its 32 bytes after
                    // the ciphertext.
                    hmac.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                    await outFile.WriteAsync(hmac.Hash, ct).ConfigureAwait(false);
                }

                // Runs after the await using block has closed the temp file, so the move does not
                // meet an open handle.
                PigeonChat.Utils.FileIoRetry.MoveOverwrite(temp, encryptedPath);
            }
            catch
            {
                // On cancellation or any failure the half-written temp is removed, and any
                // existing file at encryptedPath stays as it was.
                TryDelete(temp);
                throw;
            }
        }

        /// <summary>
        /// Blocks on the async version; GetAwaiter().GetResult() rethrows the original exception
        /// instead of an AggregateException.
        /// </summary>
        public static void EncryptStream(System.IO.Stream plain, string encryptedPath)
        {
            EncryptStreamAsync(plain, encryptedPath).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Unsealed files open as a normal read stream; sealed ones are fully decrypted into memory
        /// before the stream is returned, so memory use matches the plaintext size.
        /// </summary>
        public static Stream OpenRead(string path)
        {
            if (!IsProtectedFile(path))
            {
                return File.OpenRead(path);
            }

            // Surface decrypt/MAC failures directly: a failed tag check (CryptographicException here)
            // must NOT silently fall back to the raw ciphertext file — that would hand downstream
            // consumers (WPF image decode, file uploads) garbage under an "it's a media file" label.
            var plain = DecryptToMemory(path);
            // Read-only, but publiclyVisible lets consumers reach the underlying buffer through
            // GetBuffer or TryGetBuffer without another copy.
            return new MemoryStream(plain, 0, plain.Length, writable: false, publiclyVisible: true);
        }

        /// <summary>
        /// Unsealed files are returned byte for byte; sealed files must pass the tag check or this
        /// throws CryptographicException.
        /// </summary>
        public static byte[] ReadAllBytes(string path)
        {
            if (!IsProtectedFile(path))
            {
                return File.ReadAllBytes(path);
            }

            return DecryptToMemory(path);
        }

        /// <summary>
        /// Returns the path unchanged for an unsealed file; otherwise it writes a new GUID-named
        /// plain copy into the temp directory with the source extension (or .bin), so each call
        /// creates a separate file. TryDeleteMaterializedPlainTemp removes such copies and leaves
        /// unchanged sources alone.
        /// </summary>
        public static string MaterializePlainTemp(string encryptedOrPlainPath)
        {
            if (string.IsNullOrWhiteSpace(encryptedOrPlainPath) || !File.Exists(encryptedOrPlainPath))
            {
                throw new FileNotFoundException(encryptedOrPlainPath);
            }

            if (!IsProtectedFile(encryptedOrPlainPath))
            {
                return encryptedOrPlainPath;
            }

            var ext = Path.GetExtension(encryptedOrPlainPath);
            if (string.IsNullOrWhiteSpace(ext))
            {
                ext = ".bin";
            }

            var temp = Path.Combine(GetPlainTempDirectory(), $"{Guid.NewGuid():N}{ext}");
            DecryptToFile(encryptedOrPlainPath, temp);
            return temp;
        }

        /// <summary>
        /// 视频播放用缓存路径：固定目录下保留明文副本，避免每次打开/退出进程都全量解密、SetSource 丢弃缓存；损坏文件会删除后重试。
        /// </summary>
        public static string MaterializePlainTempForPlayback(string encryptedOrPlainPath)
        {
            if (string.IsNullOrWhiteSpace(encryptedOrPlainPath) || !File.Exists(encryptedOrPlainPath))
            {
                throw new FileNotFoundException(encryptedOrPlainPath);
            }

            if (!IsProtectedFile(encryptedOrPlainPath))
            {
                return encryptedOrPlainPath;
            }

            var srcInfo = new FileInfo(encryptedOrPlainPath);
            // Sources up to 32 MiB get a fresh per-call copy, as in MaterializePlainTemp. Only
            // larger ones get the reusable copy below, and its decrypt always takes the streaming
            // path because DecryptToFile uses the same 32 MiB threshold.
            if (srcInfo.Length <= 32L * 1024 * 1024)
            {
                return MaterializePlainTemp(encryptedOrPlainPath);
            }

            var ext = Path.GetExtension(encryptedOrPlainPath);
            if (string.IsNullOrWhiteSpace(ext))
            {
                ext = ".mp4";
            }

            var baseName = Path.GetFileNameWithoutExtension(encryptedOrPlainPath);
            if (string.IsNullOrWhiteSpace(baseName))
            {
                baseName = "video";
            }

            // Replaces each character that is not allowed in file names with '_' and caps the base
            // at 120 characters to bound the destination name.
            foreach (var c in Path.GetInvalidFileNameChars())
            {
                baseName = baseName.Replace(c, '_');
            }

            if (baseName.Length > 120)
            {
                baseName = baseName.Substring(0, 120);
            }

            // The name combines a hash of the full source path with the source name, so sources in
            // different folders map to different copies.
            var pathTag = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                Path.GetFullPath(encryptedOrPlainPath).ToUpperInvariant()))).Substring(0, 16);
            // Uppercasing before hashing makes spellings that differ only in case share one copy;
            // the 16 hex characters keep 64 bits of the SHA-256. Resulting names look like
            // vplay_<16 hex>_clip.mp4.
            var dest = Path.Combine(GetPlainTempDirectory(), "vplay_" + pathTag + "_" + baseName + ext);
            if (File.Exists(dest))
            {
                var destInfo = new FileInfo(dest);
                // The copy is reused when it is non-empty and not older than the source; a source
                // rewritten later has a newer write time, which forces a fresh decrypt.
                if (destInfo.Length > 0 && destInfo.LastWriteTimeUtc >= srcInfo.LastWriteTimeUtc)
                {
                    return dest;
                }

                try
                {
                    // A failed delete is ignored; the decrypt below opens dest with
                    // FileMode.Create and overwrites it anyway.
                    File.Delete(dest);
                }
                catch { }
            }

            DecryptToFile(encryptedOrPlainPath, dest);
            try
            {
                // Stamps the copy with the current time so it compares as not older than the
                // source on later calls.
                File.SetLastWriteTimeUtc(dest, DateTime.UtcNow);
            }
            catch { }

            return dest;
        }

        /// <summary>
        /// Tells the reusable vplay_ playback copies apart from the per-call GUID copies in the
        /// same directory.
        /// </summary>
        public static bool IsStickyPlaybackPlainTemp(string? path)
        {
            if (!IsMaterializedPlainTemp(path))
            {
                return false;
            }

            return Path.GetFileName(path!).StartsWith("vplay_", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns null for a missing, empty, unreadable or undecodable file, including one that
        /// fails the tag check, and logs the cause instead of throwing.
        /// </summary>
        public static BitmapImage? TryLoadBitmap(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return null;
            }

            try
            {
                using var rawStream = OpenRead(path);
                // Copied into a separate MemoryStream, which the bitmap keeps as its source after
                // the using block disposes rawStream.
                var ms = new System.IO.MemoryStream();
                rawStream.CopyTo(ms);
                ms.Position = 0;
                if (ms.Length == 0)
                {
                    return null;
                }

                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad decodes the image during EndInit, and Freeze makes the bitmap read-only
                // so it can be used from threads other than the one that created it.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                bitmap.StreamSource = ms;
                bitmap.EndInit();
                bitmap.Freeze();
                return bitmap;
            }
            catch (Exception ex)
            {
                try
                {
                    // Logs only the file name and whether the file is sealed, not the full path.
                    PigeonChat.MobileTcp.MobileTcpDebugLoginService.LogStatic(
                        $"media bitmap decode failed file={Path.GetFileName(path)} protected={IsProtectedFile(path)}: {ex.Message}");
                }
                catch { }
                return null;
            }
        }

        /// <summary>
        /// Hashes the plaintext, so a sealed file and its unsealed original give the same lowercase
        /// hex digest; sealed files are decrypted into memory first.
        /// </summary>
        public static string ComputeMd5Hex(string path)
        {
            using var stream = OpenRead(path);
            var hash = MD5.HashData(stream);
            var sb = new StringBuilder(hash.Length * 2);
            foreach (var b in hash)
            {
                sb.Append(b.ToString("x2"));
            }

            return sb.ToString();
        }

        /// <summary>
        /// For sealed files the size is found by decrypting the whole file, because PKCS7 adds 1 to
        /// 16 bytes and the ciphertext length alone does not fix the plaintext length: 48 cipher
        /// bytes may hold 32 to 47 plaintext bytes.
        /// </summary>
        public static long GetPlainLength(string path)
        {
            if (!IsProtectedFile(path))
            {
                return new FileInfo(path).Length;
            }

            return ReadAllBytes(path).Length;
        }

        /// <summary>
        /// Deletes only files directly in the directory, not subdirectories, and returns how many
        /// were removed; vplay_ playback copies are removed as well.
        /// </summary>
        public static int ClearPlainTempDirectory()
        {
            var directory = GetPlainTempDirectory();
            return ClearDirectoryContents(directory);
        }

        /// <summary>
        /// Unlike the other clear methods this does not create the directory, and a missing
        /// directory returns 0.
        /// </summary>
        public static int ClearScreenshotTempDirectory()
        {
            var directory = Path.Combine(Path.GetTempPath(), "PigeonChat", "Screenshots");
            return ClearDirectoryContents(directory);
        }

        public static string GetComposeDraftImageDirectory()
        {
            var root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PigeonChat",
                "compose_draft_images");
            Directory.CreateDirectory(root);
            return root;
        }

        public static int ClearComposeDraftImageDirectory()
        {
            return ClearDirectoryContents(GetComposeDraftImageDirectory());
        }

        /// <summary>已密封草稿图保持不动；否则将明文剪贴板临时文件密封后返回路径。</summary>
        public static string EnsureSealedComposeDraftImage(string sourcePath)
        {
            if (string.IsNullOrWhiteSpace(sourcePath))
            {
                throw new ArgumentException("source path required", nameof(sourcePath));
            }

            var full = Path.GetFullPath(sourcePath.Trim());
            if (!File.Exists(full))
            {
                throw new FileNotFoundException("compose draft image missing", full);
            }

            var draftDirectory = GetComposeDraftImageDirectory();
            var draftRoot = draftDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // A path already inside the draft directory is returned as it is, without checking
            // whether it is sealed; the trailing separator keeps similarly named sibling folders
            // from matching.
            if (full.StartsWith(draftRoot, StringComparison.OrdinalIgnoreCase))
            {
                return full;
            }

            var ext = Path.GetExtension(full);
            // An empty extension, or one longer than 8 characters, becomes .bin, which keeps draft
            // names short.
            if (string.IsNullOrWhiteSpace(ext) || ext.Length > 8)
            {
                ext = ".bin";
            }

            var dest = Path.Combine(draftDirectory, "draft_" + Guid.NewGuid().ToString("N") + ext);
            // A file that is already sealed is copied byte for byte, and a plain one is encrypted
            // into the new file; in both cases the source is left in place.
            if (IsProtectedFile(full))
            {
                File.Copy(full, dest, overwrite: true);
            }
            else
            {
                CopyPlainFileSealed(full, dest);
            }

            return dest;
        }

        /// <summary>删除本地媒体密钥文件（账号数据清理时由调用方执行）。</summary>
        public static void DeleteMediaKeyFile()
        {
            // The cache is cleared first, so once the file is gone the next GetOrCreateKeyMaterial
            // generates a new random key; media sealed under the deleted key then fails the tag
            // check and cannot be opened.
            ClearCachedKeyMaterial();
            try
            {
                var path = GetKeyFilePath();
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch { }
        }

        /// <summary>
        /// App lock DPK 或其它会话材料变更后，清除进程内媒体密钥，下次访问会从磁盘重新用当前会话 DPK 解包。
        /// </summary>
        public static void ClearCachedKeyMaterial()
        {
            // Zeroing happens under KeyGate, so no concurrent GetOrCreateKeyMaterial can clone the
            // array while it is being wiped.
            lock (KeyGate)
            {
                if (_keyMaterial != null)
                {
                    CryptographicOperations.ZeroMemory(_keyMaterial);
                    _keyMaterial = null;
                }
            }
        }

        /// <summary>
        /// Re-wrap the media key file under the current App lock protection (e.g. app lock was just
        /// enabled and the key file should now be DPK-bound).
        /// </summary>
        public static void RewrapKeyFileForCurrentProtection()
        {
            // Prefers the key on disk and falls back to the cached key; with neither it returns
            // without writing. SaveKeyFile picks DPK or DPAPI from the App lock state at the
            // moment of the call. The cache is filled only when it is empty and is otherwise left
            // alone.
            lock (KeyGate)
            {
                byte[] keyMaterial = null;
                try
                {
                    // LoadKeyMaterialFromDisk logs any failure and returns null, including a
                    // DPK-wrapped file while no DPK is unlocked, so those cases reach the
                    // fallback.
                    keyMaterial = LoadKeyMaterialFromDisk();
                    if (keyMaterial == null)
                    {
                        // Fall back to whatever we already have in memory (e.g. first use before any
                        // re-wrap scenario): write it out under the active protection scheme.
                        if (_keyMaterial != null)
                        {
                            keyMaterial = (byte[])_keyMaterial.Clone();
                        }
                        else
                        {
                            return;
                        }
                    }

                    SaveKeyFile(GetKeyFilePath(), keyMaterial);
                    if (_keyMaterial == null)
                    {
                        _keyMaterial = (byte[])keyMaterial.Clone();
                    }
                }
                finally
                {
                    if (keyMaterial != null)
                    {
                        // Wipes the working copy; it was either loaded fresh or cloned, so the
                        // cached array is never zeroed here.
                        CryptographicOperations.ZeroMemory(keyMaterial);
                    }
                }
            }
        }

        /// <summary>
        /// Chooses the decrypt path by the size of the sealed file on disk; both paths throw
        /// CryptographicException on a bad magic, version, length, padding or tag.
        /// </summary>
        private static void DecryptToFile(string encryptedPath, string plainPath)
        {
            // Small files stay on the simpler path because decrypting to memory produces no partial
            // plaintext file when the MAC check fails. Large chat files/videos stream instead so that
            // gigabyte-class decrypts do not allocate a process-sized array and then copy it again.
            const long StreamingThresholdBytes = 32L * 1024 * 1024;
            var info = new FileInfo(encryptedPath);
            if (info.Length <= StreamingThresholdBytes)
            {
                // The tag is checked before any plaintext exists, so a failed check writes nothing
                // to plainPath.
                var plain = DecryptToMemory(encryptedPath);
                try
                {
                    File.WriteAllBytes(plainPath, plain);
                }
                finally
                {
                    // Wipes the plaintext buffer once it has been written out.
                    CryptographicOperations.ZeroMemory(plain);
                }
                return;
            }

            DecryptToFileStreaming(encryptedPath, plainPath);
        }

        /// <summary>
        /// Decrypts while reading and checks the tag only at the end, so plaintext reaches
        /// plainPath before it is known to be authentic; the complete flag makes the finally block
        /// delete that file on any failure.
        /// </summary>
        private static void DecryptToFileStreaming(string encryptedPath, string plainPath)
        {
            var keyMaterial = GetOrCreateKeyMaterial();
            const int StreamBufferBytes = 1024 * 1024;
            using var source = new FileStream(
                encryptedPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                StreamBufferBytes,
                FileOptions.SequentialScan);

            // Same structural checks as DecryptToMemory: at least 55 bytes, a full 23-byte header,
            // and a matching magic and version.
            if (source.Length < HeaderLength + MacLength)
            {
                throw new CryptographicException("media file too short");
            }

            var header = new byte[HeaderLength];
            if (source.Read(header) != HeaderLength)
            {
                throw new CryptographicException("media header truncated");
            }

            var magic = Encoding.ASCII.GetString(header, 0, 6);
            if (magic != Magic || header[6] != Version)
            {
                throw new CryptographicException("media magic/version mismatch");
            }

            var iv = new byte[IvLength];
            Buffer.BlockCopy(header, 7, iv, 0, IvLength);

            // Everything between the header and the trailing 32-byte tag is ciphertext; a
            // 1,000,055-byte file, for example, holds 1,000,000 cipher bytes.
            var cipherLength = source.Length - HeaderLength - MacLength;
            if (cipherLength < 0)
            {
                throw new CryptographicException("media cipher length invalid");
            }

            var complete = false;
            try
            {
                using var hmac = new HMACSHA256(keyMaterial.AsSpan(MacLength, MacLength).ToArray());
                hmac.TransformBlock(new byte[] { Version }, 0, 1, null, 0);
                hmac.TransformBlock(iv, 0, iv.Length, null, 0);

                using var aes = Aes.Create();
                aes.Key = keyMaterial.AsSpan(0, MacLength).ToArray();
                aes.IV = iv;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                using var decryptor = aes.CreateDecryptor();
                using var plain = new FileStream(
                    plainPath,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None,
                    StreamBufferBytes,
                    FileOptions.SequentialScan);

                // CryptoStream itself is intentionally non-seekable/non-async; a 1 MiB ciphertext chunk is
                // large enough to avoid many native decrypt transitions.
                using (var crypto = new CryptoStream(plain, decryptor, CryptoStreamMode.Write, leaveOpen: true))
                {
                    var buffer = new byte[StreamBufferBytes];
                    var remainingCipher = cipherLength;
                    while (remainingCipher > 0)
                    {
                        // Reads at most 1 MiB or whatever ciphertext is left, never into the tag;
                        // each chunk goes to the HMAC before decryption, so the tag covers exactly
                        // the bytes decrypted.
                        var requested = (int)Math.Min(buffer.Length, remainingCipher);
                        var read = source.Read(buffer, 0, requested);
                        if (read <= 0)
                        {
                            throw new CryptographicException("media cipher truncated");
                        }

                        hmac.TransformBlock(buffer, 0, read, null, 0);
                        crypto.Write(buffer, 0, read);
                        remainingCipher -= read;
                    }

                    // Removes and checks the PKCS7 padding on the last block; bad padding throws
                    // here, before the tag is compared, and the partial output is still deleted.
                    crypto.FlushFinalBlock();
                }
                // The CryptoStream was opened with leaveOpen, so plain is still usable here and is
                // flushed to disk before the tag decides whether the file stays.
                plain.Flush(flushToDisk: true);

                var expectedMac = new byte[MacLength];
                // The read position now sits right after the ciphertext, at the start of the tag.
                if (source.Read(expectedMac) != MacLength)
                {
                    throw new CryptographicException("media mac truncated");
                }

                hmac.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                if (!CryptographicOperations.FixedTimeEquals(expectedMac, hmac.Hash!))
                {
                    throw new CryptographicException("media mac mismatch");
                }

                complete = true;
            }
            finally
            {
                // Do not leave an attacker- or corruption-induced partial plaintext sitting in temp.
                if (!complete)
                {
                    try
                    {
                        if (File.Exists(plainPath))
                        {
                            File.Delete(plainPath);
                        }
                    }
                    catch
                    {
                        // Path cleanup is best-effort; original decrypt/MAC error remains the important signal.
                    }
                }
            }
        }

        /// <summary>
        /// Reads the whole ciphertext into one array, checks the tag first, and decrypts only if
        /// the tag matches.
        /// </summary>
        private static byte[] DecryptToMemory(string encryptedPath)
        {
            var keyMaterial = GetOrCreateKeyMaterial();
            using var fin = File.OpenRead(encryptedPath);
            if (fin.Length < HeaderLength + MacLength)
            {
                throw new CryptographicException("media file too short");
            }

            var header = new byte[HeaderLength];
            if (fin.Read(header) != HeaderLength)
            {
                throw new CryptographicException("media header truncated");
            }

            var magic = Encoding.ASCII.GetString(header, 0, 6);
            if (magic != Magic || header[6] != Version)
            {
                throw new CryptographicException("media magic/version mismatch");
            }

            var iv = new byte[IvLength];
            Buffer.BlockCopy(header, 7, iv, 0, IvLength);

            // A single array cannot exceed int.MaxValue bytes, so larger ciphertexts are refused
            // here; DecryptToFile sends anything over 32 MiB to the streaming path instead.
            var totalCipherLength = fin.Length - HeaderLength - MacLength;
            if (totalCipherLength < 0 || totalCipherLength > int.MaxValue)
            {
                throw new CryptographicException("media cipher length invalid");
            }

            var cipherLength = (int)totalCipherLength;
            var cipher = new byte[cipherLength];
            var read = 0;
            // Loops because Read may return fewer bytes than requested; a zero return before the
            // end counts as truncation.
            while (read < cipherLength)
            {
                var n = fin.Read(cipher, read, cipherLength - read);
                if (n <= 0)
                {
                    throw new CryptographicException("media cipher truncated");
                }

                read += n;
            }

            var expectedMac = new byte[MacLength];
            if (fin.Read(expectedMac) != MacLength)
            {
                throw new CryptographicException("media mac truncated");
            }

            using var hmac = new HMACSHA256(keyMaterial.AsSpan(MacLength, MacLength).ToArray());
            hmac.TransformBlock(new byte[] { Version }, 0, 1, null, 0);
            hmac.TransformBlock(iv, 0, iv.Length, null, 0);
            hmac.TransformBlock(cipher, 0, cipher.Length, null, 0);
            hmac.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
            // FixedTimeEquals compares all 32 bytes no matter where they first differ.
            if (!CryptographicOperations.FixedTimeEquals(expectedMac, hmac.Hash!))
            {
                throw new CryptographicException("media mac mismatch");
            }

            using var aes = Aes.Create();
            aes.Key = keyMaterial.AsSpan(0, MacLength).ToArray();
            aes.IV = iv;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            using var decryptor = aes.CreateDecryptor();
            // Decrypts and removes the padding in one call; the returned array belongs to the
            // caller.
            return decryptor.TransformFinalBlock(cipher, 0, cipher.Length);
        }

        /// <summary>
        /// Returns a fresh clone on each call, so callers may zero or keep it without touching the
        /// cache. The order is the cached key, then the key file, then a new random key, and the
        /// last only when no key file exists.
        /// </summary>
        private static byte[] GetOrCreateKeyMaterial()
        {
            lock (KeyGate)
            {
                if (_keyMaterial != null)
                {
                    return (byte[])_keyMaterial.Clone();
                }

                var loaded = LoadKeyMaterialFromDisk();
                if (loaded != null)
                {
                    _keyMaterial = loaded;
                    return (byte[])_keyMaterial.Clone();
                }

                // An existing key file that could not be opened is kept as it is, so media sealed
                // under it stays readable once the key can be opened again.
                if (File.Exists(GetKeyFilePath()))
                {
                    throw new CryptographicException("media key file could not be opened");
                }

                // A new random 64-byte key is generated and saved when no key file exists.
                var created = RandomNumberGenerator.GetBytes(64);
                // The file is written before the key is cached, so if saving throws nothing is
                // cached and the next call tries again.
                SaveKeyFile(GetKeyFilePath(), created);
                _keyMaterial = created;
                return (byte[])_keyMaterial.Clone();
            }
        }

        /// <summary>
        /// Loads the media key from a DPK-wrapped or DPAPI-wrapped key file.
        /// Returns null when the file is missing or cannot be opened.
        /// </summary>
        private static byte[]? LoadKeyMaterialFromDisk()
        {
            // Both markers are six characters, so a blob of six bytes or fewer holds no wrapped
            // key and gives null.
            var path = GetKeyFilePath();
            if (!File.Exists(path))
            {
                return null;
            }

            try
            {
                var blob = File.ReadAllBytes(path);
                if (blob.Length <= KeyMagicDpapi.Length)
                {
                    return null;
                }

                var magic = Encoding.ASCII.GetString(blob, 0, KeyMagicDpapi.Length);
                if (string.Equals(magic, KeyMagicDpk, StringComparison.Ordinal))
                {
                    // The DPK branch passes the whole blob, marker included, to TryOpenWithMagic;
                    // the DPAPI branch strips the marker before Unprotect.
                    var dpk = AppLockVault.BorrowDpk();
                    if (dpk == null)
                    {
                        // The catch below logs this exception and turns it into null.
                        throw new InvalidOperationException("App lock DPK is not unlocked.");
                    }

                    try
                    {
                        if (!AppLockCrypto.TryOpenWithMagic(KeyMagicDpk, dpk, blob, out var plainDpk))
                        {
                            // Cannot be opened with the current DPK: the caller keeps the key file and reports an error.
                            return null;
                        }

                        // Any length other than exactly 64 bytes is wiped and rejected, because
                        // the key is split into two 32-byte halves.
                        if (plainDpk.Length == 64)
                        {
                            return plainDpk;
                        }

                        CryptographicOperations.ZeroMemory(plainDpk);
                        return null;
                    }
                    finally
                    {
                        // The borrowed DPK array is wiped whatever the outcome.
                        CryptographicOperations.ZeroMemory(dpk);
                    }
                }

                if (string.Equals(magic, KeyMagicDpapi, StringComparison.Ordinal))
                {
                    var protectedKey = new byte[blob.Length - KeyMagicDpapi.Length];
                    Buffer.BlockCopy(blob, KeyMagicDpapi.Length, protectedKey, 0, protectedKey.Length);
                    // CurrentUser scope ties the wrap to the Windows user account; a failed unwrap
                    // throws and is logged below.
                    var plainDpapi = ProtectedData.Unprotect(
                        protectedKey,
                        AppLocalCryptoEntropy.Shared,
                        DataProtectionScope.CurrentUser);
                    if (plainDpapi.Length == 64)
                    {
                        return plainDpapi;
                    }

                    CryptographicOperations.ZeroMemory(plainDpapi);
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged and turned into null; an unknown marker also falls
                // through to null.
                PigeonChat.MobileTcp.MobileTcpDebugLoginService.LogStatic($"media key load failed: {ex.Message}");
            }

            return null;
        }

        private static void SaveKeyFile(string path, byte[] keyMaterial)
        {
            // Always write with the App-lock DPK wrap once App lock is enabled and a DPK is available.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            byte[] payload;
            // The DPK wrap is used only when App lock is enabled and a DPK is present; otherwise
            // the key is wrapped with DPAPI for the current user.
            if (AppLockSettings.Enabled && AppLockVault.HasDpk)
            {
                var dpk = AppLockVault.BorrowDpk()
                          ?? throw new InvalidOperationException("App lock DPK is not unlocked.");
                try
                {
                    payload = AppLockCrypto.SealWithMagic(KeyMagicDpk, dpk, keyMaterial);
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(dpk);
                }
            }
            else
            {
                // App lock disabled (first-run / no password set yet): fall back to DPAPI.
                var protectedKey = ProtectedData.Protect(
                    keyMaterial,
                    AppLocalCryptoEntropy.Shared,
                    DataProtectionScope.CurrentUser);
                // DPAPI layout: the six-byte marker followed by the protected blob, which is what
                // LoadKeyMaterialFromDisk strips.
                payload = new byte[KeyMagicDpapi.Length + protectedKey.Length];
                Encoding.ASCII.GetBytes(KeyMagicDpapi, 0, KeyMagicDpapi.Length, payload, 0);
                Buffer.BlockCopy(protectedKey, 0, payload, KeyMagicDpapi.Length, protectedKey.Length);
            }

            // Overwrites any existing key file with the new wrapping.
            File.WriteAllBytes(path, payload);
        }

        private static string GetKeyFilePath()
        {
            var root = AndroidDbPaths.GetAppDataDirectory();
            return Path.Combine(root, KeyFileName);
        }

        /// <summary>
        /// Counts only successful deletions; locked files are skipped, and subdirectories are
        /// neither entered nor removed.
        /// </summary>
        private static int ClearDirectoryContents(string directory)
        {
            if (!Directory.Exists(directory))
            {
                return 0;
            }

            var deleted = 0;
            foreach (var file in Directory.EnumerateFiles(directory))
            {
                try
                {
                    File.Delete(file);
                    deleted++;
                }
                catch { }
            }

            return deleted;
        }

        /// <summary>
        /// Swallows errors, so the exception that made the caller clean up is the one that
        /// propagates.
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
            catch { }
        }
    }
}
