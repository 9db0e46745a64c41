/*
 * A modal WPF dialog searches one chat session's local history as the user types, and hands back
 * the chosen hit through SelectedHit with DialogResult true. Each text change advances a
 * generation counter, cancels the previous token and waits 220 ms. Only the newest generation then
 * queries the local database on a worker thread and refills the Results collection bound to the
 * list. Escape or the close button end the dialog with false. Each hit becomes a
 * ChatHistorySearchItem that picks a sender name, flattens whitespace in the preview, formats the
 * time relative to today, and shows a default avatar that a background load may later replace.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PigeonChat.Localization;
using PigeonChat.LocalDb;
using PigeonChat.MobileTcp;

namespace PigeonChat.Views;

public partial class ChatHistorySearchWindow : BaseWindow
{
    private readonly string _accountUid;
    private readonly string _sessionId;
    private readonly bool _isGroup;
    private readonly string _sessionTitle;
    private readonly string? _initialKeyword;
    /// <summary>
    /// Belongs to the latest debounced search, and is cancelled and replaced on every keystroke.
    /// </summary>
    private CancellationTokenSource? _searchCts;
    /// <summary>
    /// A search whose captured value no longer equals this counter has been superseded and must
    /// leave the results and hint untouched.
    /// </summary>
    private int _searchGeneration;

    /// <summary>
    /// Set only by ConfirmSelection just before the dialog closes with true, so it stays null when
    /// the dialog is dismissed.
    /// </summary>
    public ChatHistorySearchHit? SelectedHit { get; private set; }

    public ChatHistorySearchWindow(
        string sessionId,
        bool isGroup,
        string? sessionTitle = null,
        string? initialKeyword = null)
    {
        // Captured once, so every query this window runs uses the same account.
        _accountUid = MobileTcpDebugLoginSettings.LoginUserId;
        _sessionId = sessionId?.Trim() ?? string.Empty;
        _isGroup = isGroup;
        // A blank title falls back to the trimmed session id, which the result rows then show as
        // the peer name in a one-to-one chat.
        _sessionTitle = string.IsNullOrWhiteSpace(sessionTitle) ? _sessionId : sessionTitle.Trim();
        _initialKeyword = string.IsNullOrWhiteSpace(initialKeyword) ? null : initialKeyword.Trim();

        InitializeComponent();
        ResultList.ItemsSource = Results;

        // Setting Text here raises TextChanged, so an initial keyword starts a debounced search as
        // soon as the window loads.
        Loaded += (_, _) =>
        {
            if (_initialKeyword != null)
            {
                KeywordBox.Text = _initialKeyword;
                KeywordBox.CaretIndex = KeywordBox.Text.Length;
            }

            KeywordBox.Focus();
            Keyboard.Focus(KeywordBox);
        };
    }

    public ObservableCollection<ChatHistorySearchItem> Results { get; } = new();

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void KeywordBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }

        DialogResult = false;
        Close();
    }

    private void KeywordBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        _ = DebouncedSearchAsync();
    }

    private async Task DebouncedSearchAsync()
    {
        // Steps run in this order: claim a new generation, cancel the older wait or query, then
        // create a fresh token for this one.
        var generation = Interlocked.Increment(ref _searchGeneration);
        _searchCts?.Cancel();
        _searchCts = new CancellationTokenSource();
        var token = _searchCts.Token;

        try
        {
            // If another keystroke arrives within the 220 ms, this delay is cancelled and the call
            // returns without searching.
            await Task.Delay(220, token);
        }
        catch (TaskCanceledException)
        {
            return;
        }

        if (generation != _searchGeneration)
        {
            return;
        }

        await RunSearchAsync(KeywordBox.Text ?? string.Empty, token, generation);
    }

    private async Task RunSearchAsync(string keyword, CancellationToken token, int generation)
    {
        var trimmed = keyword.Trim();
        // An empty or whitespace-only keyword clears the list and shows the placeholder, and no
        // query is made.
        if (string.IsNullOrEmpty(trimmed))
        {
            Results.Clear();
            EmptyHint.Text = L10n.S("HistSearch_Placeholder");
            EmptyHint.Visibility = Visibility.Visible;
            return;
        }

        EmptyHint.Text = L10n.S("HistSearch_Searching");
        EmptyHint.Visibility = Visibility.Visible;

        IReadOnlyList<ChatHistorySearchHit> hits;
        try
        {
            // The token only stops the work if it is cancelled before the work starts. A running
            // query is not interrupted: its result is dropped by the generation check below.
            hits = await Task.Run(
                () => LocalDbService.SearchChatHistory(_accountUid, _isGroup, _sessionId, trimmed),
                token);
        }
        catch (TaskCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic($"chat history search ui failed: {ex.Message}");
            // A failure from a superseded search must not wipe out results that a newer search has
            // shown.
            if (generation != _searchGeneration)
            {
                return;
            }

            Results.Clear();
            EmptyHint.Text = L10n.S("HistSearch_SearchFailed");
            EmptyHint.Visibility = Visibility.Visible;
            return;
        }

        if (generation != _searchGeneration || token.IsCancellationRequested)
        {
            return;
        }

        Results.Clear();
        foreach (var hit in hits)
        {
            Results.Add(ChatHistorySearchItem.FromHit(hit, _isGroup, _sessionTitle));
        }

        if (Results.Count == 0)
        {
            EmptyHint.Text = L10n.S("HistSearch_NoResults");
            EmptyHint.Visibility = Visibility.Visible;
        }
        else
        {
            EmptyHint.Visibility = Visibility.Collapsed;
        }
    }

    private void ResultList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        ConfirmSelection();
    }

    /// <summary>
    /// Any new selection, whether by a single click or by keyboard, confirms it at once and closes
    /// the dialog.
    /// </summary>
    private void ResultList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (e.AddedItems.Count > 0)
        {
            ConfirmSelection();
        }
    }

    private void ConfirmSelection()
    {
        // Guards against a deselection or a clear of the list, where SelectedItem is null.
        if (ResultList.SelectedItem is not ChatHistorySearchItem item)
        {
            return;
        }

        SelectedHit = item.Hit;
        DialogResult = true;
        Close();
    }
}

/// <summary>搜索结果行（含头像）。</summary>
public sealed class ChatHistorySearchItem : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    private ImageSource? _avatar;

    public ChatHistorySearchHit Hit { get; init; } = null!;
    public string DisplayName { get; init; } = string.Empty;
    public string Preview { get; init; } = string.Empty;
    public string TimeText { get; init; } = string.Empty;

    public ImageSource? Avatar
    {
        get => _avatar;
        set
        {
            // Comparing by reference means assigning the same image again raises no change event.
            if (ReferenceEquals(_avatar, value))
            {
                return;
            }

            _avatar = value;
            OnPropertyChanged();
        }
    }

    public static ChatHistorySearchItem FromHit(ChatHistorySearchHit hit, bool isGroup, string sessionTitle)
    {
        var selfUid = MobileTcpDebugLoginSettings.LoginUserId;
        var isSelf = string.Equals(hit.SenderId, selfUid, StringComparison.OrdinalIgnoreCase);
        string displayName;
        // Example: in a private chat, a hit whose SenderDisplayName equals its SenderId shows the
        // session title. In a group chat it shows that name or, if blank, the id.
        if (isSelf)
        {
            displayName = L10n.S("Main_Me");
        }
        else if (!string.IsNullOrWhiteSpace(hit.SenderDisplayName)
            && !string.Equals(hit.SenderDisplayName, hit.SenderId, StringComparison.OrdinalIgnoreCase))
        {
            displayName = hit.SenderDisplayName;
        }
        else if (!isGroup)
        {
            displayName = sessionTitle;
        }
        else
        {
            displayName = string.IsNullOrWhiteSpace(hit.SenderDisplayName)
                ? hit.SenderId
                : hit.SenderDisplayName;
        }

        var item = new ChatHistorySearchItem
        {
            Hit = hit,
            DisplayName = displayName,
            Preview = CollapseWhitespace(hit.Text),
            TimeText = FormatSearchTime(hit.DateMs)
        };

        var avatarUid = isSelf ? selfUid : hit.SenderId;
        // The default avatar gives the row an image at once; the 80 is passed to the avatar
        // service along with the name and uid.
        item.Avatar = ImAvatarService.GetDefaultAvatar(displayName, avatarUid, 80);
        // Loading is skipped without a uid or an application dispatcher. The callback assigns
        // Avatar, which notifies the bound row.
        if (!string.IsNullOrWhiteSpace(avatarUid) && Application.Current?.Dispatcher is { } dispatcher)
        {
            ImAvatarUiHelper.StartLoadUserAvatar(
                img => item.Avatar = img,
                avatarUid,
                null,
                displayName,
                dispatcher);
        }

        return item;
    }

    private static string CollapseWhitespace(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        // A null separator array splits on any whitespace, so "hi\n\n  there" becomes "hi there".
        return string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
    }

    private static string FormatSearchTime(long dateMs)
    {
        // A zero or negative timestamp is treated as unknown and shows no time.
        if (dateMs <= 0)
        {
            return string.Empty;
        }

        var time = DateTimeOffset.FromUnixTimeMilliseconds(dateMs).ToLocalTime();
        var now = DateTimeOffset.Now;
        // A message from today shows only the hour and minute, and one from an earlier day this
        // year uses a localized format. Older messages use year/month/day without zero padding.
        if (time.Date == now.Date)
        {
            return time.ToString("HH:mm");
        }

        if (time.Year == now.Year)
        {
            return time.ToString(L10n.S("HistSearch_DateFormatSameYear"));
        }

        return time.ToString("yyyy/M/d");
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
