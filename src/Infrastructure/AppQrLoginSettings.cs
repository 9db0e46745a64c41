/*
 * Holds one persisted boolean. It is loaded lazily from its own JSON file on first access and
 * cached under Gate. Changing it rewrites the file and then clears or re-saves the persisted login
 * session, keeping that session file in line with the setting.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;

namespace PigeonChat.Infrastructure;

/// <summary>
/// 登录行为设置：是否每次启动都需要扫码登录。开启时不从本地恢复已保存会话。
/// </summary>
public static class AppQrLoginSettings
{
    private static readonly string StorePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PigeonChat",
        "app-qr-login.json");

    private static readonly object Gate = new();
    private static bool _requireQrLoginEveryLaunch;
    /// <summary>
    /// Set before the file is read, so a missing or broken file is tried only once per process and
    /// the value stays false.
    /// </summary>
    private static bool _loaded;

    public static bool RequireQrLoginEveryLaunch
    {
        get
        {
            EnsureLoaded();
            lock (Gate)
            {
                return _requireQrLoginEveryLaunch;
            }
        }
        set => SetRequireQrLoginEveryLaunch(value);
    }

    /// <summary>
    /// Setting true deletes the saved session. Setting false saves the current session at once, if
    /// MobileTcpDebugLoginSettings has a token and a user id.
    /// </summary>
    public static void SetRequireQrLoginEveryLaunch(bool value)
    {
        EnsureLoaded();
        lock (Gate)
        {
            _requireQrLoginEveryLaunch = value;
        }

        Save();

        if (value)
        {
            AppPersistedLoginSession.Clear();
        }
        else
        {
            AppPersistedLoginSession.TrySaveFromCurrentSession();
        }
    }

    public static void EnsureLoaded()
    {
        lock (Gate)
        {
            if (_loaded)
            {
                return;
            }

            _loaded = true;
            try
            {
                if (!File.Exists(StorePath))
                {
                    return;
                }

                var json = File.ReadAllText(StorePath);
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                // Accepts the PascalCase or the camelCase key, and PascalCase wins when it holds a
                // valid value. A non-object root makes TryGetProperty throw, and the catch ignores
                // it.
                if (TryReadBool(root, "RequireQrLoginEveryLaunch", out var v) ||
                    TryReadBool(root, "requireQrLoginEveryLaunch", out v))
                {
                    _requireQrLoginEveryLaunch = v;
                }
            }
            catch
            {
                // ignore
            }
        }
    }

    /// <summary>
    /// Accepts JSON true or false, or a string that bool.TryParse understands, such as "True".
    /// Numbers and other kinds are rejected.
    /// </summary>
    private static bool TryReadBool(JsonElement root, string name, out bool value)
    {
        value = false;
        if (!root.TryGetProperty(name, out var el))
        {
            return false;
        }

        switch (el.ValueKind)
        {
            case JsonValueKind.True:
                value = true;
                return true;
            case JsonValueKind.False:
                value = false;
                return true;
            case JsonValueKind.String:
                return bool.TryParse(el.GetString(), out value);
            default:
                return false;
        }
    }

    private static void Save()
    {
        try
        {
            bool v;
            lock (Gate)
            {
                v = _requireQrLoginEveryLaunch;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
            // Writes fixed JSON with the PascalCase key, the one EnsureLoaded checks first.
            File.WriteAllText(StorePath, v ? "{\"RequireQrLoginEveryLaunch\":true}" : "{\"RequireQrLoginEveryLaunch\":false}");
        }
        catch
        {
            // ignore
        }
    }
}
