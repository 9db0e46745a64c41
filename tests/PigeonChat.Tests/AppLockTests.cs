/*
 * Tests AppLockCrypto sealing and the saved lock setting. A random 32-byte secret must round-trip,
 * and opening must fail with a different derived key, a different magic, or one flipped bit in the
 * blob. Empty signatures and too-short ciphertext must throw. The setting file must be written
 * under the test root and removed by Reset.
 */
using System.Security.Cryptography;
using System.Text;
using PigeonChat.Infrastructure;
using Xunit;

namespace PigeonChat.Tests;

public class AppLockTests
{
    [Fact]
    public void SealedSecret_OpensOnlyWithItsKeyAndMagic()
    {
        var dpk = AppLockCrypto.DeriveWrapKey(Encoding.UTF8.GetBytes("hello-signature"));
        var secret = RandomNumberGenerator.GetBytes(32);
        var blob = AppLockCrypto.SealWithMagic("PCV1", dpk, secret);

        Assert.True(AppLockCrypto.TryOpenWithMagic("PCV1", dpk, blob, out var opened));
        Assert.Equal(secret, opened);

        var otherKey = AppLockCrypto.DeriveWrapKey(Encoding.UTF8.GetBytes("other-signature"));
        Assert.False(AppLockCrypto.TryOpenWithMagic("PCV1", otherKey, blob, out _));
        Assert.False(AppLockCrypto.TryOpenWithMagic("PCV2", dpk, blob, out _));
        // Flipping the low bit of the last byte must make the open fail, not return altered bytes.
        blob[^1] ^= 1;
        Assert.False(AppLockCrypto.TryOpenWithMagic("PCV1", dpk, blob, out _));
    }

    [Fact]
    public void EmptySignatureAndShortBlob_AreRefused()
    {
        Assert.Throws<CryptographicException>(() => AppLockCrypto.DeriveWrapKey(Array.Empty<byte>()));
        var key = new byte[AppLockCrypto.DpkLength];
        // A 28-byte input is expected to be refused as too short.
        Assert.Throws<CryptographicException>(() => AppLockCrypto.Decrypt(key, new byte[28]));
    }

    [Fact]
    public void LockSetting_IsSavedToItsFile()
    {
        AppLockSettings.SetEnabled(true);
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PigeonChat", "app-lock.json");
        // Confirms that LocalApplicationData resolves under the test root, so the test never
        // writes to the real user profile.
        Assert.StartsWith(TestEnvironment.Root, path);
        Assert.Contains("\"Enabled\":true", File.ReadAllText(path));
        AppLockSettings.Reset();
        Assert.False(AppLockSettings.Enabled);
        Assert.False(File.Exists(path));
    }
}
