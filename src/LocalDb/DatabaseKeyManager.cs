/*
 * Keeps the passphrase for the signed-in account's SQLCipher database in a static cache guarded by
 * InitGate, and hands out copies through BorrowPassphrase. Initialize reads a per-account key
 * file, or creates a random passphrase and saves it. Each key file starts with a six-character
 * ASCII prefix. One prefix is followed by a ProtectedData blob for the current user; the other
 * marks data sealed by AppLockCrypto with a key borrowed from AppLockVault. If no key can be read
 * but a database file exists, the key from the older HMAC derivation is used to rekey that
 * database to the new random key; if the rekey fails, the database files are deleted. Clear drops
 * the cache and the warm-up task, and the remaining public methods rewrap or delete the key files
 * in the app data directory.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using PigeonChat.Infrastructure;
using PigeonChat.MobileTcp;

namespace PigeonChat.LocalDb
{
    /// <summary>
    /// All state is static, so one passphrase is cached per process at a time, for whichever
    /// account initialized last after a Clear.
    /// </summary>
    public static class DatabaseKeyManager
    {
        /// <summary>
        /// Both prefixes are six characters long, and the loaders compare the first
        /// KeyFileMagicDpapi.Length bytes against each one, so the two must keep equal lengths.
        /// </summary>
        private const string KeyFileMagicDpapi = "PCDBK1";
        private const string KeyFileMagicDpk = "PCDBK2";
        /// <summary>
        /// Length of new random passphrases; the legacy derivation below produces 32 characters
        /// instead.
        /// </summary>
        private const int PassphraseLength = 48;
        private const string KeyFilePrefix = "pigeonchat_dbkey_";
        private const string KeyFileSuffix = ".bin";
        /// <summary>
        /// Holds 90 characters, 26 lowercase, 26 uppercase, 10 digits and 28 specials, indexed by a
        /// byte modulo 90; for example, byte 200 gives 200 % 90 = 20, which is 'u'. The legacy
        /// derivation indexes this same table, so changing it changes every legacy key and existing
        /// databases would no longer rekey.
        /// </summary>
        private static readonly char[] Charset = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789!@#$%^&*()_-+=[]{}|:;<>,.?/~".ToCharArray();
        /// <summary>
        /// These four pools are used only by ReplaceWithCategory, to force a character class the
        /// passphrase lacks.
        /// </summary>
        private static readonly char[] LowerPool = "abcdefghijklmnopqrstuvwxyz".ToCharArray();
        private static readonly char[] UpperPool = "ABCDEFGHIJKLMNOPQRSTUVWXYZ".ToCharArray();
        private static readonly char[] DigitPool = "0123456789".ToCharArray();
        private static readonly char[] SpecialPool = "!@#$%^&*()_-+=[]{}|:;<>,.?/~".ToCharArray();

        /// <summary>
        /// Null until Initialize succeeds and again after Clear. BorrowPassphrase returns clones,
        /// so callers can wipe their copy without touching this array.
        /// </summary>
        private static char[] _passphraseCache;
        /// <summary>
        /// InitGate guards _passphraseCache and _initializeTask. KeyFileGate serializes loading or
        /// creating the key file, so a second concurrent Initialize finds the file the first one
        /// saved instead of rekeying again.
        /// </summary>
        private static readonly object InitGate = new object();
        private static readonly object KeyFileGate = new object();
        /// <summary>
        /// The warm-up task from EnsureInitializedAsync. It is shared while it is running or has
        /// succeeded, and Clear resets it.
        /// </summary>
        private static Task _initializeTask;

        public static void Initialize(string userId, string publicKey)
        {
            // Both arguments are checked before the cache, so blank input throws even when a key
            // is already cached.
            if (string.IsNullOrWhiteSpace(userId))
            {
                throw new ArgumentException("userId 不能为空", nameof(userId));
            }

            if (string.IsNullOrWhiteSpace(publicKey))
            {
                throw new ArgumentException("publicKey 不能为空", nameof(publicKey));
            }

            // Fast path: once a key is cached, later calls return without touching files, even for
            // a different userId.
            lock (InitGate)
            {
                if (_passphraseCache != null)
                {
                    return;
                }
            }

            // The trimmed id is used for the key file and the database path, while publicKey is
            // passed on untrimmed to the legacy derivation.
            var accountUid = userId.Trim();
            char[] generated;
            char[] loaded;
            // File I/O and a possible rekey run outside InitGate, so IsInitialized and
            // BorrowPassphrase are not held up by disk work.
            lock (KeyFileGate)
            {
                // An InvalidOperationException from a locked app lock escapes here, and the cache
                // stays null.
                if (TryLoadProtectedPassphrase(accountUid, out loaded) && loaded != null)
                {
                    generated = loaded;
                }
                else
                {
                    generated = CreateAndPersistPassphrase(accountUid, publicKey);
                }
            }

            // Another thread may have filled the cache while this one was doing file work; its key
            // is kept and the freshly loaded copy is zeroed.
            lock (InitGate)
            {
                if (_passphraseCache != null)
                {
                    Wipe(generated);
                    return;
                }

                Wipe(_passphraseCache);
                _passphraseCache = generated;
            }
        }

        /// <summary>
        /// 在后台预热数据库密钥，避免登录后首次读取会话时同步阻塞 UI 线程。
        /// </summary>
        public static Task EnsureInitializedAsync(string userId, string publicKey)
        {
            // Cheap check before taking the lock; the lock below repeats it because the state can
            // change in between.
            if (IsInitialized)
            {
                return Task.CompletedTask;
            }

            lock (InitGate)
            {
                if (_passphraseCache != null)
                {
                    return Task.CompletedTask;
                }

                // A faulted or canceled task is replaced, so a later call retries Initialize
                // instead of returning the same failure forever.
                if (_initializeTask != null && !_initializeTask.IsFaulted && !_initializeTask.IsCanceled)
                {
                    return _initializeTask;
                }

                // An exception from Initialize faults the returned task. The media warm-up and the
                // two database opens are best-effort, and their errors are swallowed so that a
                // cached key is not lost because of them.
                _initializeTask = Task.Run(delegate
                {
                    Initialize(userId, publicKey);
                    try
                    {
                        LocalMediaCrypto.WarmUp();
                    }
                    catch
                    {
                    }

                    try
                    {
                        // Each connection is disposed at once; only the act of opening it is
                        // wanted.
                        using (LocalDbContext.Open(userId))
                        {
                        }

                        using (LocalDbContext.OpenReadOnly(userId))
                        {
                        }
                    }
                    catch
                    {
                    }
                });

                return _initializeTask;
            }
        }

        public static bool IsInitialized
        {
            get
            {
                lock (InitGate)
                {
                    return _passphraseCache != null;
                }
            }
        }

        /// <summary>
        /// Throws before Initialize succeeds or after Clear. The caller owns the returned clone and
        /// can zero it with Wipe when done.
        /// </summary>
        public static char[] BorrowPassphrase()
        {
            lock (InitGate)
            {
                if (_passphraseCache == null)
                {
                    throw new InvalidOperationException("数据库密钥尚未初始化，请在登录成功后调用 Initialize");
                }

                return (char[])_passphraseCache.Clone();
            }
        }

        /// <summary>
        /// Pooled read connections are cleared first; then the cached key is zeroed and the task
        /// forgotten, so the next EnsureInitializedAsync starts over.
        /// </summary>
        public static void Clear()
        {
            LocalDbReadPool.Clear();
            lock (InitGate)
            {
                Wipe(_passphraseCache);
                _passphraseCache = null;
                _initializeTask = null;
            }
        }

        /// <summary>
        /// Zeroes the given array in place and ignores null; copies made elsewhere, such as
        /// strings, are not affected.
        /// </summary>
        public static void Wipe(char[] data)
        {
            if (data != null)
            {
                Array.Fill(data, '\0');
            }
        }

        public static string ResolveKeyFilePath(string accountUid)
        {
            // Blank ids map to the fixed name "anon". Other ids are trimmed before hashing, so "
            // u1 " and "u1" resolve to the same pigeonchat_dbkey_<hash>.bin file.
            var hash = string.IsNullOrWhiteSpace(accountUid) ? "anon" : AndroidDbPaths.ShortHash(accountUid.Trim());
            return Path.Combine(AndroidDbPaths.GetAppDataDirectory(), KeyFilePrefix + hash + KeyFileSuffix);
        }

        /// <summary>
        /// 删除某账号的 DB 密钥文件。
        /// </summary>
        public static bool DeleteKeyFile(string accountUid)
        {
            // Returns true only when a file existed and was deleted; a missing file or a logged
            // exception gives false.
            try
            {
                var path = ResolveKeyFilePath(accountUid);
                if (!File.Exists(path))
                {
                    return false;
                }

                File.Delete(path);
                return true;
            }
            catch (Exception ex)
            {
                MobileTcpDebugLoginService.LogStatic("db key file delete failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// 删除所有 PigeonChat 账户的 DB 密钥文件（不论账户 ID）。
        /// </summary>
        public static int DeleteAllKeyFiles()
        {
            // Counts only files actually deleted. A failing file is skipped, and a directory error
            // returns the count reached so far.
            var deleted = 0;
            try
            {
                var dir = AndroidDbPaths.GetAppDataDirectory();
                if (!Directory.Exists(dir))
                {
                    return 0;
                }

                // The pattern matches every file with the key-file prefix and suffix, whatever
                // account hash sits between them.
                var files = Directory.GetFiles(dir, KeyFilePrefix + "*" + KeyFileSuffix);
                foreach (var f in files)
                {
                    try
                    {
                        File.Delete(f);
                        deleted++;
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            return deleted;
        }

        private static char[] CreateAndPersistPassphrase(string accountUid, string publicKey)
        {
            // The random key is created first. It is saved in both the migration case and the
            // fresh case; it differs only in whether an existing database is rekeyed to it.
            var random = GenerateRandomPassphrase();

            var dbPath = AndroidDbPaths.ResolveDbPath(accountUid);
            // With no database file there is nothing to migrate, so the code skips to saving the
            // new key.
            if (File.Exists(dbPath))
            {
                // Uses the same trimmed accountUid as the key file; the legacy derivation must get
                // exactly the inputs the older scheme used.
                var legacy = DeriveLegacyAndroidPassphrase(accountUid, publicKey);
                try
                {
                    if (TryRekeyDatabase(dbPath, legacy, random))
                    {
                        try
                        {
                            SaveProtectedPassphrase(accountUid, random);
                        }
                        catch
                        {
                            // The database goes back to the legacy key, so it still matches the key
                            // that the next login derives.
                            TryRekeyDatabase(dbPath, random, legacy);
                            // Rethrown after the rollback attempt, so Initialize fails and leaves
                            // the cache empty.
                            throw;
                        }

                        MobileTcpDebugLoginService.LogStatic(
                            "sqlcipher rekey migrated account=" + AndroidDbPaths.ShortHash(accountUid) + ".");
                        return random;
                    }
                    else
                    {
                        MobileTcpDebugLoginService.LogStatic(
                            "sqlcipher rekey failed; wiping local db for account=" + AndroidDbPaths.ShortHash(accountUid) + ".");
                        // The legacy key did not open or rekey the database. The database and its
                        // -wal and -shm files are removed, and the random key is saved below for
                        // whatever database is created at that path.
                        TryDeleteSqliteFiles(dbPath);
                    }
                }
                finally
                {
                    // The legacy key is zeroed on every path, including rethrow.
                    Wipe(legacy);
                }
            }

            SaveProtectedPassphrase(accountUid, random);
            return random;
        }

        private static bool TryLoadProtectedPassphrase(string accountUid, out char[] passphrase)
        {
            passphrase = null;
            var path = ResolveKeyFilePath(accountUid);
            if (!File.Exists(path))
            {
                return false;
            }

            try
            {
                var fileBytes = File.ReadAllBytes(path);
                // A valid file needs the full prefix plus at least one payload byte.
                if (fileBytes.Length < KeyFileMagicDpapi.Length + 1)
                {
                    return false;
                }

                var prefix = Encoding.ASCII.GetString(fileBytes, 0, KeyFileMagicDpapi.Length);

                if (string.Equals(prefix, KeyFileMagicDpk, StringComparison.Ordinal))
                {
                    // A DPK-protected file needs the app lock unlocked. Otherwise BorrowDpkOrThrow
                    // throws, and the error reaches the caller with the key file kept.
                    using (var dpk = BorrowDpkOrThrow())
                    {
                        // A failed open returns false and keeps the file. Initialize then goes to
                        // CreateAndPersistPassphrase, which overwrites this file with a new key.
                        if (!AppLockCrypto.TryOpenWithMagic(KeyFileMagicDpk, dpk.Value, fileBytes, out var plain))
                        {
                            return false;
                        }

                        try
                        {
                            return ApplyPlaintextPassphrase(plain, out passphrase);
                        }
                        finally
                        {
                            // The decrypted bytes are zeroed whether or not they hold an
                            // acceptable passphrase.
                            CryptographicOperations.ZeroMemory(plain);
                        }
                    }
                }

                if (string.Equals(prefix, KeyFileMagicDpapi, StringComparison.Ordinal))
                {
                    // Everything after the prefix is the ProtectedData blob. Unprotect throws on
                    // bad data, which leads to the delete-and-recreate handler below.
                    var inner = new byte[fileBytes.Length - KeyFileMagicDpapi.Length];
                    Buffer.BlockCopy(fileBytes, KeyFileMagicDpapi.Length, inner, 0, inner.Length);
                    var plainDpapi = System.Security.Cryptography.ProtectedData.Unprotect(
                        inner,
                        AppLocalCryptoEntropy.Shared,
                        DataProtectionScope.CurrentUser);
                    try
                    {
                        return ApplyPlaintextPassphrase(plainDpapi, out passphrase);
                    }
                    finally
                    {
                        CryptographicOperations.ZeroMemory(plainDpapi);
                    }
                }

                // An unknown prefix returns false without deleting; the file is overwritten when
                // Initialize saves a new key.
                return false;
            }
            catch (InvalidOperationException)
            {
                // Rethrown before the general handler, so the file delete below never runs for a
                // locked app lock.
                throw;
            }
            catch (Exception ex)
            {
                // Any other load failure deletes the key file, so Initialize then creates a new key. For
                // an existing database that goes through the rekey path with the legacy key.
                MobileTcpDebugLoginService.LogStatic("db key file load failed: " + ex.Message);
                try
                {
                    File.Delete(path);
                }
                catch
                {
                }

                return false;
            }
        }

        private static void SaveProtectedPassphrase(string accountUid, char[] passphrase)
        {
            var path = ResolveKeyFilePath(accountUid);
            // Creates the app data directory on first use; File.WriteAllBytes does not create
            // missing folders.
            Directory.CreateDirectory(Path.GetDirectoryName(path));

            // The UTF-8 bytes of the passphrase are zeroed in the finally block, whichever branch
            // seals them.
            var plain = Encoding.UTF8.GetBytes(passphrase);
            try
            {
                byte[] fileBytes;
                // DPK protection is chosen only when app lock is enabled and the vault holds a
                // DPK. BorrowDpkOrThrow can still throw if that DPK is not unlocked right now, and
                // the save then fails.
                if (AppLockSettings.Enabled && AppLockVault.HasDpk)
                {
                    using (var dpk = BorrowDpkOrThrow())
                    {
                        fileBytes = AppLockCrypto.SealWithMagic(KeyFileMagicDpk, dpk.Value, plain);
                    }
                }
                else
                {
                    var sealed_ = System.Security.Cryptography.ProtectedData.Protect(
                        plain,
                        AppLocalCryptoEntropy.Shared,
                        DataProtectionScope.CurrentUser);
                    // File layout: the ASCII prefix followed directly by the blob, which is the
                    // layout TryLoadProtectedPassphrase strips.
                    fileBytes = new byte[KeyFileMagicDpapi.Length + sealed_.Length];
                    Encoding.ASCII.GetBytes(KeyFileMagicDpapi, 0, KeyFileMagicDpapi.Length, fileBytes, 0);
                    Buffer.BlockCopy(sealed_, 0, fileBytes, KeyFileMagicDpapi.Length, sealed_.Length);
                }

                // Replaces any existing key file at this path.
                File.WriteAllBytes(path, fileBytes);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(plain);
            }
        }

        /// <summary>
        /// 使用当前保护方式重写所有已有 DB key 文件。
        /// <para>应用锁可用时可以把现有 DPAPI key 文件迁移到应用锁 DPK 保护。</para>
        /// </summary>
        public static void RewrapAllKeyFilesForCurrentProtection()
        {
            // For each key file, the passphrase is read with whatever protection the file has and
            // written back with the protection chosen now. Files that cannot be read are left as
            // they are, and errors are only logged.
            try
            {
                var dir = AndroidDbPaths.GetAppDataDirectory();
                if (!Directory.Exists(dir))
                {
                    return;
                }

                var files = Directory.GetFiles(dir, KeyFilePrefix + "*" + KeyFileSuffix);
                foreach (var f in files)
                {
                    try
                    {
                        // Here a locked DPK, a bad blob or an unknown prefix simply skips the
                        // file; unlike the login path, nothing is deleted.
                        if (!TryLoadPassphraseFromPath(f, out var passphrase) || passphrase == null)
                        {
                            continue;
                        }

                        try
                        {
                            SavePassphraseToPath(f, passphrase);
                        }
                        finally
                        {
                            // The passphrase is zeroed even if the rewrite throws.
                            Wipe(passphrase);
                        }
                    }
                    catch (Exception ex)
                    {
                        MobileTcpDebugLoginService.LogStatic("db key rewrap failed: " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                MobileTcpDebugLoginService.LogStatic("db key rewrap scan failed: " + ex.Message);
            }
        }

        private static bool TryLoadPassphraseFromPath(string path, out char[] passphrase)
        {
            // Same parsing as TryLoadProtectedPassphrase, but every exception, including a locked
            // app lock, yields false, and the file is never deleted.
            passphrase = null;
            if (!File.Exists(path))
            {
                return false;
            }

            try
            {
                var fileBytes = File.ReadAllBytes(path);
                if (fileBytes.Length < KeyFileMagicDpapi.Length + 1)
                {
                    return false;
                }

                var prefix = Encoding.ASCII.GetString(fileBytes, 0, KeyFileMagicDpapi.Length);

                if (string.Equals(prefix, KeyFileMagicDpk, StringComparison.Ordinal))
                {
                    using (var dpk = BorrowDpkOrThrow())
                    {
                        if (!AppLockCrypto.TryOpenWithMagic(KeyFileMagicDpk, dpk.Value, fileBytes, out var plain))
                        {
                            return false;
                        }

                        try
                        {
                            return ApplyPlaintextPassphrase(plain, out passphrase);
                        }
                        finally
                        {
                            CryptographicOperations.ZeroMemory(plain);
                        }
                    }
                }

                if (string.Equals(prefix, KeyFileMagicDpapi, StringComparison.Ordinal))
                {
                    var inner = new byte[fileBytes.Length - KeyFileMagicDpapi.Length];
                    Buffer.BlockCopy(fileBytes, KeyFileMagicDpapi.Length, inner, 0, inner.Length);
                    var plainDpapi = System.Security.Cryptography.ProtectedData.Unprotect(
                        inner,
                        AppLocalCryptoEntropy.Shared,
                        DataProtectionScope.CurrentUser);
                    try
                    {
                        return ApplyPlaintextPassphrase(plainDpapi, out passphrase);
                    }
                    finally
                    {
                        CryptographicOperations.ZeroMemory(plainDpapi);
                    }
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        private static bool ApplyPlaintextPassphrase(byte[] plain, out char[] passphrase)
        {
            passphrase = null;
            // The decoded text must be non-blank and at least 16 characters; shorter content is
            // treated as unreadable. For example, a 48-character key passes.
            var text = Encoding.UTF8.GetString(plain);
            if (string.IsNullOrWhiteSpace(text) || text.Length < 16)
            {
                return false;
            }

            passphrase = text.ToCharArray();
            return true;
        }

        private static void SavePassphraseToPath(string path, char[] passphrase)
        {
            // Same sealing rules as SaveProtectedPassphrase, but writes to an explicit path
            // instead of resolving one from an account id.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var plain = Encoding.UTF8.GetBytes(passphrase);
            try
            {
                byte[] fileBytes;
                if (AppLockSettings.Enabled && AppLockVault.HasDpk)
                {
                    using (var dpk = BorrowDpkOrThrow())
                    {
                        fileBytes = AppLockCrypto.SealWithMagic(KeyFileMagicDpk, dpk.Value, plain);
                    }
                }
                else
                {
                    var sealed_ = System.Security.Cryptography.ProtectedData.Protect(
                        plain,
                        AppLocalCryptoEntropy.Shared,
                        DataProtectionScope.CurrentUser);
                    fileBytes = new byte[KeyFileMagicDpapi.Length + sealed_.Length];
                    Encoding.ASCII.GetBytes(KeyFileMagicDpapi, 0, KeyFileMagicDpapi.Length, fileBytes, 0);
                    Buffer.BlockCopy(sealed_, 0, fileBytes, KeyFileMagicDpapi.Length, sealed_.Length);
                }

                File.WriteAllBytes(path, fileBytes);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(plain);
            }
        }

        private static DpkLease BorrowDpkOrThrow()
        {
            // A null result from BorrowDpk means the vault is not unlocked; it is turned into
            // InvalidOperationException, which the login path rethrows.
            var dpk = AppLockVault.BorrowDpk();
            if (dpk == null)
            {
                throw new InvalidOperationException("App lock DPK is not unlocked.");
            }

            return new DpkLease(dpk);
        }

        /// <summary>
        /// Zeroes the array it was given on Dispose. Every use here is inside a using block, so the
        /// DPK bytes are cleared after each seal or open.
        /// </summary>
        private sealed class DpkLease : IDisposable
        {
            public DpkLease(byte[] value)
            {
                Value = value;
            }

            public byte[] Value { get; }

            public void Dispose()
            {
                CryptographicOperations.ZeroMemory(Value);
            }
        }

        private static char[] GenerateRandomPassphrase()
        {
            var passphrase = new char[PassphraseLength];
            var buf = new byte[PassphraseLength];
            // Each of the 48 random bytes picks one Charset entry by modulo, as in the Charset
            // example.
            RandomNumberGenerator.Fill(buf);
            for (var i = 0; i < PassphraseLength; i++)
            {
                passphrase[i] = Charset[buf[i] % Charset.Length];
            }

            // The random bytes are zeroed once they have been mapped to characters.
            CryptographicOperations.ZeroMemory(buf);

            // 确保包含小写/大写/数字/特殊字符
            EnforceCategoriesRandom(passphrase);
            return passphrase;
        }

        private static void EnforceCategoriesRandom(char[] passphrase)
        {
            // Classification uses char.IsLower, IsUpper and IsDigit, and anything else counts as
            // special; every Charset entry falls into one of the four.
            var hasLower = false;
            var hasUpper = false;
            var hasDigit = false;
            var hasSpecial = false;
            foreach (var ch in passphrase)
            {
                if (char.IsLower(ch))
                {
                    hasLower = true;
                }
                else if (char.IsUpper(ch))
                {
                    hasUpper = true;
                }
                else if (char.IsDigit(ch))
                {
                    hasDigit = true;
                }
                else
                {
                    hasSpecial = true;
                }
            }

            // Eight fresh random bytes choose where to write and which pool character to use for
            // each missing class.
            var seed = new byte[8];
            RandomNumberGenerator.Fill(seed);
            var cursor = 0;
            // The cursor advances after each replacement so each one reads different seed bytes.
            // For example, with lowercase and digits missing, lowercase uses cursor 0 (position
            // seed[0] % 48, character seed[3] % 26) and digits use cursor 1 (position seed[1] %
            // 48, character seed[4] % 10).
            if (!hasLower) ReplaceWithCategory(passphrase, seed, cursor++, LowerPool);
            if (!hasUpper) ReplaceWithCategory(passphrase, seed, cursor++, UpperPool);
            if (!hasDigit) ReplaceWithCategory(passphrase, seed, cursor++, DigitPool);
            if (!hasSpecial) ReplaceWithCategory(passphrase, seed, cursor, SpecialPool);
            CryptographicOperations.ZeroMemory(seed);
        }

        private static void ReplaceWithCategory(char[] passphrase, byte[] seed, int cursor, char[] pool)
        {
            // Empty inputs leave the passphrase unchanged, which keeps the modulo operations below
            // from dividing by zero.
            if (seed.Length == 0 || pool.Length == 0 || passphrase.Length == 0) return;
            // The position comes from seed[cursor] and the pool index from seed[cursor + 3], both
            // wrapping around the seed length.
            var pos = seed[cursor % seed.Length] % passphrase.Length;
            var pick = seed[(cursor + 3) % seed.Length] % pool.Length;
            passphrase[pos] = pool[pick];
        }

        // ---------------- 旧版 Android 密钥派生（用于 rekey 迁移旧 DB） ----------------

        private static char[] DeriveLegacyAndroidPassphrase(string userId, string publicKey)
        {
            // Deterministic: the HMAC key is the UTF-8 userId and the message is built from
            // publicKey. It must reproduce the older scheme exactly; any change gives a different
            // key, and the database would fail to rekey and be deleted.
            using (var hmacKey = new HMACSHA256(Encoding.UTF8.GetBytes(userId)))
            {
                // 128 bytes are derived, but only 32 are read, so the wrap of the cursor below is
                // never reached.
                var material = DeriveMaterial(hmacKey, publicKey, 128);
                var generated = new char[32];
                var cursor = 0;
                for (var i = 0; i < 32; i++)
                {
                    generated[i] = Charset[material[cursor++] % Charset.Length];
                    if (cursor >= material.Length)
                    {
                        cursor = 0;
                    }
                }

                EnforceCategoriesLegacy(generated, hmacKey, publicKey);
                CryptographicOperations.ZeroMemory(material);
                return generated;
            }
        }

        private static byte[] DeriveMaterial(HMACSHA256 hmacKey, string publicKey, int capacity)
        {
            // The output is filled with HMAC-SHA256 blocks of publicKey + "#" + counter. For a
            // capacity of 128, counters 0 to 3 each give a full 32-byte block.
            var output = new byte[capacity];
            var offset = 0;
            var counter = 0;
            while (offset < capacity)
            {
                var input = Encoding.UTF8.GetBytes(publicKey + "#" + counter);
                var block = hmacKey.ComputeHash(input);
                // Take clips the final block when capacity is not a multiple of 32.
                var take = Math.Min(block.Length, capacity - offset);
                Buffer.BlockCopy(block, 0, output, offset, take);
                offset += take;
                counter++;
            }

            return output;
        }

        private static void EnforceCategoriesLegacy(char[] passphrase, HMACSHA256 hmacKey, string publicKey)
        {
            var hasLower = false;
            var hasUpper = false;
            var hasDigit = false;
            var hasSpecial = false;
            foreach (var ch in passphrase)
            {
                if (char.IsLower(ch))
                {
                    hasLower = true;
                }
                else if (char.IsUpper(ch))
                {
                    hasUpper = true;
                }
                else if (char.IsDigit(ch))
                {
                    hasDigit = true;
                }
                else
                {
                    hasSpecial = true;
                }
            }

            // Unlike the random variant, this one returns early, because the extra HMAC below is
            // needed only when a class is missing.
            if (hasLower && hasUpper && hasDigit && hasSpecial)
            {
                return;
            }

            // The HMAC of publicKey + "|categories" gives 32 deterministic bytes in place of the
            // random seed, so the same inputs always yield the same fixed key.
            var extra = hmacKey.ComputeHash(Encoding.UTF8.GetBytes(publicKey + "|categories"));
            var cursor = 0;
            if (!hasLower) ReplaceWithCategory(passphrase, extra, cursor++, LowerPool);
            if (!hasUpper) ReplaceWithCategory(passphrase, extra, cursor++, UpperPool);
            if (!hasDigit) ReplaceWithCategory(passphrase, extra, cursor++, DigitPool);
            if (!hasSpecial) ReplaceWithCategory(passphrase, extra, cursor, SpecialPool);
        }

        // ---------------------- SQLCipher rekey ----------------------

        private static bool TryRekeyDatabase(string dbPath, char[] oldPassphrase, char[] newPassphrase)
        {
            // Both byte arrays are zeroed in the finally block, including after an early return or
            // an exception.
            byte[] oldBytes = null;
            byte[] newBytes = null;
            try
            {
                // ReadWrite mode opens only an existing file and does not create a new one.
                var csb = new SqliteConnectionStringBuilder
                {
                    DataSource = dbPath,
                    Mode = SqliteOpenMode.ReadWrite
                };
                using (var conn = new SqliteConnection(csb.ToString()))
                {
                    conn.Open();
                    oldBytes = Encoding.UTF8.GetBytes(oldPassphrase);
                    // sqlite3_key sets the key but does not check it; the probe query below is
                    // what fails on a wrong key.
                    var keyRc = SQLitePCL.raw.sqlite3_key(conn.Handle, oldBytes);
                    if (keyRc != SQLitePCL.raw.SQLITE_OK)
                    {
                        return false;
                    }

                    // 验证当前 key 是否正确（查询一次系统表）
                    using (var probe = conn.CreateCommand())
                    {
                        probe.CommandText = "SELECT count(*) FROM sqlite_master;";
                        // With a wrong key this throws, and the catch below returns false, which
                        // sends CreateAndPersistPassphrase to delete the database files.
                        probe.ExecuteScalar();
                    }

                    using (var checkpoint = conn.CreateCommand())
                    {
                        // Folds the write-ahead log into the main file before the rekey; a failure
                        // here is ignored, and the rekey still runs.
                        checkpoint.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
                        try
                        {
                            checkpoint.ExecuteNonQuery();
                        }
                        catch
                        {
                        }
                    }

                    newBytes = Encoding.UTF8.GetBytes(newPassphrase);
                    // Rewrites the database under the new key; a non-OK result code is logged and
                    // returns false.
                    var rekeyRc = SQLitePCL.raw.sqlite3_rekey(conn.Handle, newBytes);
                    if (rekeyRc != SQLitePCL.raw.SQLITE_OK)
                    {
                        MobileTcpDebugLoginService.LogStatic("sqlcipher sqlite3_rekey failed rc=" + rekeyRc);
                        return false;
                    }

                    return true;
                }
            }
            catch (Exception ex)
            {
                MobileTcpDebugLoginService.LogStatic("sqlcipher rekey open failed: " + ex.Message);
                return false;
            }
            finally
            {
                if (oldBytes != null) CryptographicOperations.ZeroMemory(oldBytes);
                if (newBytes != null) CryptographicOperations.ZeroMemory(newBytes);
            }
        }

        private static void TryDeleteSqliteFiles(string dbPath)
        {
            // The -wal and -shm files are removed along with the main file, so none of the old
            // database's side files remain at that path.
            TryDeleteFile(dbPath);
            TryDeleteFile(dbPath + "-wal");
            TryDeleteFile(dbPath + "-shm");
        }

        private static void TryDeleteFile(string path)
        {
            // Each delete is best-effort, and a failure is ignored.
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
    }
}
