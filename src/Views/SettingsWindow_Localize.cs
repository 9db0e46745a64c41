/*
 * Handles global language and theme changes on the window's UI thread through Dispatcher.Invoke; a
 * language change re-renders texts, mode names and flow direction, while a theme change only
 * resyncs the selected mode.
 */
using System;
using System.Data.Common;
using PigeonChat.Localization;
using PigeonChat.LocalDb;
using PigeonChat.MobileTcp;

namespace PigeonChat.Views;

public partial class SettingsWindow
{
    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        Dispatcher.Invoke(() =>
        {
            ApplyLocalizedTexts();
            RefreshColorModeDisplayNames();
            ApplyFlowDirection();
        });
    }

    private void OnThemeChanged(object? sender, EventArgs e)
    {
        Dispatcher.Invoke(SyncColorModeSelection);
    }
}
