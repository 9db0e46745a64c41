using System.Reflection;
using System.Text.Json.Nodes;
using PigeonChat.LocalDb;
using PigeonChat.MobileTcp;

namespace PigeonChat.Tests;

/// <summary>
/// A fresh account in the local store (under TestEnvironment's folders). The key file that
/// DatabaseKeyManager.Initialize keeps is sealed with DPAPI, which exists only on Windows, so the
/// passphrase is put in place as Initialize leaves it after loading the file.
/// </summary>
internal static class TestLocalDb
{
    private static readonly object Gate = new();
    private static bool _ready;

    /// <summary>New account uid, logged in (MobileTcpDebugLoginSettings.LoginUserId), with its key ready.</summary>
    public static string NewAccount()
    {
        lock (Gate)
        {
            if (!_ready)
            {
                SQLitePCL.Batteries_V2.Init();
                _ready = true;
            }

            if (!DatabaseKeyManager.IsInitialized)
            {
                typeof(DatabaseKeyManager)
                    .GetField("_passphraseCache", BindingFlags.NonPublic | BindingFlags.Static)!
                    .SetValue(null, "Test-passphrase-1!".ToCharArray());
            }
        }

        var uid = Random.Shared.Next(10_000_000, 99_999_999).ToString();
        MobileTcpDebugLoginSettings.ApplyAuthenticatedSession("token", new JsonObject { ["user_uid"] = uid });
        return uid;
    }
}
