/*
 * Lock dialog that tries to unlock the vault as soon as it loads and again from the Unlock button.
 * Success sets Unlocked and DialogResult to true and closes; failure shows the error and
 * re-enables the button. The other-account and close buttons close with both false, which the
 * startup caller treats as a fall-back to login.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using PigeonChat.Infrastructure;
using PigeonChat.Localization;

namespace PigeonChat.Views;

public partial class AppLockWindow : BaseWindow
{
    public AppLockWindow()
    {
        InitializeComponent();
        ApplyLocalizedTexts();
        // The first unlock attempt starts automatically once the window has loaded.
        Loaded += async (_, _) => await TryUnlockAsync();
    }

    public bool Unlocked { get; private set; }

    private void ApplyLocalizedTexts()
    {
        TitleText.Text = L10n.S("AppLock_WindowTitle");
        HeadlineText.Text = L10n.S("AppLock_Headline");
        HintText.Text = L10n.S("AppLock_Hint");
        UnlockButton.Content = L10n.S("AppLock_Unlock");
        UseLoginButton.Content = L10n.S("AppLock_UseOtherAccount");
        StatusText.Text = string.Empty;
    }

    private async void UnlockButton_Click(object sender, RoutedEventArgs e)
    {
        await TryUnlockAsync();
    }

    private async Task TryUnlockAsync()
    {
        // Disabled during an attempt so a click cannot start a second one in parallel.
        UnlockButton.IsEnabled = false;
        StatusText.Text = L10n.S("AppLock_WaitingHello");
        try
        {
            await AppLockVault.UnlockAsync();
            Unlocked = true;
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            StatusText.Text = L10n.F("AppLock_UnlockFailedFormat", ex.Message);
            // The window stays open after a failure so the user can retry or switch to login.
            UnlockButton.IsEnabled = true;
        }
    }

    private void UseLoginButton_Click(object sender, RoutedEventArgs e)
    {
        Unlocked = false;
        DialogResult = false;
        Close();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Unlocked = false;
        DialogResult = false;
        Close();
    }

    protected override void MoveWindow(object sender, MouseButtonEventArgs e)
    {
        base.MoveWindow(sender, e);
    }
}
