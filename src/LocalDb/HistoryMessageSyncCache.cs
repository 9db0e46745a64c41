/*
 * Deletes an account's history sync marker file, which sits in the app data directory and is named
 * from a short hash of the trimmed account id; blank ids and any file error are silently ignored.
 */
using System.IO;

namespace PigeonChat.LocalDb;

/// <summary>历史同步标记文件 history_sync_{账号短哈希}.json（与库文件同目录）。</summary>
public static class HistoryMessageSyncCache
{
    private static string ResolvePath(string accountUid) =>
        Path.Combine(AndroidDbPaths.GetAppDataDirectory(), "history_sync_" + AndroidDbPaths.ShortHash(accountUid.Trim()) + ".json");

    /// <summary>删除账号的同步标记，下次登录从头同步历史。</summary>
    public static void Clear(string accountUid)
    {
        if (string.IsNullOrWhiteSpace(accountUid))
            return;

        try
        {
            var path = ResolvePath(accountUid);
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
            // ignored: a stale marker only makes the next sync start later
        }
    }
}
