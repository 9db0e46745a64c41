/*
 * Deletes on-device chat data at three scopes: one account's database and key file, the logout set
 * (in-memory state, that account's data, its login checkpoint and the media cache), or every
 * matching database in the app data directory. Each scope first clears the in-memory database key.
 * SQLite files go through TryDeleteSqliteFiles, which releases pooled connections before removing
 * the main file and its -wal and -shm companions. TryDeleteFile retries each removal, and the bool
 * results report whether anything was actually deleted. Many failures are caught and logged or
 * ignored rather than rethrown.
 */
namespace PigeonChat.LocalDb;

using System;
using System.IO;
using PigeonChat.MobileTcp;

/// <summary>本地数据库与用户数据清理。</summary>
public static class LocalDbWipeHelper
{
    /// <summary>仅删除指定账号的本地库与密钥文件。传入 null/空表示不清除任何账号数据。</summary>
    public static bool WipeAccountData(string? accountUid)
    {
        // The key is cleared before the uid check, so even a blank uid drops the in-memory key
        // while returning false.
        DatabaseKeyManager.Clear();
        bool any = false;
        if (string.IsNullOrWhiteSpace(accountUid))
        {
            return false;
        }

        string dbPath = AndroidDbPaths.ResolveDbPath(accountUid);

        // any becomes true if either the database files or the key file were deleted; clearing the
        // sync cache never affects the result.
        if (TryDeleteSqliteFiles(dbPath))
        {
            any = true;
            MobileTcpDebugLoginService.LogStatic("local db wiped path=" + dbPath);
        }
        if (DatabaseKeyManager.DeleteKeyFile(accountUid))
        {
            any = true;
        }

        HistoryMessageSyncCache.Clear(accountUid);
        return any;
    }

    /// <summary>
    /// Logout wipes the current account dataset: local DB + key file + history sync flag + login state + media cache.
    /// 退出登录擦除当前账号数据集：本地库 + 密钥文件 + 历史同步标记 + 登录态 + 媒体缓存。
    /// </summary>
    public static void WipeOnLogout(string? accountUid)
    {
        // Trimming here means " abc " and "abc" wipe the same account, because WipeAccountData
        // does not trim.
        string? uid = accountUid?.Trim();
        try
        {
            DatabaseKeyManager.Clear();
            ChatMessageDateOrder.Reset();
            HistorySyncUnreadTracker.ResetAll();

            if (!string.IsNullOrWhiteSpace(uid))
            {
                // The return value is ignored, so logout continues even when nothing was on disk.
                WipeAccountData(uid);
                // Each per-account cleanup is caught separately, so a failure in one does not skip
                // the next.
                try { MomentsTimelineFirstPageCache.Clear(uid!); } catch { /* ignore */ }
                // 同时擦掉登录态，保证退出后重启不会自动重连
                try { LoginInitCheckpoint.ClearAllForAccount(uid!); } catch { /* ignore */ }
            }

            // 媒体缓存 + 解密 key 内存态
            try
            {
                // Media cleanup runs even without a uid, and its own catch keeps a media failure
                // from being logged as a general wipe failure.
                int deletedMediaFiles = LocalStorageService.ClearMediaCache();
                LocalMediaCrypto.ClearCachedKeyMaterial();
                MobileTcpDebugLoginService.LogStatic(
                    $"logout wipe media deletedFiles={deletedMediaFiles}, account={(string.IsNullOrWhiteSpace(uid) ? "-" : AndroidDbPaths.ShortHash(uid!))}");
            }
            catch (Exception mediaEx)
            {
                MobileTcpDebugLoginService.LogStatic("logout wipe media failed: " + mediaEx.Message);
            }
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic("logout wipe failed: " + ex.Message);
        }
    }

    /// <summary>
    /// 与 Android <c>LocalDbWipeHelper.wipeAllLocalData</c> 对齐：对目录下所有 <c>pigeonchat_secure*.db</c> 执行删除（含 WAL/SHM 与密钥文件）。
    /// </summary>
    public static bool WipeAllLocalData()
    {
        DatabaseKeyManager.Clear();
        bool any = false;
        string dir = AndroidDbPaths.GetAppDataDirectory();
        if (!Directory.Exists(dir))
        {
            return false;
        }
        // Each matching database file also has its -wal and -shm files removed through
        // TryDeleteSqliteFiles.
        foreach (string dbPath in Directory.GetFiles(dir, "pigeonchat_secure*.db"))
        {
            if (TryDeleteSqliteFiles(dbPath))
            {
                any = true;
                MobileTcpDebugLoginService.LogStatic("local db wiped path=" + dbPath);
            }
        }
        // DeleteAllKeyFiles returns a count, and any positive count marks the wipe as having
        // removed something.
        if (DatabaseKeyManager.DeleteAllKeyFiles() > 0)
        {
            any = true;
        }

        // Failures in the media and app-lock cleanup are swallowed and never set any, so the
        // result reflects only databases, key files and history sync files.
        try
        {
            LocalStorageService.ClearMediaCache();
            LocalMediaCrypto.DeleteMediaKeyFile();
        }
        catch
        {
            // ignore
        }

        try
        {
            PigeonChat.Infrastructure.AppLockVault.WipeLocalLockState();
        }
        catch
        {
            // 应用锁 JSON 清理失败不应阻断本地数据擦除
        }

        foreach (string f in Directory.GetFiles(dir, "history_sync_*.json"))
        {
            if (TryDeleteFile(f))
            {
                any = true;
            }
        }

        MobileTcpDebugLoginService.TryDeleteDebugLogFile();
        return any;
    }

    public static bool TryDeleteSqliteDatabaseFiles(string? dbPath) => TryDeleteSqliteFiles(dbPath);

    private static bool TryDeleteSqliteFiles(string? dbPath)
    {
        // SQLite 文件锁定会导致 Delete 抛 IOException；退出时需要确保真正落盘删除。
        try { Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools(); } catch { /* ignore */ }
        LocalDbReadPool.Clear();
        bool deletedMain = TryDeleteFile(dbPath);
        // deletedMain is true if any of the three files was deleted, so a leftover -wal file alone
        // still yields true.
        deletedMain |= TryDeleteFile(dbPath + "-wal");
        deletedMain |= TryDeleteFile(dbPath + "-shm");
        return deletedMain;
    }

    private static bool TryDeleteFile(string? path)
    {
        // A missing file returns false at once. A throw on attempts 0 to 3 sleeps 80 ms and
        // retries, and a throw on attempt 4 is logged. The worst case therefore waits about 320
        // ms.
        for (int attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return false;
                }
                File.Delete(path!);
                return true;
            }
            catch (Exception ex)
            {
                if (attempt == 4)
                {
                    MobileTcpDebugLoginService.LogStatic("local db wipe failed path=" + path + ": " + ex.Message);
                    return false;
                }
                System.Threading.Thread.Sleep(80);
            }
        }
        // Not reached in practice, because the attempt == 4 branch always returns.
        return false;
    }
}
