using System;
using System.IO;
using System.Text.Json;

namespace PigeonChat.Localization;

/// <summary>
/// Holds the chosen UI language and keeps it in a small JSON file under local app data, beside
/// app-theme.json. An empty culture name means "follow the Windows UI language".
/// </summary>
public static class AppLocalizationSettings
{
    private static readonly string StorePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PigeonChat",
        "app-language.json");

    private static bool _loaded;
    private static string _cultureName = string.Empty;

    /// <summary>Raised after the language changed and L10n already returns the new texts.</summary>
    public static event EventHandler? LanguageChanged;

    /// <summary>The stored choice; empty follows the system.</summary>
    public static string CultureName
    {
        get
        {
            EnsureLoaded();
            return _cultureName;
        }
    }

    public static void EnsureLoaded()
    {
        if (_loaded)
        {
            return;
        }

        // Set before reading so a missing or corrupt file is tried once only; the system
        // language is then followed.
        _loaded = true;
        try
        {
            if (!File.Exists(StorePath))
            {
                return;
            }

            var stored = JsonSerializer.Deserialize<StoredLanguage>(File.ReadAllText(StorePath));
            _cultureName = stored?.CultureName?.Trim() ?? string.Empty;
        }
        catch
        {
            // 语言配置损坏时跟随系统
        }
    }

    /// <summary>
    /// Stores the choice, switches L10n to it and raises LanguageChanged. Only a real change is
    /// written and announced.
    /// </summary>
    public static void SetCultureAndNotify(string? cultureName)
    {
        EnsureLoaded();
        var name = cultureName?.Trim() ?? string.Empty;
        var changed = !string.Equals(_cultureName, name, StringComparison.OrdinalIgnoreCase);
        if (changed)
        {
            _cultureName = name;
            Save();
        }

        L10n.Initialize();
        if (changed)
        {
            LanguageChanged?.Invoke(null, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Persist failures are ignored, so the choice lasts for this session only.
    /// </summary>
    private static void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
            File.WriteAllText(StorePath, JsonSerializer.Serialize(new StoredLanguage { CultureName = _cultureName }));
        }
        catch
        {
            // ignore persist failures
        }
    }

    private sealed class StoredLanguage
    {
        public string? CultureName { get; set; }
    }
}
