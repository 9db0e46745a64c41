/*
 * Builds the path of the local database file for an account. The folder sits under the user's
 * local application data directory and is created on demand. With a null, empty or whitespace UID
 * the file name is just prefix plus suffix. Otherwise the name also carries 16 lowercase hex
 * characters taken from the SHA-256 of the UID.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace PigeonChat.LocalDb
{
    /// <summary>
    /// PigeonChat_Android 侧数据库路径：目录为 %LocalAppData%\PigeonChat\，
    /// 文件为 pigeonchat_secure[_{SHA256(accountUid) 十六进制前16位}].db。
    /// </summary>
    public static class AndroidDbPaths
    {
        public const string DbNamePrefix = "pigeonchat_secure";
        public const string DbNameSuffix = ".db";

        public static string GetAppDataDirectory()
        {
            var root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PigeonChat");
            Directory.CreateDirectory(root);
            return root;
        }

        /// <summary>按账号 UID 计算文件名（与登录前未知 UID 时的占位名衔接）。</summary>
        public static string ResolveDbFileName(string? accountUid)
        {
            if (string.IsNullOrWhiteSpace(accountUid))
                return DbNamePrefix + DbNameSuffix;
            return DbNamePrefix + "_" + ShortHash(accountUid) + DbNameSuffix;
        }

        public static string ResolveDbPath(string? accountUid) =>
            Path.Combine(GetAppDataDirectory(), ResolveDbFileName(accountUid));

        public static string ShortHash(string input)
        {
            var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(input));
            var sb = new StringBuilder(16);
            // Each byte adds two hex characters, so the loop stops after 8 of the 32 hash bytes,
            // which gives 16 characters.
            for (var i = 0; i < bytes.Length && sb.Length < 16; i++)
                sb.Append(bytes[i].ToString("x2"));
            return sb.ToString();
        }
    }
}
