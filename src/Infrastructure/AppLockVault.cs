/*
 * Keeps a random data-protection key in memory and seals it on disk behind a Windows Hello
 * signature. EnableAsync creates the Hello credential and signs a fresh random challenge. It
 * derives a wrap key from that signature through AppLockCrypto, encrypts the key, and writes
 * header, challenge and ciphertext to the vault file. UnlockAsync reads the file, signs the stored
 * challenge with the opened credential, derives the wrap key the same way and decrypts. The
 * in-memory key lives in one static field guarded by Gate and is zeroed whenever it is replaced or
 * cleared. Enabling and disabling also switch AppLockSettings and move stored secrets between this
 * key and DPAPI.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using PigeonChat.MobileTcp;
using Windows.Security.Credentials;
using Windows.Security.Cryptography;

namespace PigeonChat.Infrastructure;

/// <summary>
/// Windows Hello (KeyCredential) wraps a random DPK stored in %APPDATA%\PigeonChat\app-lock-vault.bin.
/// DPK is kept in memory while unlocked.
/// </summary>
public static class AppLockVault
{
    /// <summary>
    /// Credential name used for create, open and both deletes; creation replaces any existing
    /// credential with this name.
    /// </summary>
    public const string CredentialName = "PigeonChat.AppLock";
    /// <summary>
    /// ASCII header written at the start of the vault and compared on read; its character count
    /// doubles as its byte count.
    /// </summary>
    private const string VaultMagic = "PCLK01";

    private static readonly string VaultPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "PigeonChat",
        "app-lock-vault.bin");

    private static readonly object Gate = new();
    /// <summary>
    /// Null means locked; it is only read or replaced while holding Gate.
    /// </summary>
    private static byte[]? _dpk;

    public static bool HasDpk
    {
        get
        {
            lock (Gate)
            {
                return _dpk != null;
            }
        }
    }

    public static bool VaultFileExists => File.Exists(VaultPath);

    /// <summary>
    /// Returns a copy, so the caller owns it and may zero it without touching the held key; null
    /// while locked.
    /// </summary>
    public static byte[]? BorrowDpk()
    {
        lock (Gate)
        {
            return _dpk == null ? null : (byte[])_dpk.Clone();
        }
    }

    public static void ClearDpkFromMemory()
    {
        lock (Gate)
        {
            if (_dpk != null)
            {
                CryptographicOperations.ZeroMemory(_dpk);
                _dpk = null;
            }
        }
    }

    /// <summary>
    /// Any exception from the platform check is logged and treated as unsupported.
    /// </summary>
    public static async Task<bool> IsHelloSupportedAsync()
    {
        try
        {
            return await KeyCredentialManager.IsSupportedAsync();
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic("app lock hello support check failed: " + ex.Message);
            return false;
        }
    }

    public static async Task EnableAsync()
    {
        if (!await IsHelloSupportedAsync().ConfigureAwait(true))
            throw new InvalidOperationException("Windows Hello is not available on this device.");

        var result = await KeyCredentialManager
            .RequestCreateAsync(CredentialName, KeyCredentialCreationOption.ReplaceExisting);
        if (result.Status != KeyCredentialStatus.Success || result.Credential == null)
            throw new InvalidOperationException("Windows Hello credential create failed: " + result.Status);

        // The challenge is stored in the clear in the vault file; the wrap key comes only from
        // Hello's signature over it.
        var challenge = RandomNumberGenerator.GetBytes(AppLockCrypto.ChallengeLength);
        var dpk = RandomNumberGenerator.GetBytes(AppLockCrypto.DpkLength);
        try
        {
            var signature = await SignAsync(result.Credential, challenge).ConfigureAwait(true);
            byte[] wrapKey;
            try
            {
                wrapKey = AppLockCrypto.DeriveWrapKey(signature);
            }
            finally
            {
                // The signature is zeroed as soon as the wrap key is derived, even if derivation
                // throws.
                CryptographicOperations.ZeroMemory(signature);
            }

            byte[] sealedDpk;
            try
            {
                sealedDpk = AppLockCrypto.Encrypt(wrapKey, dpk);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(wrapKey);
            }

            // The file is written before the key goes into memory and the setting is turned on, so
            // a failed write leaves the lock disabled.
            WriteVaultFile(challenge, sealedDpk);
            CryptographicOperations.ZeroMemory(sealedDpk);

            lock (Gate)
            {
                if (_dpk != null)
                    CryptographicOperations.ZeroMemory(_dpk);
                // Stored as a clone because the local array is zeroed in the outer finally.
                _dpk = (byte[])dpk.Clone();
            }

            AppLockSettings.SetEnabled(true);
            // Migration runs only after _dpk is set and the setting is enabled.
            AppLockMigration.MigrateSecretsToDpk();
            MobileTcpDebugLoginService.LogStatic("app lock enabled.");
        }
        finally
        {
            CryptographicOperations.ZeroMemory(challenge);
            CryptographicOperations.ZeroMemory(dpk);
        }
    }

    public static async Task DisableAsync()
    {
        // Disabling needs the key, so it may trigger a Hello prompt first.
        if (!HasDpk)
            await UnlockAsync().ConfigureAwait(true);

        if (!HasDpk)
            throw new InvalidOperationException("App lock unlock required before disable.");

        // Secrets move back to DPAPI while the key is still held; only then are the vault and key
        // removed.
        AppLockSettings.SetEnabled(false);
        AppLockMigration.MigrateSecretsToDpapi();
        DeleteVaultFile();
        ClearDpkFromMemory();

        try
        {
            // Credential removal failure is only logged, because local state is already disabled.
            await KeyCredentialManager.DeleteAsync(CredentialName);
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic("app lock credential delete failed: " + ex.Message);
        }

        MobileTcpDebugLoginService.LogStatic("app lock disabled.");
    }

    public static async Task UnlockAsync()
    {
        if (HasDpk)
            return;
        if (!File.Exists(VaultPath))
            throw new InvalidOperationException("App lock vault missing.");
        if (!await IsHelloSupportedAsync().ConfigureAwait(true))
            throw new InvalidOperationException("Windows Hello is not available on this device.");

        // Throws CryptographicException for a file that is too short or has the wrong header.
        var (challenge, sealedDpk) = ReadVaultFile();
        try
        {
            var open = await KeyCredentialManager.OpenAsync(CredentialName);
            if (open.Status != KeyCredentialStatus.Success || open.Credential == null)
                throw new InvalidOperationException("Windows Hello credential open failed: " + open.Status);

            var signature = await SignAsync(open.Credential, challenge).ConfigureAwait(true);
            byte[] wrapKey;
            try
            {
                wrapKey = AppLockCrypto.DeriveWrapKey(signature);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(signature);
            }

            byte[] dpk;
            try
            {
                dpk = AppLockCrypto.Decrypt(wrapKey, sealedDpk);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(wrapKey);
            }

            // A key of the wrong size is zeroed and rejected, so it never becomes the held key.
            if (dpk.Length != AppLockCrypto.DpkLength)
            {
                CryptographicOperations.ZeroMemory(dpk);
                throw new CryptographicException("invalid dpk length");
            }

            lock (Gate)
            {
                if (_dpk != null)
                    CryptographicOperations.ZeroMemory(_dpk);
                // Assigned without cloning because this method owns the freshly decrypted array.
                _dpk = dpk;
            }

            MobileTcpDebugLoginService.LogStatic("app lock unlocked.");
        }
        finally
        {
            // Vault copies are zeroed whether unlock succeeds or fails.
            CryptographicOperations.ZeroMemory(challenge);
            CryptographicOperations.ZeroMemory(sealedDpk);
        }
    }

    /// <summary>
    /// Does nothing when the lock is off or the key is already held; otherwise unlocks.
    /// </summary>
    public static async Task EnsureUnlockedIfEnabledAsync()
    {
        AppLockSettings.EnsureLoaded();
        if (!AppLockSettings.Enabled)
            return;
        if (HasDpk)
            return;
        await UnlockAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Clears memory, file, settings and credential without migrating secrets back.
    /// </summary>
    public static void WipeLocalLockState()
    {
        ClearDpkFromMemory();
        DeleteVaultFile();
        AppLockSettings.Reset();
        try
        {
            KeyCredentialManager.DeleteAsync(CredentialName);
        }
        catch
        {
            // ignored
        }
    }

    private static async Task<byte[]> SignAsync(KeyCredential credential, byte[] challenge)
    {
        var buffer = CryptographicBuffer.CreateFromByteArray(challenge);
        var result = await credential.RequestSignAsync(buffer);
        if (result.Status != KeyCredentialStatus.Success || result.Result == null)
            throw new InvalidOperationException("Windows Hello sign failed: " + result.Status);

        // The returned signature is a new managed array that callers zero after use.
        CryptographicBuffer.CopyToByteArray(result.Result, out var sig);
        return sig;
    }

    private static void WriteVaultFile(byte[] challenge, byte[] sealedDpk)
    {
        // Only the challenge length is checked; the sealed blob may have any length.
        if (challenge.Length != AppLockCrypto.ChallengeLength)
            throw new ArgumentException("challenge length", nameof(challenge));

        Directory.CreateDirectory(Path.GetDirectoryName(VaultPath)!);
        var magic = Encoding.ASCII.GetBytes(VaultMagic);
        // Layout: header bytes, then exactly ChallengeLength challenge bytes, then the sealed blob
        // to end of file.
        var file = new byte[magic.Length + challenge.Length + sealedDpk.Length];
        var o = 0;
        Buffer.BlockCopy(magic, 0, file, o, magic.Length);
        o += magic.Length;
        Buffer.BlockCopy(challenge, 0, file, o, challenge.Length);
        o += challenge.Length;
        Buffer.BlockCopy(sealedDpk, 0, file, o, sealedDpk.Length);
        File.WriteAllBytes(VaultPath, file);
    }

    private static (byte[] Challenge, byte[] SealedDpk) ReadVaultFile()
    {
        var file = File.ReadAllBytes(VaultPath);
        var magicLen = VaultMagic.Length;
        // Smallest accepted file: header, challenge, nonce, tag and at least one ciphertext byte.
        var minLen = magicLen + AppLockCrypto.ChallengeLength + AppLockCrypto.NonceLength + AppLockCrypto.TagLength + 1;
        if (file.Length < minLen)
            throw new CryptographicException("vault too short");

        var magic = Encoding.ASCII.GetString(file, 0, magicLen);
        if (!string.Equals(magic, VaultMagic, StringComparison.Ordinal))
            throw new CryptographicException("vault magic mismatch");

        var challenge = new byte[AppLockCrypto.ChallengeLength];
        Buffer.BlockCopy(file, magicLen, challenge, 0, challenge.Length);

        var offset = magicLen + challenge.Length;
        // The blob length is not stored; it is whatever remains after the header and challenge.
        var sealedLen = file.Length - offset;
        var sealedDpk = new byte[sealedLen];
        Buffer.BlockCopy(file, offset, sealedDpk, 0, sealedLen);
        return (challenge, sealedDpk);
    }

    /// <summary>
    /// Missing files and delete errors are both ignored.
    /// </summary>
    private static void DeleteVaultFile()
    {
        try
        {
            if (File.Exists(VaultPath))
                File.Delete(VaultPath);
        }
        catch
        {
            // ignored
        }
    }
}
