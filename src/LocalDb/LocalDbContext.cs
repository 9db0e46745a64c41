using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

namespace PigeonChat.LocalDb;

/// <summary>
/// One open connection to an account's encrypted database file (AndroidDbPaths), keyed with the
/// passphrase from DatabaseKeyManager. Open gives a read-write connection of its own;
/// OpenReadOnly leases one from LocalDbReadPool, and Dispose hands it back there.
/// </summary>
public sealed class LocalDbContext : IDisposable
{
    /// <summary>Database files whose tables were already created in this process.</summary>
    private static readonly ConcurrentDictionary<string, byte> SchemaReady = new(StringComparer.Ordinal);

    private readonly string _accountUid;
    private readonly bool _pooled;
    private readonly bool _shared;
    private bool _disposed;

    private LocalDbContext(SqliteConnection connection, string accountUid, bool pooled, bool shared)
    {
        Connection = connection;
        _accountUid = accountUid;
        _pooled = pooled;
        _shared = shared;
    }

    public SqliteConnection Connection { get; }

    /// <summary>打开账号库（读写）；首次打开时建表（AndroidDbSchema 静态表 + 本账号消息表）。</summary>
    public static LocalDbContext Open(string accountUid)
    {
        // A file deleted since (wipe, failed rekey) is created anew and needs its tables again.
        if (!string.IsNullOrWhiteSpace(accountUid) && !File.Exists(AndroidDbPaths.ResolveDbPath(accountUid)))
            SchemaReady.TryRemove(AndroidDbPaths.ResolveDbPath(accountUid), out _);

        var conn = OpenKeyed(accountUid, SqliteOpenMode.ReadWriteCreate);
        try
        {
            EnsureSchema(conn, accountUid);
        }
        catch
        {
            conn.Dispose();
            throw;
        }

        return new LocalDbContext(conn, accountUid, pooled: false, shared: false);
    }

    /// <summary>只读连接，来自 LocalDbReadPool。</summary>
    public static LocalDbContext OpenReadOnly(string accountUid) => LocalDbReadPool.LeaseOrOpen(accountUid);

    /// <summary>
    /// A new read-only connection for the pool. A file that this process has not opened yet is
    /// first opened read-write once, so its tables exist before the first read.
    /// </summary>
    public static SqliteConnection CreateReadOnlyConnection(string accountUid)
    {
        if (!SchemaReady.ContainsKey(AndroidDbPaths.ResolveDbPath(accountUid)))
        {
            using (Open(accountUid))
            {
            }
        }

        return OpenKeyed(accountUid, SqliteOpenMode.ReadOnly);
    }

    /// <summary>
    /// Wraps a pool connection; on Dispose a shared one goes back to the pool, an unshared one is
    /// closed.
    /// </summary>
    public static LocalDbContext WrapPooledReadOnly(SqliteConnection connection, string accountUid, bool shared) =>
        new(connection, accountUid, pooled: true, shared);

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;

        if (_pooled)
        {
            LocalDbReadPool.Return(_accountUid, Connection, _shared);
            return;
        }

        Connection.Dispose();
    }

    private static SqliteConnection OpenKeyed(string accountUid, SqliteOpenMode mode)
    {
        if (string.IsNullOrWhiteSpace(accountUid))
            throw new ArgumentException("accountUid 不能为空", nameof(accountUid));

        var csb = new SqliteConnectionStringBuilder
        {
            DataSource = AndroidDbPaths.ResolveDbPath(accountUid),
            Mode = mode,
            // LocalDbReadPool keeps the connections; Microsoft.Data.Sqlite's own pool would keep
            // files open after logout and wipe.
            Pooling = false
        };
        var conn = new SqliteConnection(csb.ToString());
        var passphrase = DatabaseKeyManager.BorrowPassphrase();
        byte[]? keyBytes = null;
        try
        {
            conn.Open();
            // The key must be applied before the first statement on the connection.
            keyBytes = Encoding.UTF8.GetBytes(passphrase);
            var rc = SQLitePCL.raw.sqlite3_key(conn.Handle, keyBytes);
            if (rc != SQLitePCL.raw.SQLITE_OK)
                throw new InvalidOperationException("sqlite3_key failed rc=" + rc);
            return conn;
        }
        catch
        {
            conn.Dispose();
            throw;
        }
        finally
        {
            DatabaseKeyManager.Wipe(passphrase);
            if (keyBytes != null)
                CryptographicOperations.ZeroMemory(keyBytes);
        }
    }

    private static void EnsureSchema(SqliteConnection conn, string accountUid)
    {
        var path = AndroidDbPaths.ResolveDbPath(accountUid);
        if (SchemaReady.ContainsKey(path))
            return;

        using (var tx = conn.BeginTransaction())
        {
            foreach (var sql in AndroidDbSchema.GetCreateAllStaticTablesSql())
                Execute(conn, tx, sql);
            Execute(conn, tx, AndroidDbSchema.GetCreateUnifiedChatTableSql(accountUid));
            foreach (var sql in AndroidDbSchema.GetCreateUnifiedChatIndexSql(accountUid))
                Execute(conn, tx, sql);
            Execute(conn, tx, "PRAGMA user_version = " + AndroidDbSchema.DbVersion);
            tx.Commit();
        }

        SchemaReady[path] = 1;
    }

    private static void Execute(SqliteConnection conn, SqliteTransaction tx, string sql)
    {
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }
}
