/*
 * Uses marker files to record whether an account's login initialization finished, so a crash
 * partway through can be detected on the next start. MarkStarted writes one shared incomplete
 * marker holding the uid and a timestamp, and deletes that account's completed marker;
 * MarkCompleted reverses this. ShouldRunFirstBootstrap reads the markers to choose between a full
 * init and an incremental one. TryRecoverIncompleteInit runs at startup and, while the incomplete
 * marker remains, wipes local data and the saved session. Marker file operations run under one
 * lock, and I/O failures are logged or ignored rather than thrown.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json.Serialization;
using System.Security.Cryptography;
using PigeonChat.Infrastructure;
using PigeonChat.MobileTcp;
using PigeonChat.MobileTcp.Models;

namespace PigeonChat.LocalDb
{
    /// <summary>
    /// 记录登录初始化是否已经完整落盘。用于区分“正常重启”和“初始化中途崩溃/闪退”：
    /// 初始化正常结束 → 写入完成标记，下次走增量路径。
    /// 只有当不完整标记残留（= 初始化没来得及正常结束，例如登录中途崩溃）时，
    /// 启动时会清理本地数据，交给服务器重新下发完整聊天记录，避免好友/消息缺失。
    /// </summary>
    public static class LoginInitCheckpoint
    {
        /// <summary>
        /// Serializes reads and writes of the marker files within this process. The helpers ending
        /// in Unlocked assume the caller already holds this lock.
        /// </summary>
        private static readonly object Gate = new object();

        private static readonly string AppDataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PigeonChat");

        /// <summary>
        /// All accounts share a single incomplete marker, so starting an init for a second account
        /// overwrites the first account's uid.
        /// </summary>
        private static readonly string IncompleteMarkerPath =
            Path.Combine(AppDataDir, "login_init_incomplete.flag");

        /// <summary>不完整标记记录本次登录账号uid，崩溃后下次启动仍能精准清库。</summary>
        public static bool HasIncompleteInit()
        {
            lock (Gate)
            {
                return File.Exists(IncompleteMarkerPath);
            }
        }

        /// <summary>
        /// The marker holds the uid and a millisecond time separated by a tab. Only the part before
        /// the tab is returned, so "u42\t123" gives "u42". Text without a tab is returned whole,
        /// and a missing, empty or unreadable marker gives null.
        /// </summary>
        public static string? TryReadAccountUid()
        {
            lock (Gate)
            {
                try
                {
                    if (!File.Exists(IncompleteMarkerPath))
                    {
                        return null;
                    }

                    string raw = File.ReadAllText(IncompleteMarkerPath, System.Text.Encoding.UTF8).Trim();
                    if (string.IsNullOrWhiteSpace(raw))
                    {
                        return null;
                    }

                    int tab = raw.IndexOf('\t');
                    return tab > 0 ? raw.Substring(0, tab).Trim() : raw;
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Each account gets its own completed marker, named by the uid's ShortHash, so several
        /// accounts can be marked done at the same time.
        /// </summary>
        private static string CompletedMarkerPath(string accountUid)
            => Path.Combine(AppDataDir, "login_init_done_" + AndroidDbPaths.ShortHash(accountUid) + ".flag");

        public static bool HasCompletedInit(string accountUid)
        {
            if (string.IsNullOrWhiteSpace(accountUid))
            {
                return false;
            }

            lock (Gate)
            {
                try
                {
                    return File.Exists(CompletedMarkerPath(accountUid));
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// 登录第三步：不完整标记优先；无完整标记但库里有消息/头像/好友则补标记并走增量，避免反复整包init。
        /// </summary>
        public static bool ShouldRunFirstBootstrap(string accountUid)
        {
            // The checks run in a fixed order. A blank uid, or any leftover incomplete marker
            // (even one from another account), forces a full init. An existing completed marker
            // skips it. Otherwise the database decides, and when it no longer needs bootstrapping
            // a completed marker is written, so later logins skip this query.
            if (string.IsNullOrWhiteSpace(accountUid))
            {
                return true;
            }

            if (HasIncompleteInit())
            {
                return true;
            }

            if (HasCompletedInit(accountUid))
            {
                return false;
            }

            if (!LocalDbService.NeedsLoginBootstrap(accountUid))
            {
                MarkCompleted(accountUid);
                return false;
            }

            return true;
        }

        /// <summary>在发起初始化前标记“初始化开始”。</summary>
        public static void MarkStarted(string accountUid)
        {
            if (string.IsNullOrWhiteSpace(accountUid))
            {
                return;
            }

            lock (Gate)
            {
                try
                {
                    Directory.CreateDirectory(AppDataDir);
                    // The account's completed marker is removed before the incomplete one is
                    // written, so a crash at any later point leaves this account not marked as
                    // done.
                    ClearCompletedUnlocked(accountUid);
                    string payload = $"{accountUid.Trim()}\t{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}";
                    File.WriteAllText(IncompleteMarkerPath, payload, System.Text.Encoding.UTF8);
                    MobileTcpDebugLoginService.LogStatic(
                        "login init checkpoint marked uid=" + AndroidDbPaths.ShortHash(accountUid) + ".");
                }
                catch (Exception ex)
                {
                    // A failure is only logged, and init continues without an incomplete marker.
                    MobileTcpDebugLoginService.LogStatic("login init checkpoint mark failed: " + ex.Message);
                }
            }
        }

        /// <summary>初始化完成后调用，清除不完整标记并写入完成标记。</summary>
        public static void MarkCompleted(string accountUid)
        {
            // Without a uid there is no completed marker to write, so only the incomplete marker
            // is removed.
            if (string.IsNullOrWhiteSpace(accountUid))
            {
                ClearIncomplete();
                return;
            }

            lock (Gate)
            {
                try
                {
                    Directory.CreateDirectory(AppDataDir);
                    // The incomplete marker is cleared before the completed one is written. If the
                    // write fails, the catch tries to clear it again. The next start then does not
                    // treat a finished init as a crash, and ShouldRunFirstBootstrap falls back to
                    // the database check.
                    ClearIncompleteUnlocked();
                    File.WriteAllText(CompletedMarkerPath(accountUid), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(),
                        System.Text.Encoding.UTF8);
                    MobileTcpDebugLoginService.LogStatic(
                        "login init checkpoint completed uid=" + AndroidDbPaths.ShortHash(accountUid) + ".");
                }
                catch (Exception ex)
                {
                    MobileTcpDebugLoginService.LogStatic("login init checkpoint complete failed: " + ex.Message);
                    ClearIncompleteUnlocked();
                }
            }
        }

        /// <summary>
        /// This overload takes no parameters. It only drops the incomplete marker and writes no
        /// completed marker.
        /// </summary>
        public static void MarkCompleted()
            => ClearIncomplete();

        public static void Clear()
            => ClearIncomplete();

        public static void ClearIncomplete()
        {
            lock (Gate)
            {
                ClearIncompleteUnlocked();
            }
        }

        public static void ClearCompleted(string accountUid)
        {
            if (string.IsNullOrWhiteSpace(accountUid))
            {
                return;
            }

            lock (Gate)
            {
                ClearCompletedUnlocked(accountUid);
            }
        }

        /// <summary>清掉不完整标记及该账号的完成标记。</summary>
        public static void ClearAllForAccount(string accountUid)
        {
            // Also called with a null uid after recovery. In that case only the incomplete marker
            // is removed.
            lock (Gate)
            {
                ClearIncompleteUnlocked();
                if (!string.IsNullOrWhiteSpace(accountUid))
                {
                    ClearCompletedUnlocked(accountUid);
                }
            }
        }

        /// <summary>
        /// 启动时检测：残留不完整标记 = 上次 init 中途崩溃/闪退 → 清本地数据与已保存的登录会话，
        /// 清理成功后清除标记，否则保留标记待下次启动重试。
        /// 返回 true 表示检测到异常并执行了清理。
        /// </summary>
        public static bool TryRecoverIncompleteInit()
        {
            if (!HasIncompleteInit())
            {
                return false;
            }

            // Without a readable uid, no single account's data can be targeted, so the whole local
            // data set is wiped instead.
            string? uid = TryReadAccountUid();
            MobileTcpDebugLoginService.LogStatic(
                "login init incomplete detected, wiping local data for re-init uid=" + (string.IsNullOrWhiteSpace(uid) ? "-" : AndroidDbPaths.ShortHash(uid)) + ".");

            bool wiped = false;
            try
            {
                if (!string.IsNullOrWhiteSpace(uid))
                {
                    // A per-account wipe that returns without throwing counts as success. If it
                    // throws, a full wipe is tried as a fallback, and that result alone decides.
                    LocalDbWipeHelper.WipeOnLogout(uid);
                    wiped = true;
                }
                else
                {
                    wiped = LocalDbWipeHelper.WipeAllLocalData();
                }
            }
            catch (Exception ex)
            {
                MobileTcpDebugLoginService.LogStatic("login init recover wipe failed: " + ex.Message);
                try
                {
                    wiped = LocalDbWipeHelper.WipeAllLocalData();
                }
                catch (Exception ex2)
                {
                    MobileTcpDebugLoginService.LogStatic("login init recover wipe-all failed: " + ex2.Message);
                    wiped = false;
                }
            }
            try
            {
                // The persisted login session is cleared whatever the wipe outcome, and any error
                // from clearing it is ignored.
                AppPersistedLoginSession.Clear();
            }
            catch
            {
                // ignore
            }

            // Markers are removed only after a successful wipe. Otherwise the incomplete marker
            // stays and this recovery runs again on the next launch. True is returned either way,
            // because the crash was detected.
            if (wiped)
            {
                ClearAllForAccount(uid);
            }
            else
            {
                MobileTcpDebugLoginService.LogStatic(
                    "login init recover wipe unsuccessful; keeping incomplete flag for next launch.");
            }

            return true;
        }

        private static void ClearIncompleteUnlocked()
        {
            try
            {
                if (File.Exists(IncompleteMarkerPath))
                {
                    File.Delete(IncompleteMarkerPath);
                }
            }
            catch
            {
                // ignore
            }
        }

        private static void ClearCompletedUnlocked(string accountUid)
        {
            try
            {
                string path = CompletedMarkerPath(accountUid);
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
                // ignore
            }
        }
    }
}
