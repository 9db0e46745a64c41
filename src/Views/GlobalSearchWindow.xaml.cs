/*
 * A modal search over friends, groups and local chat history. Each keystroke starts a debounced
 * search: it bumps a generation counter, cancels the previous token and waits 180 ms, and only the
 * newest run may publish results. BuildResults runs on the thread pool and produces up to three
 * sections, each a header followed by at most eight hits. Chat history is searched only when a
 * login user id exists. Enter, a double-click or a click on a non-header row sets SelectedItem and
 * closes with DialogResult true; Escape or the close button closes with false.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PigeonChat.LocalDb;
using PigeonChat.Localization;
using PigeonChat.Models;
using PigeonChat.MobileTcp;
using Color = System.Windows.Media.Color;

namespace PigeonChat.Views;

/// <summary>
/// One result row. It is either a section header, which has only a Title, or a hit carrying the
/// peer id and alarm type used to open the chat. Chat-history hits also carry the keyword, hit
/// count, fingerprint and date.
/// </summary>
public sealed class GlobalSearchItem
{
    public GlobalSearchKind Kind { get; init; }
    public string Title { get; init; } = string.Empty;
    public string Subtitle { get; init; } = string.Empty;
    public System.Windows.Media.ImageSource? Avatar { get; init; }
    public string PeerId { get; init; } = string.Empty;
    public int AlarmType { get; init; }
    public string? Keyword { get; init; }
    public int ResultCount { get; init; }
    public string? FingerPrint { get; init; }
    public long DateMs { get; init; }
    public bool IsGroupChat { get; init; }
    public bool IsHeader => Kind == GlobalSearchKind.Header;
    /// <summary>
    /// Headers are not selectable, and TryAcceptSelected ignores any row that is not selectable.
    /// </summary>
    public bool IsSelectable => !IsHeader;
    public bool HasSubtitle => !string.IsNullOrWhiteSpace(Subtitle);

    public static GlobalSearchItem Header(string title) => new()
    {
        Kind  = GlobalSearchKind.Header,
        Title = title
    };
}

public partial class GlobalSearchWindow : BaseWindow
{
    /// <summary>
    /// This cap is applied with Take for friends and groups and is passed as the limit to the
    /// chat-history query. A result list therefore holds at most 3 headers and 24 hits.
    /// </summary>
    private const int MaxPerSection = 8;

    private readonly IReadOnlyList<Friend>          _friends;
    private readonly IReadOnlyList<Group>           _groups;
    private readonly IReadOnlyList<ConversationItem> _conversations;
    private readonly string _accountUid;
    /// <summary>
    /// The token source cancels a pending debounce delay, and the generation number identifies the
    /// newest search so older runs discard their results.
    /// </summary>
    private CancellationTokenSource? _searchCts;
    private int _searchGeneration;

    public ObservableCollection<GlobalSearchItem> Results { get; } = new();
    public GlobalSearchItem? SelectedItem { get; private set; }

    public GlobalSearchWindow(
        IEnumerable<Friend>?         friends,
        IEnumerable<Group>?          groups,
        IEnumerable<ConversationItem>? conversations)
    {
        // The input sequences are copied into lists, so BuildResults enumerates fixed collections
        // on a background thread; a null input becomes an empty list.
        _friends       = friends?.ToList() ?? new List<Friend>();
        _groups        = groups?.ToList() ?? new List<Group>();
        _conversations = conversations?.ToList() ?? new List<ConversationItem>();
        // An empty account uid makes AppendChatHistory skip the database search.
        _accountUid    = MobileTcpDebugLoginSettings.LoginUserId ?? string.Empty;
        InitializeComponent();
        ResultList.ItemsSource = Results;
        Loaded += (_, _) =>
        {
            KeywordBox.Focus();
            Keyboard.Focus(KeywordBox);
        };
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void KeywordBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            DialogResult = false;
            Close();
            return;
        }

        if (e.Key == Key.Enter)
        {
            TryAcceptSelected();
            e.Handled = true;
        }
    }

    private void KeywordBox_TextChanged(object sender, TextChangedEventArgs e)
        => _ = DebouncedSearchAsync();

    private async Task DebouncedSearchAsync()
    {
        // Example: typing "a" then "b" quickly gives generations 1 and 2. The second call cancels
        // the first token, so the first delay throws and returns, and only generation 2 searches
        // after 180 ms.
        var generation = Interlocked.Increment(ref _searchGeneration);
        _searchCts?.Cancel();
        _searchCts = new CancellationTokenSource();
        var token = _searchCts.Token;

        try
        {
            await Task.Delay(180, token);
        }
        catch (TaskCanceledException)
        {
            return;
        }

        if (generation != Volatile.Read(ref _searchGeneration))
            return;

        // The text is read here on the UI thread, before the work moves to the thread pool.
        var keyword = KeywordBox.Text?.Trim() ?? string.Empty;
        var results = await Task.Run(() => BuildResults(keyword), token);
        // Results from a run that was overtaken while searching are dropped rather than
        // overwriting newer ones.
        if (token.IsCancellationRequested || generation != Volatile.Read(ref _searchGeneration))
            return;

        Results.Clear();
        foreach (var item in results)
            Results.Add(item);

        // The empty hint appears only for a non-blank keyword that produced no rows.
        EmptyHint.Visibility = string.IsNullOrEmpty(keyword) || Results.Count > 0
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    /// <summary>
    /// Sections are built in a fixed order: friends, groups, then chat history. A section's header
    /// is added only when that section has matches.
    /// </summary>
    private List<GlobalSearchItem> BuildResults(string keyword)
    {
        var list = new List<GlobalSearchItem>();
        if (string.IsNullOrWhiteSpace(keyword))
            return list;

        AppendFriends(list, keyword);
        AppendGroups(list, keyword);
        AppendChatHistory(list, keyword);
        return list;
    }

    private void AppendFriends(List<GlobalSearchItem> list, string keyword)
    {
        // A friend matches when its name, uid or numeric id contains the keyword, ignoring case;
        // keyword "12" matches a friend whose Id is 312.
        var matches = _friends
            .Where(f => Contains(f.Name, keyword)
                     || Contains(f.UserUid, keyword)
                     || Contains(f.Id.ToString(), keyword))
            .Take(MaxPerSection)
            .ToList();

        if (matches.Count == 0)
            return;

        list.Add(GlobalSearchItem.Header(L10n.S("Contacts_Friends")));
        foreach (var f in matches)
        {
            // The peer id prefers the uid and falls back to the numeric id text. The title falls
            // back to the peer id when the name is blank.
            var peerId = string.IsNullOrWhiteSpace(f.UserUid) ? f.Id.ToString() : f.UserUid;
            list.Add(new GlobalSearchItem
            {
                Kind      = GlobalSearchKind.Friend,
                Title     = string.IsNullOrWhiteSpace(f.Name) ? peerId : f.Name,
                Subtitle  = peerId,
                Avatar    = f.Avatar,
                PeerId    = peerId,
                AlarmType = MobileTcpConst.AlarmTypeFriendChat
            });
        }
    }

    private void AppendGroups(List<GlobalSearchItem> list, string keyword)
    {
        var matches = _groups
            .Where(g => Contains(g.Name, keyword)
                     || Contains(g.GroupUid, keyword)
                     || Contains(g.Id.ToString(), keyword))
            .Take(MaxPerSection)
            .ToList();

        if (matches.Count == 0)
            return;

        list.Add(GlobalSearchItem.Header(L10n.S("Tcp_GroupChat")));
        foreach (var g in matches)
        {
            // Groups use the same fallbacks, with GroupUid in place of UserUid.
            var peerId = string.IsNullOrWhiteSpace(g.GroupUid) ? g.Id.ToString() : g.GroupUid;
            list.Add(new GlobalSearchItem
            {
                Kind      = GlobalSearchKind.Group,
                Title     = string.IsNullOrWhiteSpace(g.Name) ? peerId : g.Name,
                Subtitle  = peerId,
                Avatar    = g.Avatar,
                PeerId    = peerId,
                AlarmType = MobileTcpConst.AlarmTypeGroupChat
            });
        }
    }

    private void AppendChatHistory(List<GlobalSearchItem> list, string keyword)
    {
        if (string.IsNullOrWhiteSpace(_accountUid))
            return;

        var hits = LocalDbService.SearchChatHistorySummary(_accountUid, keyword, MaxPerSection);
        if (hits.Count == 0)
            return;

        list.Add(GlobalSearchItem.Header(L10n.S("GlobalSearch_ChatHistory")));
        foreach (var hit in hits)
        {
            var title    = ResolveSessionTitle(hit);
            var avatar   = ResolveSessionAvatar(hit, title);
            // One hit shows the matched text with its whitespace collapsed, while several hits
            // show a localized count instead. For example, ResultCount 1 with "hi\n  there" gives
            // "hi there".
            var subtitle = hit.ResultCount <= 1
                ? Collapse(hit.Text)
                : L10n.F("GlobalSearch_RelatedCount", hit.ResultCount);
            list.Add(new GlobalSearchItem
            {
                Kind        = GlobalSearchKind.ChatHistory,
                Title       = title,
                Subtitle    = subtitle,
                Avatar      = avatar,
                PeerId      = hit.SessionId,
                AlarmType   = hit.IsGroup ? MobileTcpConst.AlarmTypeGroupChat : MobileTcpConst.AlarmTypeFriendChat,
                Keyword     = keyword,
                ResultCount = hit.ResultCount,
                FingerPrint = hit.FingerPrint,
                DateMs      = hit.DateMs,
                IsGroupChat = hit.IsGroup
            });
        }
    }

    /// <summary>
    /// The title is looked up in order: the group or friend list, matched by uid or numeric id
    /// ignoring case; then a conversation whose DataId matches and whose alarm type agrees with
    /// group versus non-group; then the raw session id. Entries with a blank name are passed over.
    /// </summary>
    private string ResolveSessionTitle(ChatHistorySummaryHit hit)
    {
        if (hit.IsGroup)
        {
            var g = _groups.FirstOrDefault(gr =>
                string.Equals(gr.GroupUid, hit.SessionId, StringComparison.OrdinalIgnoreCase)
                || string.Equals(gr.Id.ToString(), hit.SessionId, StringComparison.OrdinalIgnoreCase));
            if (g is not null && !string.IsNullOrWhiteSpace(g.Name))
                return g.Name;
        }
        else
        {
            var f = _friends.FirstOrDefault(fr =>
                string.Equals(fr.UserUid, hit.SessionId, StringComparison.OrdinalIgnoreCase)
                || string.Equals(fr.Id.ToString(), hit.SessionId, StringComparison.OrdinalIgnoreCase));
            if (f is not null && !string.IsNullOrWhiteSpace(f.Name))
                return f.Name;
        }

        var conv = _conversations.FirstOrDefault(c =>
            string.Equals(c.DataId, hit.SessionId, StringComparison.OrdinalIgnoreCase)
            && (hit.IsGroup ? c.AlarmType == MobileTcpConst.AlarmTypeGroupChat : c.AlarmType != MobileTcpConst.AlarmTypeGroupChat));
        if (conv is not null && !string.IsNullOrWhiteSpace(conv.Name))
            return conv.Name;

        return hit.SessionId;
    }

    /// <summary>
    /// The avatar uses the same order, but its conversation fallback matches DataId alone, ignoring
    /// alarm type. If nothing matches, ImAvatarService builds a default avatar from the resolved
    /// title and session id.
    /// </summary>
    private System.Windows.Media.ImageSource? ResolveSessionAvatar(ChatHistorySummaryHit hit, string title)
    {
        if (hit.IsGroup)
        {
            var g = _groups.FirstOrDefault(gr =>
                string.Equals(gr.GroupUid, hit.SessionId, StringComparison.OrdinalIgnoreCase)
                || string.Equals(gr.Id.ToString(), hit.SessionId, StringComparison.OrdinalIgnoreCase));
            if (g?.Avatar is not null)
                return g.Avatar;
        }
        else
        {
            var f = _friends.FirstOrDefault(fr =>
                string.Equals(fr.UserUid, hit.SessionId, StringComparison.OrdinalIgnoreCase)
                || string.Equals(fr.Id.ToString(), hit.SessionId, StringComparison.OrdinalIgnoreCase));
            if (f?.Avatar is not null)
                return f.Avatar;
        }

        var conv = _conversations.FirstOrDefault(c =>
            string.Equals(c.DataId, hit.SessionId, StringComparison.OrdinalIgnoreCase));
        return conv?.Avatar ?? ImAvatarService.GetDefaultAvatar(title, hit.SessionId);
    }

    /// <summary>
    /// Null or empty text never matches. BuildResults never passes a blank keyword here.
    /// </summary>
    private static bool Contains(string? text, string keyword)
        => !string.IsNullOrEmpty(text)
           && text.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0;

    private static string Collapse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return string.Empty;
        // Splitting with null separators splits on any whitespace, and RemoveEmptyEntries drops
        // the gaps, so runs of spaces or newlines become single spaces.
        return string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
    }

    private void ResultList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        => TryAcceptSelected();

    private void ResultList_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is not DependencyObject dep)
            return;

        // ContainerFromElement returns null for clicks outside a row, such as empty list space, so
        // only clicks on a row accept the selection.
        var item = ItemsControl.ContainerFromElement(ResultList, dep) as ListBoxItem;
        if (item is null)
            return;

        // The item accepted is taken from ResultList.SelectedItem rather than from the container,
        // so header rows are still rejected.
        if (ResultList.SelectedItem is GlobalSearchItem g && g.IsSelectable)
            TryAcceptSelected();
    }

    /// <summary>
    /// SelectedItem is set before DialogResult so the caller can read it once ShowDialog returns.
    /// Setting DialogResult requires the window to have been opened with ShowDialog.
    /// </summary>
    private void TryAcceptSelected()
    {
        if (ResultList.SelectedItem is not GlobalSearchItem item || !item.IsSelectable)
            return;

        SelectedItem = item;
        DialogResult = true;
        Close();
    }
}
