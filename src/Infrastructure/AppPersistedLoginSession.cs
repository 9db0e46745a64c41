/*
 * Keeps one login session in an encrypted file under the user's local application data, so a later
 * launch can sign in without scanning again. Save and TrySaveFromCurrentSession write it,
 * TryRestore reads it back into MobileTcpDebugLoginSettings and resets the login services, and
 * Clear deletes it. Every file access holds Gate. While
 * AppQrLoginSettings.RequireQrLoginEveryLaunch is on, Save clears instead of writing, and
 * TrySaveFromCurrentSession, TryPeekRestorableSession and TryRestore do nothing.
 * RewrapForCurrentProtection re-encrypts the stored file with whichever protection currently
 * applies.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using PigeonChat.LocalDb;
using PigeonChat.MobileTcp;
using PigeonChat.Models;

namespace PigeonChat.Infrastructure;

/// <summary>
/// 应用级本地登录会话持久化。
///
/// 磁盘格式支持两代保护方式：
/// - <c>PCSESS2:</c> 应用 DPK（开启应用锁时使用）
/// - <c>PCSESS1:</c> DPAPI（未开启应用锁时使用）
/// 升级前的无前缀 JSON 或无附加熵的 DPAPI 数据也可以被读取，恢复成功后会以当前保护方式重新写入。
/// 开启每次启动扫码登录时永不持久化。
/// </summary>
public static class AppPersistedLoginSession
{
    private static readonly string StorePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PigeonChat",
        "app-login-session.json");

    /// <summary>
    /// Guards every read, write and delete of the session file. Monitor locks are reentrant, so
    /// TryRestore can call Clear while already holding it.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Stored text is one of these prefixes followed by Base64 ciphertext, and TryReadPayloadJson
    /// picks the decryption by ordinal prefix match.
    /// </summary>
    private const string ProtectedPrefixDpapi = "PCSESS1:";
    private const string ProtectedPrefixDpk = "PCSESS2:";

    /// <summary>
    /// A blank token or a null authedInfo is ignored and leaves any existing file untouched. Every
    /// exception, including a DPK that cannot be borrowed, is swallowed, so callers never see
    /// persistence errors.
    /// </summary>
    public static void Save(string grantedToken, JsonObject authedInfo)
    {
        if (AppQrLoginSettings.RequireQrLoginEveryLaunch)
        {
            // Clears rather than skipping, so a session saved earlier cannot be restored once
            // every-launch QR login is on.
            Clear();
            return;
        }

        if (string.IsNullOrWhiteSpace(grantedToken) || authedInfo == null)
        {
            return;
        }

        try
        {
            var payload = new SessionPayload
            {
                GrantedToken = grantedToken.Trim(),
                AuthedInfoJson = authedInfo.ToJsonString(),
            };
            var plainJson = JsonSerializer.Serialize(payload);
            // Encryption runs before Gate is taken, so the lock covers only the directory creation
            // and the write.
            var stored = ProtectToStorage(plainJson);

            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
                File.WriteAllText(StorePath, stored);
            }
        }
        catch
        {
            // ignore persistence failures
        }
    }

    /// <summary>
    /// Rebuilds authedInfo from the live MobileTcpDebugLoginSettings values and saves it.
    /// AppQrLoginSettings calls this when the every-launch setting is turned off. It saves nothing
    /// if the token or user id is blank.
    /// </summary>
    public static void TrySaveFromCurrentSession()
    {
        if (AppQrLoginSettings.RequireQrLoginEveryLaunch)
        {
            return;
        }

        var token = MobileTcpDebugLoginSettings.LoginToken;
        var uid = MobileTcpDebugLoginSettings.LoginUserId;
        if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(uid))
        {
            return;
        }

        // Both uid keys get the same value, so BuildUser finds the id under either name on
        // restore. Missing fields default to empty or "pc".
        var authedInfo = new JsonObject
        {
            ["user_uid"] = uid,
            ["uid"] = uid,
            ["public_key"] = MobileTcpDebugLoginSettings.PublicKey ?? string.Empty,
            ["private_key"] = MobileTcpDebugLoginSettings.PrivateKey ?? string.Empty,
            ["extra"] = MobileTcpDebugLoginSettings.Extra ?? "pc",
            ["devices"] = new JsonObject
            {
                ["http_token"] = token,
                ["deviceName"] = MobileTcpDebugLoginSettings.LoginDeviceName ?? "pc",
                ["sessionId"] = MobileTcpDebugLoginSettings.LoginSessionId ?? string.Empty,
                ["loginTime"] = MobileTcpDebugLoginSettings.FirstLoginTime,
            },
        };

        Save(token, authedInfo);
    }

    public static void Clear()
    {
        lock (Gate)
        {
            try
            {
                if (File.Exists(StorePath))
                {
                    File.Delete(StorePath);
                }
            }
            catch
            {
                // ignore
            }
        }
    }

    /// <summary>
    /// Checks only that a non-empty file exists, without decrypting it, so it can return true for a
    /// file that TryRestore later rejects.
    /// </summary>
    public static bool TryPeekRestorableSession()
    {
        AppQrLoginSettings.EnsureLoaded();
        if (AppQrLoginSettings.RequireQrLoginEveryLaunch)
        {
            return false;
        }

        lock (Gate)
        {
            try
            {
                return File.Exists(StorePath) && new FileInfo(StorePath).Length > 0;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Decrypts and parses the file under Gate, then applies it outside the lock. Every failure
    /// path deletes the file, so a bad session is tried once and then dropped. The returned user is
    /// a blank User unless the method returns true.
    /// </summary>
    public static bool TryRestore(out User user)
    {
        user = new User();
        AppQrLoginSettings.EnsureLoaded();
        if (AppQrLoginSettings.RequireQrLoginEveryLaunch)
        {
            return false;
        }

        SessionPayload? payload;
        // Set when the file held bare JSON or entropy-less DPAPI data, so a successful restore
        // saves it again in the current format.
        var needsRewrap = false;
        lock (Gate)
        {
            try
            {
                if (!File.Exists(StorePath))
                {
                    return false;
                }

                var stored = File.ReadAllText(StorePath);
                if (!TryReadPayloadJson(stored, out var json, out needsRewrap))
                {
                    // A false result covers unknown content, bad DPAPI data and a DPK file whose
                    // vault key is unavailable, and each of these deletes the file.
                    Clear();
                    return false;
                }

                payload = JsonSerializer.Deserialize<SessionPayload>(json);
            }
            catch
            {
                Clear();
                return false;
            }
        }

        if (payload == null || string.IsNullOrWhiteSpace(payload.GrantedToken) ||
            string.IsNullOrWhiteSpace(payload.AuthedInfoJson))
        {
            Clear();
            return false;
        }

        try
        {
            var authedInfo = AppJson.ParseObject(payload.AuthedInfoJson);
            MobileTcpDebugLoginSettings.ApplyAuthenticatedSession(payload.GrantedToken, authedInfo);

            // The applied settings decide success, not the payload. If the token or user id is
            // still blank afterwards, the file is deleted and the applied session invalidated.
            if (string.IsNullOrWhiteSpace(MobileTcpDebugLoginSettings.LoginToken) ||
                string.IsNullOrWhiteSpace(MobileTcpDebugLoginSettings.LoginUserId))
            {
                Clear();
                MobileTcpDebugLoginSettings.InvalidateAuthenticatedSession();
                return false;
            }

            ImPostLoginSyncService.Reset();
            ImLoginBootstrapNotifier.Reset();
            MobileTcpDebugLoginService.Instance.ResetForAuthenticatedSession();
            TryInitializeDatabaseKeyEarly();
            user = BuildUser(authedInfo);
            // Rewrapping goes through Save, which checks the QR setting again and swallows its own
            // errors.
            if (needsRewrap)
            {
                Save(payload.GrantedToken, authedInfo);
            }

            return true;
        }
        catch
        {
            // Exceptions from applying the session, the resets or BuildUser land here. The
            // invalidation is wrapped so that it cannot throw out of TryRestore.
            Clear();
            try
            {
                MobileTcpDebugLoginSettings.InvalidateAuthenticatedSession();
            }
            catch
            {
                // ignore
            }

            return false;
        }
    }

    /// <summary>
    /// 将磁盘上的会话重新写成与当前保护方式匹配的格式。
    /// 应用锁开启且 DPK 就绪时写 v2；否则写 DPAPI 格式。
    /// </summary>
    public static void RewrapForCurrentProtection()
    {
        lock (Gate)
        {
            try
            {
                if (!File.Exists(StorePath))
                {
                    return;
                }

                var stored = File.ReadAllText(StorePath);
                // Unlike TryRestore, unreadable content is left in place rather than deleted.
                if (!TryReadPayloadJson(stored, out var plainJson, out _))
                {
                    return;
                }

                // Rewrites even when the format already matches. Holding Gate across the read and
                // the write keeps Save from interleaving.
                File.WriteAllText(StorePath, ProtectToStorage(plainJson));
            }
            catch (Exception ex)
            {
                MobileTcpDebugLoginService.LogStatic($"session rewrap failed: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// DPK encryption is used only when the app lock is enabled and the vault holds a key.
    /// Otherwise DPAPI is used with the shared entropy, bound to the current Windows user.
    /// Plaintext bytes, and the borrowed key, are zeroed in both branches.
    /// </summary>
    private static string ProtectToStorage(string plainJson)
    {
        var plainBytes = Encoding.UTF8.GetBytes(plainJson);
        if (AppLockSettings.Enabled && AppLockVault.HasDpk)
        {
            // If HasDpk is true but the vault gives no key, this throws. Save swallows it and
            // writes nothing, while RewrapForCurrentProtection logs it.
            var dpk = AppLockVault.BorrowDpk()
                ?? throw new InvalidOperationException("App lock DPK is not unlocked.");
            try
            {
                var encrypted = AppLockCrypto.Encrypt(dpk, plainBytes);
                return ProtectedPrefixDpk + Convert.ToBase64String(encrypted);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(dpk);
                CryptographicOperations.ZeroMemory(plainBytes);
            }
        }

        try
        {
            var protectedBytes = ProtectedData.Protect(
                plainBytes,
                AppLocalCryptoEntropy.Shared,
                DataProtectionScope.CurrentUser);
            return ProtectedPrefixDpapi + Convert.ToBase64String(protectedBytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plainBytes);
        }
    }

    /// <summary>从磁盘内容解析出 JSON，兼容 v1（PCSESS1 / 裸 JSON 迁移）与 v2（PCSESS2）。</summary>
    private static bool TryReadPayloadJson(string stored, out string json, out bool needsRewrap)
    {
        json = string.Empty;
        needsRewrap = false;
        if (string.IsNullOrWhiteSpace(stored))
        {
            return false;
        }

        var trimmed = stored.Trim();

        // Prefixes are tried in the order v2, v1, then bare JSON, and anything else fails. Invalid
        // Base64 throws FormatException, which both callers catch.
        if (trimmed.StartsWith(ProtectedPrefixDpk, StringComparison.Ordinal))
        {
            var encrypted = Convert.FromBase64String(trimmed[ProtectedPrefixDpk.Length..]);
            // A vault that yields no key gives false, not an exception.
            var dpk = AppLockVault.BorrowDpk();
            if (dpk == null)
            {
                return false; // 应用锁未解锁
            }

            try
            {
                var decrypted = AppLockCrypto.Decrypt(dpk, encrypted);
                try
                {
                    json = Encoding.UTF8.GetString(decrypted);
                    return !string.IsNullOrWhiteSpace(json);
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(decrypted);
                }
            }
            finally
            {
                CryptographicOperations.ZeroMemory(dpk);
            }
        }

        if (trimmed.StartsWith(ProtectedPrefixDpapi, StringComparison.Ordinal))
        {
            var protectedBytes = Convert.FromBase64String(trimmed[ProtectedPrefixDpapi.Length..]);
            byte[] plainBytes;
            try
            {
                plainBytes = ProtectedData.Unprotect(
                    protectedBytes,
                    AppLocalCryptoEntropy.Shared,
                    DataProtectionScope.CurrentUser);
            }
            catch (CryptographicException)
            {
                // Data written without entropy fails the first attempt. The second attempt reads
                // it with none and marks it for rewrapping.
                try
                {
                    plainBytes = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
                    needsRewrap = true;
                }
                catch (CryptographicException)
                {
                    return false;
                }
            }

            json = Encoding.UTF8.GetString(plainBytes);
            return !string.IsNullOrWhiteSpace(json);
        }

        // Bare JSON is recognized only by a leading brace, and it is flagged so that a successful
        // restore saves it encrypted.
        if (trimmed.StartsWith('{'))
        {
            // 旧版未加密
            json = trimmed;
            needsRewrap = true;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Starts database key setup from the restored uid and public key without awaiting it. It is
    /// skipped when either value is blank.
    /// </summary>
    private static void TryInitializeDatabaseKeyEarly()
    {
        var loginUid = MobileTcpDebugLoginSettings.LoginUserId;
        var ecdhPublicKeyHex = MobileTcpDebugLoginSettings.PublicKey;
        if (string.IsNullOrWhiteSpace(loginUid) || string.IsNullOrWhiteSpace(ecdhPublicKeyHex))
        {
            return;
        }

        try
        {
            LocalDbService.EnsureDatabaseKeyInitializedAsync(loginUid, ecdhPublicKeyHex);
            MobileTcpDebugLoginService.LogStatic("startup db key init kicked off in TryRestore.");
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic($"startup db key init in TryRestore failed: {ex.Message}");
        }
    }

    /// <summary>
    /// The display name is the first non-null of nickname, what_s_up, uid, user_uid, then "User".
    /// The id string falls back from uid to user_uid to the login user id. Example: uid "10023"
    /// gives Id 10023 and Phone "10023". A non-numeric uid leaves Id at 0.
    /// </summary>
    private static User BuildUser(JsonObject authedInfo)
    {
        var displayName = authedInfo.GetString("nickname") ??
                          authedInfo.GetString("what_s_up") ??
                          authedInfo.GetString("uid") ??
                          authedInfo.GetString("user_uid") ??
                          "User";

        var uid = authedInfo.GetString("uid") ??
                  authedInfo.GetString("user_uid") ??
                  MobileTcpDebugLoginSettings.LoginUserId ??
                  string.Empty;

        _ = int.TryParse(uid, out var id);

        return new User
        {
            Id = id,
            Name = displayName,
            Phone = uid,
            Avatar = ImAvatarService.GetDefaultAvatar(displayName, uid, 80),
        };
    }

    /// <summary>
    /// Serialized shape inside the protected text: the token plus authedInfo kept as a JSON string,
    /// not a nested object.
    /// </summary>
    private sealed class SessionPayload
    {
        public string? GrantedToken { get; set; }
        public string? AuthedInfoJson { get; set; }
    }
}
