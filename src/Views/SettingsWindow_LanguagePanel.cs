/*
 * Fills the language and color mode lists and turns user selections into global culture and theme
 * changes. Each loader clears its ready flag while it sets ItemsSource and SelectedItem, so the
 * selection handlers skip those programmatic changes. The handlers also return when the chosen
 * value already matches the current setting, so a change event that loops back into this window
 * does not set the value again.
 */
using System;
using System.Linq;
using PigeonChat.Localization;
using PigeonChat.Themes;

namespace PigeonChat.Views;

public partial class SettingsWindow
{
    private void LoadLanguageList()
    {
        _languageListReady = false;
        LanguageList.ItemsSource = AppLanguageCatalog.All;
        string current = L10n.Culture.Name;
        // Matches the current culture name case-insensitively; when no catalog entry matches, the
        // option resolved from the Windows UI culture is selected instead.
        AppLanguageOption option = AppLanguageCatalog.All.FirstOrDefault(item =>
                string.Equals(item.CultureName, current, StringComparison.OrdinalIgnoreCase))
            ?? AppLanguageCatalog.ResolveFromWindowsUiCulture();
        LanguageList.SelectedItem = option;
        _languageListReady = true;
    }

    private void LoadColorModeList()
    {
        _colorModeListReady = false;
        // New option objects are created on every load, so each reload reads DisplayName again in
        // the current language.
        ColorModeList.ItemsSource = new[]
        {
            new ColorModeOption(PigeonChat.Themes.AppThemeMode.Light),
            new ColorModeOption(PigeonChat.Themes.AppThemeMode.Dark)
        };
        SyncColorModeSelection();
        _colorModeListReady = true;
    }

    /// <summary>
    /// Rebuilding the list is how the names are relocalized, because ColorModeOption raises no
    /// change notification for DisplayName.
    /// </summary>
    private void RefreshColorModeDisplayNames()
    {
        LoadColorModeList();
    }

    private void SyncColorModeSelection()
    {
        if (ColorModeList.ItemsSource == null)
        {
            return;
        }

        // Selects the option whose Mode equals the saved mode; when none matches, the current
        // selection is left unchanged.
        PigeonChat.Themes.AppThemeMode mode = PigeonChat.Themes.AppThemeSettings.Mode;
        foreach (object item in ColorModeList.Items)
        {
            if (item is ColorModeOption option && option.Mode == mode)
            {
                ColorModeList.SelectedItem = option;
                return;
            }
        }
    }

    private void LanguageList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (!_languageListReady || LanguageList.SelectedItem is not AppLanguageOption option)
        {
            return;
        }

        if (string.Equals(option.CultureName, L10n.Culture.Name, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        AppLocalizationSettings.SetCultureAndNotify(option.CultureName);
    }

    private void ColorModeList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (!_colorModeListReady || ColorModeList.SelectedItem is not ColorModeOption option)
        {
            return;
        }

        if (option.Mode == AppThemeSettings.Mode)
        {
            return;
        }

        AppThemeSettings.SetModeAndNotify(option.Mode);
    }

    /// <summary>
    /// Any mode other than Dark gets the light label.
    /// </summary>
    private static string GetColorModeDisplayName(PigeonChat.Themes.AppThemeMode mode) =>
        mode == PigeonChat.Themes.AppThemeMode.Dark
            ? L10n.S("Settings_ThemeDark")
            : L10n.S("Settings_ThemeLight");

    private sealed class ColorModeOption
    {
        public ColorModeOption(PigeonChat.Themes.AppThemeMode mode)
        {
            Mode = mode;
        }

        public PigeonChat.Themes.AppThemeMode Mode { get; }

        public string DisplayName => GetColorModeDisplayName(Mode);
    }
}
