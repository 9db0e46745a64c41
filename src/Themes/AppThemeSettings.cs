/*
 * Stores the light or dark theme choice as JSON under local application data and applies it to the
 * WPF application. Mode loads lazily through EnsureLoaded, at most once per process.
 * SetModeAndNotify saves only when the mode changes, always reapplies the theme, and raises
 * ThemeChanged only on a change. ApplyTo swaps the app's merged color dictionary for the light or
 * dark one and sets the MaterialDesign base theme to match.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;

namespace PigeonChat.Themes;

public static class AppThemeSettings
{
    private static readonly string StorePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PigeonChat",
        "app-theme.json");

    private static readonly Uri LightColorsUri = new Uri(
        "pack://application:,,,/Styles/WeChatTheme.Colors.Light.xaml",
        UriKind.Absolute);
    private static readonly Uri DarkColorsUri = new Uri(
        "pack://application:,,,/Styles/WeChatTheme.Dark.xaml",
        UriKind.Absolute);

    /// <summary>
    /// Set before the file is read, so a missing or corrupt file is never retried and the mode
    /// stays at its current value, Light by default.
    /// </summary>
    private static bool _loaded;
    private static AppThemeMode _mode = AppThemeMode.Light;

    public static AppThemeMode Mode
    {
        get
        {
            EnsureLoaded();
            return _mode;
        }
        private set => _mode = value;
    }

    public static bool IsDark => Mode == AppThemeMode.Dark;

    public static Brush FindBrush(string key, Brush fallback)
    {
        return Application.Current?.TryFindResource(key) as Brush ?? fallback;
    }

    public static event EventHandler? ThemeChanged;

    public static void EnsureLoaded()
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

            var stored = JsonSerializer.Deserialize<StoredTheme>(File.ReadAllText(StorePath));
            var mode = stored?.Mode;
            // Only Dark, dark, Light and light are accepted; any other value leaves _mode
            // unchanged.
            if (mode == "Dark" || mode == "dark")
            {
                _mode = AppThemeMode.Dark;
            }
            else if (mode == "Light" || mode == "light")
            {
                _mode = AppThemeMode.Light;
            }
        }
        catch
        {
            // 主题配置损坏时保持默认浅色
        }
    }

    public static void SetModeAndNotify(AppThemeMode mode)
    {
        EnsureLoaded();
        // Compared after loading, so setting the mode that is already stored neither saves nor
        // raises the event, but still reapplies the theme.
        var changed = _mode != mode;
        if (changed)
        {
            Mode = mode;
            Save();
        }

        ApplyTo(Application.Current);
        if (changed)
        {
            ThemeChanged?.Invoke(null, EventArgs.Empty);
        }
    }

    public static void ApplyTo(Application? app)
    {
        // Returns early, before loading, when there is no application or resource collection.
        if (app?.Resources?.MergedDictionaries == null)
        {
            return;
        }

        EnsureLoaded();
        ApplyWeChatColors(app);
        ApplyMaterialDesignPalette();

        try
        {
            // Synchronously runs an empty callback at Render priority, so the call returns only
            // once the dispatcher has reached that priority; any exception is ignored.
            app.Dispatcher.Invoke(() =>
            {
            }, System.Windows.Threading.DispatcherPriority.Render);
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Replaces the first light or dark color dictionary in place, keeping its position, or leaves
    /// it when it already matches the mode; if there is none, a new one is inserted.
    /// </summary>
    private static void ApplyWeChatColors(Application app)
    {
        var source = IsDark ? DarkColorsUri : LightColorsUri;
        var merged = app.Resources.MergedDictionaries;
        for (var i = 0; i < merged.Count; i++)
        {
            var existingSource = merged[i].Source?.OriginalString ?? string.Empty;
            if (!IsThemeColorsDictionary(existingSource))
            {
                continue;
            }

            var alreadyCorrect = IsDark
                ? existingSource.EndsWith("WeChatTheme.Dark.xaml", StringComparison.OrdinalIgnoreCase)
                : existingSource.EndsWith("WeChatTheme.Colors.Light.xaml", StringComparison.OrdinalIgnoreCase);
            if (alreadyCorrect)
            {
                return;
            }

            // Removing and reinserting at index i keeps the dictionary's position relative to the
            // others.
            merged.RemoveAt(i);
            merged.Insert(i, new ResourceDictionary { Source = source });
            return;
        }

        var insertIndex = merged.Count;
        // Inserts before the first WeChatTheme.xaml dictionary that is not a color file, otherwise
        // at the end; for [A, WeChatTheme.xaml, B] the new colors go in at index 1.
        for (var i = 0; i < merged.Count; i++)
        {
            var mergedSource = merged[i].Source?.OriginalString ?? string.Empty;
            if (mergedSource.Contains("WeChatTheme.xaml", StringComparison.OrdinalIgnoreCase) &&
                !IsThemeColorsDictionary(mergedSource))
            {
                insertIndex = i;
                break;
            }
        }

        merged.Insert(insertIndex, new ResourceDictionary { Source = source });
    }

    private static void ApplyMaterialDesignPalette()
    {
        try
        {
            var palette = new MaterialDesignThemes.Wpf.PaletteHelper();
            var theme = palette.GetTheme();
            theme.SetBaseTheme(IsDark
                ? MaterialDesignThemes.Wpf.BaseTheme.Dark
                : MaterialDesignThemes.Wpf.BaseTheme.Light);
            palette.SetTheme(theme);
        }
        catch
        {
            // ignore palette errors
        }
    }

    /// <summary>
    /// A case-insensitive substring test, so any path containing either color file name matches.
    /// </summary>
    private static bool IsThemeColorsDictionary(string source)
    {
        return source.Contains("WeChatTheme.Colors.Light.xaml", StringComparison.OrdinalIgnoreCase) ||
               source.Contains("WeChatTheme.Dark.xaml", StringComparison.OrdinalIgnoreCase);
    }

    private static void Save()
    {
        try
        {
            // Creates the PigeonChat folder on first save; every write error is swallowed.
            Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
            var value = new StoredTheme
            {
                Mode = Mode == AppThemeMode.Dark ? "Dark" : "Light"
            };
            File.WriteAllText(StorePath, JsonSerializer.Serialize(value));
        }
        catch
        {
            // ignore persist failures
        }
    }

    /// <summary>
    /// JSON shape of the stored file, for example {"Mode":"Dark"}.
    /// </summary>
    private sealed class StoredTheme
    {
        public string? Mode { get; set; }
    }
}
