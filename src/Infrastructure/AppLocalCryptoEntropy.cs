/*
 * Holds the fixed additional entropy bytes passed to DPAPI; data protected with them can only be
 * unprotected with the same bytes.
 */
using Microsoft.Data.Sqlite;
using SQLitePCL;
using System.Data;
using System.Security.Cryptography;

namespace PigeonChat.Infrastructure
{
    /// <summary>
    /// 本地 DPAPI 保护数据时使用的固定附加熵字节。
    /// </summary>
    public static class AppLocalCryptoEntropy
    {
        public static readonly byte[] Shared =
            System.Text.Encoding.UTF8.GetBytes("PigeonChat.Win.LocalCrypto.v1");
    }
}
