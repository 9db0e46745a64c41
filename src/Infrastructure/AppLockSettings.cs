/*
 * Holds one on/off flag in memory, loaded lazily from a JSON file under local application data and
 * written back on each change. A lock guards the flag and the loaded marker; the file is read
 * inside the lock and written after it. File errors are swallowed, so a missing or broken file
 * reads as off.
 */
using System;
using System.IO;
using System.Text.Json;

namespace PigeonChat.Infrastructure;

/// <summary>Windows Hello app-lock toggle.</summary>
public static class AppLockSettings
{
    private static readonly string StorePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PigeonChat",
        "app-lock.json");

    private static readonly object Gate = new();
    private static bool _enabled;
    private static bool _loaded;

    public static bool Enabled
    {
        get
        {
            EnsureLoaded();
            lock (Gate)
            {
                return _enabled;
            }
        }
    }

    public static void SetEnabled(bool value)
    {
        // Loading first stops a later lazy load from overwriting the value set here.
        EnsureLoaded();
        lock (Gate)
        {
            _enabled = value;
        }

        Save();
    }

    public static void EnsureLoaded()
    {
        lock (Gate)
        {
            if (_loaded)
            {
                return;
            }

            // The flag is marked loaded before reading, so a missing or unreadable file is not
            // retried and the flag stays false.
            _loaded = true;
            try
            {
                if (!File.Exists(StorePath))
                {
                    return;
                }

                using var doc = JsonDocument.Parse(File.ReadAllText(StorePath));
                var root = doc.RootElement;
                // Property lookup is case-sensitive, so both spellings are tried;
                // {"enabled":"True"} misses Enabled, then matches enabled and parses as true.
                if (TryReadBool(root, nameof(Enabled), out var enabled) ||
                    TryReadBool(root, "enabled", out enabled))
                {
                    _enabled = enabled;
                }
            }
            catch
            {
            }
        }
    }

    public static void Reset()
    {
        lock (Gate)
        {
            _enabled = false;
            // Marking the flag loaded stops the file from being read again after deletion; if
            // deletion fails, the flag still stays off in memory.
            _loaded = true;
        }

        try
        {
            if (File.Exists(StorePath))
            {
                File.Delete(StorePath);
            }
        }
        catch
        {
        }
    }

    private static bool TryReadBool(JsonElement root, string name, out bool value)
    {
        value = false;
        if (!root.TryGetProperty(name, out var el))
        {
            return false;
        }

        if (el.ValueKind == JsonValueKind.True)
        {
            value = true;
            return true;
        }

        if (el.ValueKind == JsonValueKind.False)
        {
            value = false;
            return true;
        }

        if (el.ValueKind == JsonValueKind.String && bool.TryParse(el.GetString(), out var s))
        {
            value = s;
            return true;
        }

        return false;
    }

    private static void Save()
    {
        try
        {
            bool snapshot;
            lock (Gate)
            {
                snapshot = _enabled;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
            // The snapshot is taken under the lock but written outside it; a failed write leaves
            // memory and disk holding different values.
            File.WriteAllText(StorePath, snapshot ? "{\"Enabled\":true}" : "{\"Enabled\":false}");
        }
        catch
        {
        }
    }
}
