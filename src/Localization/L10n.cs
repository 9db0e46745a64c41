using System;
using System.Collections.Generic;
using System.Globalization;

namespace PigeonChat.Localization;

/// <summary>
/// UI texts by key for the current language. A key with no text in that language falls back to
/// the default language (<see cref="AppLanguageCatalog.DefaultCultureName"/>), and a key with no
/// text anywhere is returned as it is, so a gap shows up on screen instead of failing.
/// </summary>
public static class L10n
{
    private static readonly Dictionary<string, IReadOnlyDictionary<string, string>> Tables =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["en"] = L10nTexts.En,
            ["zh-CN"] = L10nTexts.ZhCn
        };

    private static CultureInfo? _culture;
    private static IReadOnlyDictionary<string, string>? _texts;

    /// <summary>
    /// The UI culture. Until Initialize runs it follows the Windows UI language without reading
    /// the stored setting.
    /// </summary>
    public static CultureInfo Culture
    {
        get
        {
            if (_culture == null)
            {
                Use(CultureInfo.GetCultureInfo(AppLanguageCatalog.ResolveFromWindowsUiCulture().CultureName));
            }

            return _culture!;
        }
    }

    /// <summary>TCP 1004 登录时 UserInfo.language：当前语言在目录里的协议值，目录外的语言按默认语言。</summary>
    public static string ProtocolLanguage =>
        (AppLanguageCatalog.Find(Culture.Name) ?? AppLanguageCatalog.Find(AppLanguageCatalog.DefaultCultureName)!).ProtocolLanguage;

    /// <summary>
    /// Applies the stored language (AppLocalizationSettings, loaded first by App.OnStartup): an
    /// empty or unknown culture name follows the Windows UI language. The thread UI culture follows
    /// too, so framework messages match the chosen language.
    /// </summary>
    public static void Initialize()
    {
        var name = AppLocalizationSettings.CultureName;
        CultureInfo culture;
        try
        {
            culture = name.Length == 0
                ? CultureInfo.GetCultureInfo(AppLanguageCatalog.ResolveFromWindowsUiCulture().CultureName)
                : CultureInfo.GetCultureInfo(name);
        }
        catch (CultureNotFoundException)
        {
            culture = CultureInfo.GetCultureInfo(AppLanguageCatalog.ResolveFromWindowsUiCulture().CultureName);
        }

        Use(culture);
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        CultureInfo.CurrentUICulture = culture;
    }

    public static string S(string key)
    {
        _ = Culture;
        if (_texts != null && _texts.TryGetValue(key, out var text))
        {
            return text;
        }

        return Tables[AppLanguageCatalog.DefaultCultureName].TryGetValue(key, out var fallback) ? fallback : key;
    }

    /// <summary>S(key) with {0}, {1}... filled in the UI culture.</summary>
    public static string F(string key, params object?[] args)
    {
        return string.Format(Culture, S(key), args);
    }

    /// <summary>The exception type and its message, as the error dialogs show it.</summary>
    public static string FormatException(Exception ex)
    {
        return ex.GetType().Name + ": " + ex.Message;
    }

    private static void Use(CultureInfo culture)
    {
        Tables.TryGetValue(culture.Name, out var texts);
        _texts = texts;
        _culture = culture;
    }
}
