/*
 * Loads user and group avatars through three tiers: an in-memory LRU of decoded, frozen images, a
 * sealed on-disk cache under local app data, and S3 downloads. LoadAvatarAsync tries memory and
 * disk through TryLoadCached, then walks candidate URLs, downloading each into a temp file, moving
 * it into place under SyncRoot and decoding it. The cache path, built from the normalized and
 * escaped file name, doubles as the memory key, so memory and disk lookups for one name meet at
 * the same entry. MemoryIndex and MemoryOrder form the LRU together and are only touched under
 * SyncRoot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Net.Http;
using PigeonChat.LocalDb;
using PigeonChat.Utils;
using System.Threading;
using System.Threading.Tasks;

namespace PigeonChat.MobileTcp
{
    /// <summary>
    /// 移动端头像：本地加密缓存 + 内存 LRU 缓存；缺失时从 S3 Avatar/User|Group 下载。
    /// </summary>
    public static class ImAvatarService
    {
        /// <summary>
        /// Upper bound on decoded images held in memory; RememberDecoded drops least recently used
        /// entries once the list grows past it.
        /// </summary>
        private const int MemoryCacheCapacity = 256;

        /// <summary>
        /// Builds the one shared download client, with a 20-second timeout and a fixed User-Agent
        /// header.
        /// </summary>
        private static HttpClient CreateDownloadHttpClient()
        {
            HttpClient client = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(20)
            };
            client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "PigeonChat/1.0 (Windows)");
            return client;
        }

        private static readonly HttpClient HttpClient = CreateDownloadHttpClient();

        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Maps a cache path to its list node for direct lookup; keys compare case-insensitively,
        /// so "A.png" and "a.png" share one entry.
        /// </summary>
        private static readonly Dictionary<string, LinkedListNode<MemoryCacheEntry>> MemoryIndex =
            new Dictionary<string, LinkedListNode<MemoryCacheEntry>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Recency order: most recently used at the front, eviction candidates at the back.
        /// </summary>
        private static readonly LinkedList<MemoryCacheEntry> MemoryOrder = new LinkedList<MemoryCacheEntry>();

        private sealed class MemoryCacheEntry
        {
            public MemoryCacheEntry(string key, ImageSource image)
            {
                Key = key;
                Image = image;
            }

            public string Key { get; }

            public ImageSource Image { get; set; }
        }

        /// <summary>头像本地缓存目录。</summary>
        public static string AvatarCacheDirectory =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PigeonChat", "avatar");

        public static ImageSource GetDefaultAvatar(string displayName, string entityId, int size = 80) =>
            DefaultAvatarGenerator.Generate(displayName, entityId, size);

        /// <summary>
        /// Example: a name " /u1\a.png" is trimmed, loses the leading slash and gets forward
        /// slashes, giving S3ServerUrl + "Avatar/User/u1/a.png".
        /// </summary>
        public static string BuildUserS3Url(string avatarFileName) =>
            MobileTcpConst.S3ServerUrl + "Avatar/User/" + NormalizeS3Path(avatarFileName);

        public static string BuildGroupS3Url(string avatarFileName) =>
            MobileTcpConst.S3ServerUrl + "Avatar/Group/" + NormalizeS3Path(avatarFileName);

        /// <summary>
        /// Does no disk or network work, so UI code can call it before falling back to a default; a
        /// hit also counts as a use for eviction.
        /// </summary>
        public static ImageSource TryGetCachedFromMemory(string avatarFileName)
        {
            if (string.IsNullOrWhiteSpace(avatarFileName))
            {
                return null;
            }

            // The key is the local cache path, which keeps the remote folder in the file name.
            string cachePath = GetCachePath(avatarFileName);
            lock (SyncRoot)
            {
                if (!MemoryIndex.TryGetValue(cachePath, out LinkedListNode<MemoryCacheEntry> node))
                {
                    return null;
                }

                // Moving the node to the front marks it most recently used, so eviction takes it
                // last.
                MemoryOrder.Remove(node);
                MemoryOrder.AddFirst(node);
                return node.Value.Image;
            }
        }

        /// <summary>
        /// Memory first, then the disk cache; a disk hit is decoded and added to the memory LRU. A
        /// read or decode failure is logged and yields null, which makes LoadAvatarAsync go on to
        /// download.
        /// </summary>
        public static ImageSource TryLoadCached(string avatarFileName)
        {
            if (string.IsNullOrWhiteSpace(avatarFileName))
            {
                return null;
            }

            ImageSource memory = TryGetCachedFromMemory(avatarFileName);
            if (memory != null)
            {
                return memory;
            }

            // The folder is kept in escaped form, so a file name like "u1/a.png" reads the cache
            // file "u1%2Fa.png".
            string path = GetCachePath(avatarFileName);
            if (!File.Exists(path))
            {
                return null;
            }

            try
            {
                ImageSource image = LoadImageFromFile(path);
                RememberDecoded(path, image);
                return image;
            }
            catch (Exception ex)
            {
                MobileTcpDebugLoginService.LogStatic($"avatar cache read failed file={path}: {ex.Message}");
                return null;
            }
        }

        /// <summary>先查本地缓存，缺失时再从 S3 下载。</summary>
        public static async Task<ImageSource> LoadUserAvatarAsync(string userId, string avatarFileName, string displayName,
            CancellationToken cancellationToken = default)
        {
            return await LoadAvatarAsync(userId, avatarFileName, displayName, isGroup: false, cancellationToken).ConfigureAwait(false);
        }

        public static async Task<ImageSource> LoadGroupAvatarAsync(string groupId, string avatarFileName, string displayName,
            CancellationToken cancellationToken = default)
        {
            return await LoadAvatarAsync(groupId, avatarFileName, displayName, isGroup: true, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns null when the id or file name is blank, or when every candidate URL fails;
        /// callers keep whatever default they already show.
        /// </summary>
        public static async Task<ImageSource> LoadAvatarAsync(string entityId, string avatarFileName, string displayName, bool isGroup,
            CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(entityId) || string.IsNullOrWhiteSpace(avatarFileName))
            {
                return null;
            }

            string normalizedFileName = avatarFileName.Trim();
            ImageSource memory = TryLoadCached(normalizedFileName);
            if (memory != null)
            {
                return memory;
            }

            string[] urls = BuildS3DownloadCandidates(entityId, normalizedFileName, isGroup);
            // Candidates are tried in order and the first decoded image is returned, so later URLs
            // are not requested.
            foreach (string url in urls)
            {
                ImageSource loaded = await TryDownloadToCacheAsync(url, normalizedFileName, cancellationToken).ConfigureAwait(false);
                if (loaded != null)
                {
                    return loaded;
                }
            }

            MobileTcpDebugLoginService.LogStatic($"avatar download miss entity={entityId} file={normalizedFileName} tried={urls.Length}");
            return null;
        }

        /// <summary>
        /// A user avatar whose name has no folder also gets a second candidate under the user's own
        /// folder. Example: entity "u1" with "a.png" yields .../Avatar/User/a.png, then
        /// .../Avatar/User/u1/a.png; groups and names already containing '/' get only the first
        /// URL.
        /// </summary>
        private static string[] BuildS3DownloadCandidates(string entityId, string avatarFileName, bool isGroup)
        {
            string primary = isGroup
                ? BuildGroupS3Url(avatarFileName)
                : BuildUserS3Url(avatarFileName);

            if (isGroup || avatarFileName.Contains('/', StringComparison.Ordinal))
            {
                return new[] { primary };
            }

            string withUserFolder = BuildUserS3Url(entityId + "/" + avatarFileName);
            if (!string.Equals(primary, withUserFolder, StringComparison.OrdinalIgnoreCase))
            {
                return new[] { primary, withUserFolder };
            }

            return new[] { primary };
        }

        /// <summary>
        /// Downloads one URL into a sealed temp file, swaps it into the cache path, drops any stale
        /// memory entry for that path, then decodes the new file and remembers it. A non-success
        /// status, an I/O or decode error and a cancellation all end as null, so the caller moves
        /// to the next URL.
        /// </summary>
        private static async Task<ImageSource> TryDownloadToCacheAsync(string url, string avatarFileName, CancellationToken cancellationToken)
        {
            try
            {
                Directory.CreateDirectory(AvatarCacheDirectory);
                string cachePath = GetCachePath(avatarFileName);
                // A GUID suffix keeps concurrent downloads of the same avatar from sharing a temp
                // file; the cache file itself only changes at the move below.
                string tempPath = Path.Combine(
                    AvatarCacheDirectory,
                    $"{Path.GetFileName(cachePath)}.{Guid.NewGuid():N}.tmp");
                try
                {
                    using HttpResponseMessage response =
                        await HttpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        MobileTcpDebugLoginService.LogStatic($"avatar download http={(int)response.StatusCode} url={url}");
                        return null;
                    }

                    // With ResponseHeadersRead the body streams from the network into the sealed
                    // writer instead of being buffered whole first.
                    await using (Stream stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
                    {
                        await LocalMediaCrypto.WriteStreamSealedAsync(stream, tempPath, cancellationToken).ConfigureAwait(false);
                    }

                    // The delete is needed because this File.Move overload fails when the target
                    // exists; removing the stale node makes the next lookup use the newly written
                    // file. Holding SyncRoot serializes concurrent swaps of the same path.
                    lock (SyncRoot)
                    {
                        if (File.Exists(cachePath))
                        {
                            File.Delete(cachePath);
                        }
                        File.Move(tempPath, cachePath);
                        if (MemoryIndex.TryGetValue(cachePath, out LinkedListNode<MemoryCacheEntry> staleNode))
                        {
                            MemoryOrder.Remove(staleNode);
                            MemoryIndex.Remove(cachePath);
                        }
                    }

                    // Decoding runs outside the lock so a slow image does not hold up other cache
                    // lookups.
                    ImageSource decoded = LoadImageFromFile(cachePath);
                    RememberDecoded(cachePath, decoded);
                    return decoded;
                }
                finally
                {
                    // After a successful move the temp file is gone; this only removes it when an
                    // earlier step failed.
                    try
                    {
                        if (File.Exists(tempPath))
                        {
                            File.Delete(tempPath);
                        }
                    }
                    catch
                    {
                        // 临时文件清理失败不影响头像显示
                    }
                }
            }
            catch (Exception ex)
            {
                MobileTcpDebugLoginService.LogStatic($"avatar download failed url={url}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Refreshes an existing entry or inserts a new one at the front, then trims from the back.
        /// Example: holding 256 entries, a 257th insert removes the oldest, leaving 256.
        /// </summary>
        private static void RememberDecoded(string cacheKey, ImageSource image)
        {
            lock (SyncRoot)
            {
                if (MemoryIndex.TryGetValue(cacheKey, out LinkedListNode<MemoryCacheEntry> existingNode))
                {
                    existingNode.Value.Image = image;
                    MemoryOrder.Remove(existingNode);
                    MemoryOrder.AddFirst(existingNode);
                    return;
                }

                LinkedListNode<MemoryCacheEntry> node = MemoryOrder.AddFirst(new MemoryCacheEntry(cacheKey, image));
                MemoryIndex[cacheKey] = node;

                while (MemoryOrder.Count > MemoryCacheCapacity)
                {
                    LinkedListNode<MemoryCacheEntry> last = MemoryOrder.Last;
                    if (last == null)
                    {
                        break;
                    }

                    MemoryOrder.RemoveLast();
                    MemoryIndex.Remove(last.Value.Key);
                }
            }
        }

        private static string NormalizeS3Path(string avatarFileName) =>
            avatarFileName.Trim().TrimStart('/').Replace('\\', '/');

        /// <summary>
        /// Escaping turns the whole relative path, slashes included, into one flat file name, so no
        /// subfolders appear under the cache directory.
        /// </summary>
        private static string GetCachePath(string avatarFileName)
        {
            string fileName = Uri.EscapeDataString(NormalizeS3Path(avatarFileName));
            return Path.Combine(AvatarCacheDirectory, fileName);
        }

        /// <summary>
        /// Only the first frame is used; OnLoad reads it fully before the stream is disposed, and
        /// freezing lets the frame cross threads. Each successful decode also hands the file to
        /// ScheduleSealInPlace.
        /// </summary>
        private static ImageSource LoadImageFromFile(string path)
        {
            using Stream stream = LocalMediaCrypto.OpenRead(path);
            BitmapFrame frame = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
            if (frame.CanFreeze)
            {
                frame.Freeze();
            }

            LocalMediaCrypto.ScheduleSealInPlace(path);
            return frame;
        }
    }
}
