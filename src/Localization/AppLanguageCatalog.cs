using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace PigeonChat.Localization;

/// <summary>设置 → 语言 列表：第一项（空文化名）跟随系统，其余为随程序附带文本的语言。</summary>
public static class AppLanguageCatalog
{
    /// <summary>文本缺失时回退到的默认语言。</summary>
    public const string DefaultCultureName = "en";

    public static IReadOnlyList<AppLanguageOption> All { get; } = new[]
    {
        new AppLanguageOption(string.Empty, "跟随系统 / System", string.Empty),
        new AppLanguageOption("zh-CN", "简体中文", "zh"),
        new AppLanguageOption(DefaultCultureName, "English", "en")
    };

    private static CultureInfo? _windowsUiCulture;

    /// <summary>
    /// Must run before L10n.Initialize, which replaces the thread UI culture; afterwards the
    /// Windows choice is only known from this capture.
    /// </summary>
    public static void CaptureWindowsUiCulture()
    {
        _windowsUiCulture = CultureInfo.CurrentUICulture;
    }

    /// <summary>
    /// The option whose culture matches the Windows UI language: the exact name first, then the
    /// same language (zh-TW picks zh-CN), else the default language. Never the follow-system item.
    /// </summary>
    public static AppLanguageOption ResolveFromWindowsUiCulture()
    {
        var windows = _windowsUiCulture ?? CultureInfo.CurrentUICulture;
        var languages = All.Where(o => o.CultureName.Length > 0).ToList();
        return languages.FirstOrDefault(o => string.Equals(o.CultureName, windows.Name, StringComparison.OrdinalIgnoreCase))
               ?? languages.FirstOrDefault(o => string.Equals(
                   CultureInfo.GetCultureInfo(o.CultureName).TwoLetterISOLanguageName,
                   windows.TwoLetterISOLanguageName,
                   StringComparison.OrdinalIgnoreCase))
               ?? Find(DefaultCultureName)!;
    }

    /// <summary>The catalog entry with this culture name, or null.</summary>
    public static AppLanguageOption? Find(string? cultureName)
    {
        return All.FirstOrDefault(o => string.Equals(o.CultureName, cultureName ?? string.Empty, StringComparison.OrdinalIgnoreCase));
    }
}
