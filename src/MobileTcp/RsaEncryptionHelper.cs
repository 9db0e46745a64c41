/*
 * Encrypts and decrypts protocol strings with RSA and PKCS#1 v1.5 padding, splitting data into
 * blocks because each RSA operation handles only a limited size. Outgoing text goes from UTF-8
 * bytes to 245-byte chunks to concatenated ciphertext to Base64, and incoming text takes the
 * reverse path in 256-byte blocks. Both public entry points return the input unchanged when it is
 * null or empty. They return null on a blank key or any failure, so callers see null rather than
 * exceptions.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace PigeonChat.MobileTcp;

/// <summary>
/// 协议级 RSA：公钥按 245 字节分块加密，私钥按 256 字节分块解密（PKCS#1）。
/// </summary>
public static class RsaEncryptionHelper
{
    private const int KeySizeBits = 2048;
    /// <summary>OpenSSL 私钥解密分块（密文块固定 256 字节）。</summary>
    private const int DecryptBlock = 256;
    /// <summary>OpenSSL 公钥加密分块（明文块 ≤ secureSize-11）。</summary>
    private const int EncryptBlock = 245;

    public static string? EncryptMessage(string? message, string publicKeyBase64)
    {
        if (string.IsNullOrEmpty(message))
        {
            return message;
        }

        if (string.IsNullOrWhiteSpace(publicKeyBase64))
        {
            return null;
        }

        try
        {
            using var rsa = RSA.Create();
            // The public key is Base64 of a DER SubjectPublicKeyInfo structure.
            var publicKeyDer = Convert.FromBase64String(publicKeyBase64);
            rsa.ImportSubjectPublicKeyInfo(publicKeyDer, out _);

            var messageBytes = Encoding.UTF8.GetBytes(message);
            var encryptedData = EncryptWithBlock(messageBytes, rsa);
            return Convert.ToBase64String(encryptedData);
        }
        catch
        {
            return null;
        }
    }

    public static string? DecryptMessage(string? encryptedMessageBase64, string privateKeyBase64)
    {
        if (string.IsNullOrEmpty(encryptedMessageBase64))
        {
            return encryptedMessageBase64;
        }

        if (string.IsNullOrWhiteSpace(privateKeyBase64))
        {
            return null;
        }

        try
        {
            using var rsa = RSA.Create();
            var privateKeyBytes = Convert.FromBase64String(privateKeyBase64);
            // The private key may be PKCS#8 or PKCS#1 DER, and the result is null when neither
            // import succeeds.
            if (!TryImportPrivateKey(rsa, privateKeyBytes))
            {
                return null;
            }

            var encryptedData = Convert.FromBase64String(encryptedMessageBase64);
            var decryptedData = DecryptWithBlock(encryptedData, rsa);
            return Encoding.UTF8.GetString(decryptedData);
        }
        catch
        {
            return null;
        }
    }

    private static bool TryImportPrivateKey(RSA rsa, byte[] keyBytes)
    {
        try
        {
            // PKCS#8 is tried first; a failed import throws, and the code falls through to the
            // PKCS#1 RSAPrivateKey form.
            rsa.ImportPkcs8PrivateKey(keyBytes, out _);
            return true;
        }
        catch
        {
            // fall through to PKCS#1
        }

        try
        {
            rsa.ImportRSAPrivateKey(keyBytes, out _);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static bool LooksLikeEncryptedPayload(string? value)
    {
        // This is only a heuristic: the value needs at least 32 characters that decode as Base64
        // to at least 128 bytes. A Base64 format error yields false.
        if (string.IsNullOrWhiteSpace(value) || value.Length < 32)
        {
            return false;
        }

        try
        {
            var raw = Convert.FromBase64String(value);
            return raw.Length >= 128;
        }
        catch
        {
            return false;
        }
    }

    private static byte[] EncryptWithBlock(byte[] data, RSA rsa)
    {
        using var output = new MemoryStream();
        // With a 2048-bit key each chunk of up to 245 bytes yields a 256-byte block, so 500 bytes
        // split as 245, 245 and 10 produce 768 bytes of ciphertext.
        for (int i = 0; i < data.Length; i += EncryptBlock)
        {
            int len = Math.Min(EncryptBlock, data.Length - i);
            var chunk = new byte[len];
            Buffer.BlockCopy(data, i, chunk, 0, len);
            var encrypted = rsa.Encrypt(chunk, RSAEncryptionPadding.Pkcs1);
            output.Write(encrypted, 0, encrypted.Length);
        }

        return output.ToArray();
    }

    private static byte[] DecryptWithBlock(byte[] data, RSA rsa)
    {
        // Input of 256 bytes or fewer is decrypted in one call. Longer input is cut into 256-byte
        // blocks whose plaintexts are concatenated in order.
        if (data.Length <= DecryptBlock)
        {
            return rsa.Decrypt(data, RSAEncryptionPadding.Pkcs1);
        }

        using var output = new MemoryStream();
        for (int i = 0; i < data.Length; i += DecryptBlock)
        {
            int len = Math.Min(DecryptBlock, data.Length - i);
            var chunk = new byte[len];
            Buffer.BlockCopy(data, i, chunk, 0, len);
            var decrypted = rsa.Decrypt(chunk, RSAEncryptionPadding.Pkcs1);
            output.Write(decrypted, 0, decrypted.Length);
        }

        return output.ToArray();
    }
}
