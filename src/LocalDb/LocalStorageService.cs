/*
 * Reports how much disk space the app's local data uses and deletes it on request. GetStorageInfo
 * sizes eight fixed categories and adds them up: the database files, the history sync cache and
 * six media cache directories. ClearAllStorage first wipes the chat tables through LocalDbService.
 * It then runs ClearMediaCache and resets the history sync, unread and moments caches. Per-file
 * helpers count size-read errors as zero bytes and log failed deletions and skip them, so a single
 * such file does not abort a measurement or a clear.
 */
using Microsoft.Data.Sqlite;
using SQLitePCL;
using System.Collections.Generic;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using PigeonChat.Localization;
using PigeonChat.MobileTcp;

namespace PigeonChat.LocalDb
{
    /// <summary>本机各目录占用与一键清理。</summary>
    public static class LocalStorageService
    {
        public static string RootDirectory => AndroidDbPaths.GetAppDataDirectory();

        /// <summary>统计聊天库、缓存文件与历史同步占用。</summary>
        public static LocalStorageInfo GetStorageInfo(string accountUid)
        {
            // Each entry pairs a localized label with a byte count. With an empty accountUid, the
            // database and history sync entries cover every account's files. The media directories
            // are measured the same way in both cases.
            var categories = new List<LocalStorageCategory>
            {
                MeasureCategory(L10n.S("Storage_CategoryDatabase"), GetDatabaseBytes(accountUid)),
                MeasureCategory(L10n.S("Storage_CategoryHistorySync"), GetHistorySyncCacheBytes(accountUid)),
                MeasureCategory(L10n.S("Storage_CategoryImages"), GetDirectoryBytes(ImImageService.GetSendCacheDirectory())),
                MeasureCategory(L10n.S("Storage_CategoryFiles"), GetDirectoryBytes(ImFileService.GetFileCacheDirectory())),
                MeasureCategory(L10n.S("Storage_CategoryVoice"), GetDirectoryBytes(ImVoiceService.GetCacheDirectory())),
                MeasureCategory(L10n.S("Storage_CategoryVideo"), GetDirectoryBytes(ImShortVideoService.GetVideoCacheDirectory())),
                MeasureCategory(L10n.S("Storage_CategoryVideoThumb"), GetDirectoryBytes(ImShortVideoService.GetThumbCacheDirectory())),
                MeasureCategory(L10n.S("Storage_CategoryAvatar"), GetDirectoryBytes(ImAvatarService.AvatarCacheDirectory))
            };

            return new LocalStorageInfo
            {
                RootDirectory = RootDirectory,
                Categories = categories,
                TotalBytes = categories.Sum(c => c.Bytes)
            };
        }

        /// <summary>清除本机全部聊天记录与各类缓存（不退出登录）。</summary>
        public static LocalStorageClearResult ClearAllStorage(string accountUid)
        {
            // Refuses to run before the database key is ready. It returns a failed result with a
            // localized message and touches no data.
            if (!DatabaseKeyManager.IsInitialized)
            {
                return new LocalStorageClearResult { Success = false, ErrorMessage = L10n.S("Settings_DbNotReady") };
            }

            try
            {
                // The database is cleared first; Item1 and Item2 are the deleted message and alarm
                // counts, as the log line below labels them. If a later step throws, the earlier
                // deletions stay done, but the result reports failure with only the exception
                // message and no counts.
                var db = LocalDbService.ClearAllChatStorage(accountUid);
                int files = ClearMediaCache();
                HistoryMessageSyncCache.Clear(accountUid);
                HistorySyncUnreadTracker.ResetAll();
                MomentsTimelineFirstPageCache.Clear(accountUid);
                // The summary is logged after the debug log file is deleted, so it is not removed
                // along with that file.
                MobileTcpDebugLoginService.TryDeleteDebugLogFile();
                MobileTcpDebugLoginService.LogStatic(
                    $"storage cleared messages={db.Item1}, alarms={db.Item2}, files={files}");

                return new LocalStorageClearResult
                {
                    Success = true,
                    DeletedMessageCount = db.Item1,
                    DeletedAlarmCount = db.Item2,
                    DeletedFileCount = files
                };
            }
            catch (Exception ex)
            {
                MobileTcpDebugLoginService.LogStatic("storage clear failed: " + ex.Message);
                return new LocalStorageClearResult { Success = false, ErrorMessage = ex.Message };
            }
        }

        /// <summary>仅删除缓存文件，保留会话与消息。</summary>
        public static int ClearMediaCache()
        {
            // Removes only files, recursively, and leaves the directories in place. Besides the
            // six measured directories, it also clears the location cache and several
            // LocalMediaCrypto folders (moments, temp, scratch, screenshot and draft). The
            // returned count can therefore include files that GetStorageInfo never sizes.
            int count = 0;
            count += ClearDirectoryContents(ImImageService.GetSendCacheDirectory());
            count += ClearDirectoryContents(ImFileService.GetFileCacheDirectory());
            count += ClearDirectoryContents(ImVoiceService.GetCacheDirectory());
            count += ClearDirectoryContents(ImShortVideoService.GetVideoCacheDirectory());
            count += ClearDirectoryContents(ImShortVideoService.GetThumbCacheDirectory());
            count += ClearDirectoryContents(ImAvatarService.AvatarCacheDirectory);
            count += ClearDirectoryContents(ImLocationService.GetCacheDirectory());
            count += LocalMediaCrypto.ClearMomentsMediaCaches();
            count += LocalMediaCrypto.ClearPlainTempDirectory();
            count += LocalMediaCrypto.ClearVoiceScratchDirectory();
            count += LocalMediaCrypto.ClearScreenshotTempDirectory();
            count += LocalMediaCrypto.ClearComposeDraftImageDirectory();
            return count;
        }

        /// <summary>
        /// Negative input is clamped to zero, and units step at 1024. For example, 2048 gives "2
        /// KB", 1536 gives "1.5 KB" and 1572864 gives "1.5 MB". Gigabytes are shown with up to two
        /// decimals.
        /// </summary>
        public static string FormatSize(long bytes)
        {
            if (bytes < 0) bytes = 0;
            if (bytes < 1024) return $"{bytes} B";
            if (bytes < 1024 * 1024) return $"{bytes / 1024.0:0.#} KB";
            if (bytes < 1024 * 1024 * 1024) return $"{bytes / 1024.0 / 1024.0:0.#} MB";
            return $"{bytes / 1024.0 / 1024.0 / 1024.0:0.##} GB";
        }

        private static LocalStorageCategory MeasureCategory(string name, long bytes)
        {
            return new LocalStorageCategory { Name = name, Bytes = bytes };
        }

        /// <summary>
        /// With an account, it sums that account's database path plus its -wal and -shm companion
        /// files, which SQLite keeps in write-ahead-log mode. Without an account, it does the same
        /// for every pigeonchat_secure*.db file in the app directory.
        /// </summary>
        private static long GetDatabaseBytes(string accountUid)
        {
            long total = 0;
            string appDir = AndroidDbPaths.GetAppDataDirectory();
            if (!Directory.Exists(appDir)) return 0;

            if (!string.IsNullOrWhiteSpace(accountUid))
            {
                total += GetFileSizeIfExists(AndroidDbPaths.ResolveDbPath(accountUid));
                total += GetFileSizeIfExists(AndroidDbPaths.ResolveDbPath(accountUid) + "-wal");
                total += GetFileSizeIfExists(AndroidDbPaths.ResolveDbPath(accountUid) + "-shm");
                return total;
            }

            foreach (string file in Directory.GetFiles(appDir, "pigeonchat_secure*.db"))
            {
                total += GetFileSizeIfExists(file);
                total += GetFileSizeIfExists(file + "-wal");
                total += GetFileSizeIfExists(file + "-shm");
            }

            return total;
        }

        /// <summary>
        /// Per-account cache files are named history_sync_ followed by the uid's ShortHash, so the
        /// first lookup matches at most one file. A blank uid sums every history_sync_*.json file
        /// instead.
        /// </summary>
        private static long GetHistorySyncCacheBytes(string accountUid)
        {
            string dir = AndroidDbPaths.GetAppDataDirectory();
            if (!Directory.Exists(dir)) return 0;

            if (!string.IsNullOrWhiteSpace(accountUid))
            {
                string hash = AndroidDbPaths.ShortHash(accountUid);
                return Directory.GetFiles(dir, "history_sync_" + hash + ".json")
                    .Sum(GetFileSizeIfExists);
            }

            return Directory.GetFiles(dir, "history_sync_*.json").Sum(GetFileSizeIfExists);
        }

        private static long GetDirectoryBytes(string? directoryPath)
        {
            if (string.IsNullOrWhiteSpace(directoryPath) || !Directory.Exists(directoryPath))
            {
                return 0;
            }

            long total = 0;
            foreach (string file in Directory.EnumerateFiles(directoryPath, "*", SearchOption.AllDirectories))
            {
                total += GetFileSizeIfExists(file);
            }

            return total;
        }

        /// <summary>
        /// Any error, such as the file being removed between listing and sizing, counts as zero
        /// bytes rather than failing the whole total.
        /// </summary>
        private static long GetFileSizeIfExists(string path)
        {
            try
            {
                return File.Exists(path) ? new FileInfo(path).Length : 0;
            }
            catch
            {
                return 0;
            }
        }

        private static int ClearDirectoryContents(string? directoryPath)
        {
            if (string.IsNullOrWhiteSpace(directoryPath) || !Directory.Exists(directoryPath))
            {
                return 0;
            }

            int deleted = 0;
            foreach (string file in Directory.EnumerateFiles(directoryPath, "*", SearchOption.AllDirectories))
            {
                if (TryDeleteFile(file))
                {
                    deleted++;
                }
            }

            return deleted;
        }

        /// <summary>
        /// Returns true only for a file that existed and was deleted. Failures are logged with the
        /// path and counted as not deleted.
        /// </summary>
        private static bool TryDeleteFile(string path)
        {
            try
            {
                if (!File.Exists(path)) return false;
                File.Delete(path);
                return true;
            }
            catch (Exception ex)
            {
                MobileTcpDebugLoginService.LogStatic("storage file delete failed path=" + path + ": " + ex.Message);
                return false;
            }
        }
    }
}
