/*
 * Keeps a tiny pool of read-only SQLite connections for one account at a time, all state guarded
 * by Gate. LeaseOrOpen reuses an idle connection or opens one through LocalDbContext, and Return
 * either parks it for reuse or disposes it. Switching accounts or calling Clear drops idle
 * connections.
 */
using System.Collections.Generic;
using Microsoft.Data.Sqlite;

namespace PigeonChat.LocalDb;

public static class LocalDbReadPool
{
    /// <summary>
    /// Caps both the idle stack and the slot-counted leases; once two are leased, further opens
    /// pass shared: false.
    /// </summary>
    private const int MaxIdlePerAccount = 2;
    private static readonly object Gate = new();
    private static readonly Stack<SqliteConnection> Idle = new();
    private static string? _accountUid;
    private static int _leased;

    public static LocalDbContext LeaseOrOpen(string accountUid)
    {
        if (string.IsNullOrWhiteSpace(accountUid))
            throw new System.ArgumentException("accountUid 不能为空", nameof(accountUid));

        SqliteConnection? reused = null;
        lock (Gate)
        {
            // Idle connections were opened for the previous account, so a different account
            // discards them all.
            if (_accountUid != null &&
                !string.Equals(_accountUid, accountUid, System.StringComparison.Ordinal))
            {
                DisposeIdleUnsafe();
                _leased = 0;
            }

            _accountUid = accountUid;
            if (Idle.Count > 0)
            {
                reused = Idle.Pop();
                _leased++;
            }
        }

        if (reused != null)
            return LocalDbContext.WrapPooledReadOnly(reused, accountUid, shared: true);

        // Reserves a slot under the lock but opens outside it, so a slow open doesn't block other
        // callers.
        var shared = false;
        lock (Gate)
        {
            if (_leased < MaxIdlePerAccount)
            {
                _leased++;
                shared = true;
            }
        }

        try
        {
            var conn = LocalDbContext.CreateReadOnlyConnection(accountUid);
            return LocalDbContext.WrapPooledReadOnly(conn, accountUid, shared);
        }
        catch
        {
            // Gives back the slot reserved above so a failed open doesn't use up capacity.
            if (shared)
            {
                lock (Gate)
                {
                    _leased = System.Math.Max(0, _leased - 1);
                }
            }
            throw;
        }
    }

    public static void Return(string accountUid, SqliteConnection? connection, bool returnToPool)
    {
        if (connection == null)
            return;

        lock (Gate)
        {
            // Parks the connection only if the caller allows it, the account is unchanged and the
            // stack has room; otherwise it is disposed below.
            if (returnToPool &&
                string.Equals(_accountUid, accountUid, System.StringComparison.Ordinal) &&
                Idle.Count < MaxIdlePerAccount)
            {
                Idle.Push(connection);
                _leased = System.Math.Max(0, _leased - 1);
                return;
            }

            _leased = System.Math.Max(0, _leased - 1);
        }

        try
        {
            connection.Dispose();
        }
        catch
        {
            // ignored
        }
    }

    public static void Clear()
    {
        lock (Gate)
        {
            DisposeIdleUnsafe();
            _accountUid = null;
            _leased = 0;
        }
    }

    /// <summary>
    /// Caller must hold Gate; dispose errors are swallowed so every idle connection still gets
    /// released.
    /// </summary>
    private static void DisposeIdleUnsafe()
    {
        while (Idle.Count > 0)
        {
            try
            {
                Idle.Pop().Dispose();
            }
            catch
            {
                // ignored
            }
        }
    }
}
