/*
 * Dialog that looks up a user by email or numeric ID and returns the profile it finds. A search
 * starts from the Enter key or the button. The input is validated locally, then the lookup goes to
 * the IM HTTP API with the logged-in user's ID and token. On success FoundProfile is set and the
 * window closes with a true dialog result; on any failure the window stays open with a message in
 * ErrorText.
 */
using PigeonChat.Localization;
using PigeonChat.MobileTcp;
using PigeonChat.Utils;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PigeonChat.Views;

public partial class FindFriendWindow : BaseWindow
{
    public ImFriendProfile? FoundProfile { get; private set; }

    public FindFriendWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => { QueryBox.Focus(); Keyboard.Focus(QueryBox); };
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close(sender, null);

    private void QueryBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            // Marking the key handled stops Enter from reaching other handlers. The search runs
            // without being awaited because SearchAsync catches its own errors.
            _ = SearchAsync();
        }
    }

    private void SearchButton_Click(object sender, RoutedEventArgs e) => _ = SearchAsync();

    private async Task SearchAsync()
    {
        ClearError();
        var query = (QueryBox.Text ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(query))
        {
            ShowError(L10n.S("FindFriend_IdEmpty"));
            return;
        }

        var isEmail = EmailPattern.IsMatch(query);
        if (!isEmail && !UidPattern.IsMatch(query))
        {
            ShowError(L10n.S("FindFriend_InvalidId"));
            return;
        }

        // Only ID input can be checked against the local user here. An email lookup is checked
        // against the returned profile further down.
        if (!isEmail && PeerRelationHelper.IsLocalUser(query))
        {
            ShowError(L10n.S("TcpErr_CannotAddSelf"));
            return;
        }

        if (!MobileTcpDebugLoginSettings.Enabled || string.IsNullOrWhiteSpace(MobileTcpDebugLoginSettings.LoginToken))
        {
            ShowError(L10n.S("FindFriend_NotLoggedIn"));
            return;
        }

        SearchButton.IsEnabled = false;
        SearchButton.Content = L10n.S("FindFriend_Searching");
        try
        {
            // Exactly one of the email and ID arguments is non-null, depending on isEmail.
            var profile = await ImHttpApi.QueryFriendInfoAsync(
                MobileTcpDebugLoginSettings.LoginUserId,
                isEmail,
                isEmail ? query : null,
                isEmail ? null : query,
                MobileTcpDebugLoginSettings.LoginToken!);

            if (profile == null || string.IsNullOrWhiteSpace(profile.UserId))
            {
                ShowError(L10n.S("FindFriend_NotFound"));
                return;
            }

            if (PeerRelationHelper.IsLocalUser(profile.UserId))
            {
                ShowError(L10n.S("TcpErr_CannotAddSelf"));
                return;
            }

            FoundProfile = profile;
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic($"find friend failed: {ex.Message}");
            ShowError(L10n.S("FindFriend_NetworkRetry"));
        }
        finally
        {
            // This runs on every exit path, including after a successful Close, so the button is
            // always restored.
            SearchButton.IsEnabled = true;
            SearchButton.Content = L10n.S("FindFriend_StartSearch");
        }
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    private void ClearError()
    {
        ErrorText.Text = string.Empty;
        ErrorText.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// An ID may contain only digits and underscores. An email needs a single @ with no whitespace
    /// and at least one dot after it.
    /// </summary>
    private static readonly Regex UidPattern = new(@"^[0-9_]+$", RegexOptions.Compiled);
    private static readonly Regex EmailPattern = new(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
}
