/*
 * Runs the QR login window by binding a login view model, starting its QR login once the window
 * loads and reacting to its success and failure events. On success it opens the main window for
 * the returned user and closes itself. While open, it follows language changes, and on close it
 * unhooks that handler and cancels the view model.
 */
using System;
using System.Windows;
using Application = System.Windows.Application;

namespace PigeonChat.Views;

public partial class Login : BaseWindow
{
    private readonly PigeonChat.ViewModels.LoginViewModel _viewModel = new();

    public Login()
    {
        InitializeComponent();
        DataContext = _viewModel;
        ApplyLocalizedUi();
        PigeonChat.Localization.AppLocalizationSettings.LanguageChanged += OnLanguageChanged;
        Closed += (_, _) =>
        {
            // The settings event is static, so without this unsubscribe it would keep a reference
            // to this closed window.
            PigeonChat.Localization.AppLocalizationSettings.LanguageChanged -= OnLanguageChanged;
            _viewModel.Cancel();
        };
        Loaded += async (_, _) => await _viewModel.StartQrLoginAsync();
        _viewModel.LoginSucceeded += OnLoginSucceeded;
        _viewModel.LoginFailed += message => new AlertWindow().ShowDialog(message);
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        // Dispatcher.Invoke runs the UI updates on the window's own thread, whichever thread
        // raised the event.
        Dispatcher.Invoke(() =>
        {
            ApplyLocalizedUi();
            _viewModel.RefreshLocalizedStatus();
        });
    }

    private void ApplyLocalizedUi()
    {
        FlowDirection = PigeonChat.Localization.L10n.Culture.TextInfo.IsRightToLeft
            ? FlowDirection.RightToLeft
            : FlowDirection.LeftToRight;
        LoginScanTitleText.Text = PigeonChat.Localization.L10n.S("Login_ScanTitle");
        CloseLoginButton.ToolTip = PigeonChat.Localization.L10n.S("Login_Close");
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // Shuts down the whole application rather than only closing this window.
        Application.Current.Shutdown();
    }

    private void OnLoginSucceeded(PigeonChat.Models.User user)
    {
        var mainWindow = new MainWindow(user, true);
        // The new window is registered as the application's main window before this login window
        // closes.
        Application.Current.MainWindow = mainWindow;
        mainWindow.Show();
        Close();
    }
}
