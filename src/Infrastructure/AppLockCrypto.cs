/*
 * Seals and opens byte blobs with AES-256-GCM under a 32-byte key, which DeriveWrapKey can produce
 * from a signature through HKDF-SHA256. Encrypt packs a fresh random nonce, the tag and the
 * ciphertext into one array, and Decrypt splits it again at the same fixed offsets. SealWithMagic
 * and TryOpenWithMagic wrap that pair with an ASCII prefix, so a blob's format is checked before
 * any decryption is tried.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace PigeonChat.Infrastructure;

/// <summary>AES-256-GCM helpers for DPK-sealed vault blobs.</summary>
public static class AppLockCrypto
{
    public const int DpkLength = 32;
    public const int ChallengeLength = 32;
    public const int NonceLength = 12;
    public const int TagLength = 16;
    /// <summary>
    /// The info string binds derived keys to this purpose; changing it changes every derived key,
    /// so blobs sealed under earlier keys would no longer open.
    /// </summary>
    private static readonly byte[] HkdfInfo = Encoding.UTF8.GetBytes("PigeonChat.AppLock.DPK.v1");

    public static byte[] DeriveWrapKey(byte[] helloSignature)
    {
        if (helloSignature == null || helloSignature.Length == 0)
        {
            throw new CryptographicException("empty hello signature");
        }

        // The salt is null, so HKDF uses a zero salt, and the same signature always yields the
        // same 32-byte key.
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, helloSignature, DpkLength, null, HkdfInfo);
    }

    public static byte[] Encrypt(byte[] key, byte[] plain)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceLength);
        var cipher = new byte[plain.Length];
        var tag = new byte[TagLength];
        using var aes = new AesGcm(key, TagLength);
        aes.Encrypt(nonce, plain, cipher, tag);
        // The layout puts the nonce at offset 0, the tag at 12 and the ciphertext from 28; a
        // 10-byte plaintext gives 12 + 16 + 10 = 38 bytes.
        var packed = new byte[NonceLength + TagLength + cipher.Length];
        Buffer.BlockCopy(nonce, 0, packed, 0, NonceLength);
        Buffer.BlockCopy(tag, 0, packed, NonceLength, TagLength);
        Buffer.BlockCopy(cipher, 0, packed, NonceLength + TagLength, cipher.Length);
        return packed;
    }

    public static byte[] Decrypt(byte[] key, byte[] sealedBlob)
    {
        // A blob needs at least 29 bytes: the nonce and tag plus at least one ciphertext byte.
        if (sealedBlob == null || sealedBlob.Length < NonceLength + TagLength + 1)
        {
            throw new CryptographicException("sealed blob too short");
        }

        var nonce = new byte[NonceLength];
        var tag = new byte[TagLength];
        var cipherLen = sealedBlob.Length - NonceLength - TagLength;
        var cipher = new byte[cipherLen];
        Buffer.BlockCopy(sealedBlob, 0, nonce, 0, NonceLength);
        Buffer.BlockCopy(sealedBlob, NonceLength, tag, 0, TagLength);
        Buffer.BlockCopy(sealedBlob, NonceLength + TagLength, cipher, 0, cipherLen);
        var plain = new byte[cipherLen];
        using var aes = new AesGcm(key, TagLength);
        // This throws CryptographicException when the tag does not match, as with a wrong key or
        // altered bytes.
        aes.Decrypt(nonce, cipher, tag, plain);
        return plain;
    }

    public static byte[] SealWithMagic(string magic, byte[] dpk, byte[] plain)
    {
        var sealed0 = Encrypt(dpk, plain);
        var magicBytes = Encoding.ASCII.GetBytes(magic);
        var packed = new byte[magicBytes.Length + sealed0.Length];
        Buffer.BlockCopy(magicBytes, 0, packed, 0, magicBytes.Length);
        Buffer.BlockCopy(sealed0, 0, packed, magicBytes.Length, sealed0.Length);
        CryptographicOperations.ZeroMemory(sealed0);
        return packed;
    }

    public static bool TryOpenWithMagic(string magic, byte[] dpk, byte[] raw, out byte[] plain)
    {
        plain = Array.Empty<byte>();
        // magic.Length counts chars, which equals the ASCII byte count; raw must hold the prefix
        // plus at least one more byte.
        if (raw == null || raw.Length <= magic.Length)
        {
            return false;
        }

        var got = Encoding.ASCII.GetString(raw, 0, magic.Length);
        if (!string.Equals(got, magic, StringComparison.Ordinal))
        {
            return false;
        }

        var sealed0 = new byte[raw.Length - magic.Length];
        Buffer.BlockCopy(raw, magic.Length, sealed0, 0, sealed0.Length);
        try
        {
            plain = Decrypt(dpk, sealed0);
            return true;
        }
        catch
        {
            return false;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(sealed0);
        }
    }
}
