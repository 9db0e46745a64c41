/*
 * Persists one flag, whether the in-app message tone is on, to a JSON file under the application
 * data folder, loading it lazily once. Reads go through EnsureLoaded. Writes update the field
 * under Gate and then rewrite the whole file. Turning the tone off also calls
 * MessageToastHost.DismissAll.
 */
using System.IO;
using System.Text.Json;

namespace PigeonChat.Infrastructure;

public static class AppNotificationSettings
{
    private static readonly string StorePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "PigeonChat",
        "app-notifications.json");

    private static readonly object Gate = new();
    private static bool _loaded;
    /// <summary>
    /// Default used when the file is missing, unreadable or lacks the key.
    /// </summary>
    private static bool _appToneOpen = true;

    public static bool AppToneOpen
    {
        get
        {
            EnsureLoaded();
            lock (Gate)
                return _appToneOpen;
        }
        set => SetAppToneOpen(value);
    }

    /// <summary>会话内消息提示音（不含关闭消息页后的系统右下角 Toast）。</summary>
    public static void SetAppToneOpen(bool value)
    {
        EnsureLoaded();
        lock (Gate)
            _appToneOpen = value;
        // Save runs outside the lock and takes its own snapshot of the value.
        Save();
        if (!value)
            PigeonChat.Services.MessageToastHost.DismissAll();
    }

    public static void EnsureLoaded()
    {
        lock (Gate)
        {
            if (_loaded)
                return;
            // Marked loaded before reading, so a missing or corrupt file is not retried and
            // defaults stay.
            _loaded = true;
            try
            {
                if (!File.Exists(StorePath))
                    return;

                using var doc = JsonDocument.Parse(File.ReadAllText(StorePath));
                var root = doc.RootElement;
                // Both key casings are accepted, and the PascalCase one wins when both are
                // present.
                if (TryReadBool(root, "AppToneOpen", out var tone) ||
                    TryReadBool(root, "appToneOpen", out tone))
                {
                    _appToneOpen = tone;
                }
            }
            catch
            {
                // ignored
            }
        }
    }

    private static bool TryReadBool(JsonElement root, string name, out bool value)
    {
        value = false;
        if (!root.TryGetProperty(name, out var el))
            return false;
        switch (el.ValueKind)
        {
            case JsonValueKind.True:
                value = true;
                return true;
            case JsonValueKind.False:
                value = false;
                return true;
            case JsonValueKind.String:
                // Strings such as "True" or "false" are accepted; any other string reports no
                // value.
                return bool.TryParse(el.GetString(), out value);
            default:
                return false;
        }
    }

    private static void Save()
    {
        try
        {
            bool tone;
            lock (Gate)
                tone = _appToneOpen;
            Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
            // Always writes the PascalCase key, which the reader checks first.
            var json = tone ? "{\"AppToneOpen\":true}" : "{\"AppToneOpen\":false}";
            // Write failures are ignored, and the in-memory value still changes.
            File.WriteAllText(StorePath, json);
        }
        catch
        {
            // ignored
        }
    }
}
