/*
 * Re-protects the stored login session, the database key files and the media key file in that
 * order, then logs the step. Each method refuses to run unless a DPK is present.
 */
using System;
using PigeonChat.LocalDb;
using PigeonChat.MobileTcp;

namespace PigeonChat.Infrastructure;

/// <summary>Re-seal persisted secrets for the current protection when app lock is turned on or off.</summary>
public static class AppLockMigration
{
    public static void MigrateSecretsToDpk()
    {
        if (!AppLockVault.HasDpk)
        {
            throw new InvalidOperationException("DPK required for migration to app lock.");
        }

        AppPersistedLoginSession.RewrapForCurrentProtection();
        DatabaseKeyManager.RewrapAllKeyFilesForCurrentProtection();
        LocalMediaCrypto.RewrapKeyFileForCurrentProtection();
        MobileTcpDebugLoginService.LogStatic("app lock migrated secrets to DPK.");
    }

    /// <summary>
    /// This makes the same three rewrap calls as MigrateSecretsToDpk and passes no target to them;
    /// only the log text differs.
    /// </summary>
    public static void MigrateSecretsToDpapi()
    {
        if (!AppLockVault.HasDpk)
        {
            throw new InvalidOperationException("DPK required for migration back to DPAPI.");
        }

        AppPersistedLoginSession.RewrapForCurrentProtection();
        DatabaseKeyManager.RewrapAllKeyFilesForCurrentProtection();
        LocalMediaCrypto.RewrapKeyFileForCurrentProtection();
        MobileTcpDebugLoginService.LogStatic("app lock migrated secrets to DPAPI.");
    }
}
