/*
 * Keeps a per-account map from chat id to whether that chat's message tone is on. The map is
 * stored as a JSON file under local app data and cached in memory for the life of the process.
 * Reads and writes both resolve the account from the current login id, then go through LoadMap
 * under one lock. Writes change the cached map in place and rewrite the whole file. A chat absent
 * from the map counts as tone on, so only explicit settings need storing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using PigeonChat.Infrastructure;
using PigeonChat.LocalDb;
using PigeonChat.MobileTcp;

namespace PigeonChat.Utils;

public static class ChatMutePreferences
{
    /// <summary>
    /// Guards CacheByAccount and the maps it holds, because SetToneOpen mutates those maps in
    /// place.
    /// </summary>
    private static readonly object Sync = new();
    /// <summary>
    /// One map per account key; the empty string stands for no logged-in user and maps to the
    /// "_anon" file.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, bool>> CacheByAccount =
        new(StringComparer.Ordinal);

    /// <summary>会话提示音是否开启；免打扰等同于关闭提示音。</summary>
    public static bool IsToneOpen(string? chatId)
    {
        var cid = chatId?.Trim();
        if (string.IsNullOrEmpty(cid))
            return true;

        var account = MobileTcpDebugLoginSettings.LoginUserId?.Trim() ?? string.Empty;
        lock (Sync)
        {
            var map = LoadMap(account);
            // A missing entry means true, so a chat that was never set stays audible.
            return !map.TryGetValue(cid, out var toneOpen) || toneOpen;
        }
    }

    public static bool IsMuted(string? chatId) => !IsToneOpen(chatId);

    public static void SetToneOpen(string? chatId, bool toneOpen)
    {
        var cid = chatId?.Trim();
        if (string.IsNullOrEmpty(cid))
            return;

        var account = MobileTcpDebugLoginSettings.LoginUserId?.Trim() ?? string.Empty;
        lock (Sync)
        {
            var map = LoadMap(account);
            // The cached map changes before saving, so if Persist fails the new value still holds
            // in memory until the process ends.
            map[cid] = toneOpen;
            Persist(account, map);
        }
    }

    public static void SetMuted(string? chatId, bool muted) => SetToneOpen(chatId, !muted);

    private static Dictionary<string, bool> LoadMap(string accountUid)
    {
        // After the first load the file is not read again for this account, so edits made to it
        // from outside are not seen.
        if (CacheByAccount.TryGetValue(accountUid, out var cached))
            return cached;

        var map = new Dictionary<string, bool>(StringComparer.Ordinal);
        try
        {
            var path = GetStorePath(accountUid);
            if (File.Exists(path))
            {
                var loaded = AppJson.TryDeserialize<Dictionary<string, bool>>(File.ReadAllText(path));
                if (loaded is not null)
                {
                    foreach (var kv in loaded)
                    {
                        // Keys are trimmed to match the trimmed ids used by the public methods,
                        // and blank keys are dropped.
                        if (!string.IsNullOrWhiteSpace(kv.Key))
                            map[kv.Key.Trim()] = kv.Value;
                    }
                }
            }
        }
        catch
        {
            /* 视为空偏好 */
        }

        CacheByAccount[accountUid] = map;
        return map;
    }

    private static void Persist(string accountUid, Dictionary<string, bool> map)
    {
        try
        {
            var path = GetStorePath(accountUid);
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);

            File.WriteAllText(path, AppJson.Serialize(map));
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic("chat mute prefs save failed: " + ex.Message);
        }
    }

    private static string GetStorePath(string accountUid)
    {
        var root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PigeonChat",
            "prefs");
        var safeAccount = string.IsNullOrWhiteSpace(accountUid)
            ? "_anon"
            : AndroidDbPaths.ShortHash(accountUid.Trim());
        return Path.Combine(root, $"chat_msg_tone_{safeAccount}.json");
    }
}
