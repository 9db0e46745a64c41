using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using PigeonChat.LocalDb;
using PigeonChat.Localization;
using PigeonChat.MobileTcp;
using PigeonChat.Models;
using PigeonChat.Services;
using PigeonChat.UserControls;
using PigeonChat.Utils;
using PigeonChat.ViewModels;

namespace PigeonChat.Views;

/// <summary>
/// The conversation part of the main window: the conversation list (load, selection, context
/// menu, drafts), opening a conversation into its message pane, paging its history, and the
/// history-sync refreshes that <see cref="HistoryBatchUiCoordinator"/> merges.
/// </summary>
public partial class MainWindow : IConversationOpenLoadHost, IHistoryBatchUiHost
{
    private ConversationOpenLoadCoordinator _openLoad = null!;
    private HistoryBatchUiCoordinator _historyBatchUi = null!;
    private ConversationPanePool _panes = null!;
    /// <summary>The conversation shown in the chat pane, whose composer text is its draft.</summary>
    private ConversationItem? _openedConversation;
    /// <summary>The row the conversation context menu was opened on.</summary>
    private ConversationItem? _menuConversation;
    /// <summary>Set while the list is refilled or its selection restored, so no open follows.</summary>
    private bool _suppressSelectionOpen;
    /// <summary>A user switch whose first page is not bound yet; warmups wait for it.</summary>
    private bool _userSwitchBusy;
    private readonly Stopwatch _switchWatch = new();

    partial void InitializeConversations()
    {
        _openLoad = new ConversationOpenLoadCoordinator(this);
        _historyBatchUi = new HistoryBatchUiCoordinator(this);
        _panes = new ConversationPanePool(
            MessagePaneContainer,
            (MessageTemplateSelector)FindResource("MessageTemplates"),
            MessagePane_ScrollChanged);
        ConversationList.ItemsSource = _conversations.Items;
        ConversationList.SelectionChanged += ConversationList_SelectionChanged;
        ConversationList.PreviewMouseRightButtonDown += ConversationList_PreviewMouseRightButtonDown;
        ConversationMenu.Opened += ConversationMenu_Opened;

        Action<HistoryMessageBatchStats> onBatch = _historyBatchUi.OnBatchApplied;
        var login = MobileTcpDebugLoginService.Instance;
        HistoryMessageBatchProcessor.BatchProcessed += onBatch;
        HistoryMessageBatchProcessor.SessionsClearedDuringBatch += OnHistorySessionsCleared;
        login.LoginSucceeded += OnConversationDataReady;
        ImLoginBootstrapNotifier.ProgressChanged += OnSyncProgressForConversations;
        _detachOnClose.Add(() =>
        {
            HistoryMessageBatchProcessor.BatchProcessed -= onBatch;
            HistoryMessageBatchProcessor.SessionsClearedDuringBatch -= OnHistorySessionsCleared;
            login.LoginSucceeded -= OnConversationDataReady;
            ImLoginBootstrapNotifier.ProgressChanged -= OnSyncProgressForConversations;
        });
        _detachOnClose.Add(SaveOpenConversationDraft);

        // A restored session already has its local store: the list shows before the server answers.
        if (DatabaseKeyManager.IsInitialized)
        {
            RefreshMessageConversationList(string.Empty);
        }
    }

    public ChatSessionViewModel Session => _session;

    public ConversationListViewModel Conversations => _conversations;

    /// <summary>The conversation selected in the list, or null.</summary>
    public ConversationItem? SelectedConversation => ConversationList.SelectedItem as ConversationItem;

    /// <summary>
    /// Opens (creating the row if there is none yet) the chat with a friend or stranger
    /// (isSingleChat) or a group, and shows the messages tab.
    /// </summary>
    public void OpenConversation(string dataId, bool isSingleChat)
    {
        if (string.IsNullOrWhiteSpace(dataId))
            return;

        _shell.SetNav(MainNavMode.Messages);
        var conversation = FindConversation(dataId, isSingleChat) ?? InsertNewConversation(dataId, isSingleChat);
        if (ReferenceEquals(ConversationList.SelectedItem, conversation))
        {
            SwitchToConversation(conversation);
        }
        else
        {
            ConversationList.SelectedItem = conversation;
        }

        ConversationList.ScrollIntoView(conversation);
    }

    partial void OpenSearchResult(GlobalSearchItem item)
    {
        if (item.IsHeader || string.IsNullOrWhiteSpace(item.PeerId))
            return;

        var isSingleChat = item.Kind == GlobalSearchKind.ChatHistory
            ? !item.IsGroupChat
            : item.AlarmType != MobileTcpConst.AlarmTypeGroupChat;
        OpenConversation(item.PeerId, isSingleChat);
        if (item.Kind != GlobalSearchKind.ChatHistory)
            return;

        // Several hits in one chat are listed first, as on the phone; a single hit opens at it.
        var fingerPrint = item.FingerPrint;
        if (item.ResultCount > 1)
        {
            var search = new ChatHistorySearchWindow(item.PeerId, item.IsGroupChat, item.Title, item.Keyword) { Owner = this };
            search.ShowDialog();
            fingerPrint = search.SelectedHit?.FingerPrint;
        }

        if (!string.IsNullOrWhiteSpace(fingerPrint) && FindConversation(item.PeerId, isSingleChat) is { } conversation)
            _ = JumpToMessageAsync(conversation, fingerPrint!);
    }

    partial void OnLocalDataCleared()
    {
        // The wiped store keeps no draft of the open chat either.
        _openedConversation = null;
        CloseOpenConversation();
        _panes.ClearAll();
        _session.ClearAllSessionCaches();
        RefreshMessageConversationList(string.Empty);
    }

    /// <summary>
    /// After login the list is read again (filling rows for stored messages and repairing
    /// previews) and a conversation is opened.
    /// </summary>
    private void OnConversationDataReady() =>
        Dispatcher.BeginInvoke(async () =>
        {
            _suppressSelectionOpen = true;
            try
            {
                await _conversations.ReloadAsync(runBootstrap: true);
            }
            catch (Exception ex)
            {
                MobileTcpDebugLoginService.LogStatic("conversation list load failed: " + ex.Message);
            }
            finally
            {
                _suppressSelectionOpen = false;
            }

            RestoreConversationSelectionSilent(_session.ActiveDataId ?? string.Empty);
            TryOpenSelectedOrDefaultConversationNow();
        });

    /// <summary>The sync overlay going away ends the first sync: merged batches apply at once.</summary>
    private void OnSyncProgressForConversations(ImLoginBootstrapProgress progress)
    {
        if (!progress.IsVisible)
        {
            Dispatcher.BeginInvoke(() => _historyBatchUi.FlushImmediately());
        }
    }

    /// <summary>
    /// Chats cleared on another device (a clear row in the history sync) lose their cached panes
    /// and pages; the open one keeps its pane and is read again, as a clear over TCP is.
    /// </summary>
    private void OnHistorySessionsCleared(string accountUid, IReadOnlyList<HistoryClearedSession> sessions) =>
        Dispatcher.BeginInvoke(() =>
        {
            foreach (var cleared in sessions)
            {
                if (cleared.IsGroup ? !IsCurrentGroupChat(cleared.SessionId) : !IsCurrentSingleChat(cleared.SessionId))
                {
                    _panes.Remove(cleared.IsGroup
                        ? ChatSessionViewModel.ResolveGroupMessageCacheKey(cleared.SessionId)
                        : ChatSessionViewModel.ResolveMessageCacheKey(cleared.SessionId));
                }

                ReloadAfterClear(cleared.SessionId, cleared.IsGroup);
            }
        });

    private ConversationItem? FindConversation(string dataId, bool isSingleChat) =>
        _conversations.Items.FirstOrDefault(c =>
            c.IsSingleChat == isSingleChat && PeerSessionIdHelper.Equals(c.DataId, dataId));

    /// <summary>
    /// A chat without a stored conversation (from a profile or a search) gets a row under the
    /// pinned ones; the store gets it with the first message or draft, as on the phone, and a
    /// reload before that drops the row while the chat stays open.
    /// </summary>
    private ConversationItem InsertNewConversation(string dataId, bool isSingleChat)
    {
        var friend = isSingleChat ? _shell.Friends.FirstOrDefault(f => f.UserUid == dataId) : null;
        var group = isSingleChat ? null : _shell.Groups.FirstOrDefault(g => g.GroupUid == dataId);
        var name = friend?.Name ?? group?.Name ?? dataId;
        var conversation = new ConversationItem
        {
            DataId = dataId,
            AlarmType = !isSingleChat ? MobileTcpConst.AlarmTypeGroupChat
                : PeerRelationHelper.IsFriend(dataId) || PeerRelationHelper.IsSystemAccount(dataId) ? MobileTcpConst.AlarmTypeFriendChat
                : MobileTcpConst.AlarmTypeGuestChat,
            Name = name,
            Avatar = friend?.Avatar ?? group?.Avatar ?? DefaultAvatarGenerator.Generate(name, dataId),
        };
        _conversations.Items.Insert(_conversations.Items.TakeWhile(c => c.IsPinned).Count(), conversation);
        return conversation;
    }

    private void ConversationList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressSelectionOpen || ConversationList.SelectedItem is not ConversationItem conversation)
            return;

        SwitchToConversation(conversation);
    }

    /// <summary>
    /// Makes the conversation the active one and shows its pane at once; a pager already loaded
    /// is shown as it is and refreshed, otherwise its latest page loads off the UI thread.
    /// </summary>
    private void SwitchToConversation(ConversationItem conversation)
    {
        if (!ImConversationActionService.IsChatAlarmType(conversation.AlarmType))
        {
            OpenFriendRequestsRow(conversation);
            return;
        }

        var isSingle = conversation.IsSingleChat;
        var dataId = conversation.DataId;
        if (_session.IsActiveConversation(conversation) && _session.ActivePager is { IsLoaded: true })
        {
            _openedConversation = conversation;
            ShowChatPane(conversation);
            return;
        }

        SaveOpenConversationDraft();
        RestoreComposeDraft(conversation);
        var cacheKey = isSingle
            ? ChatSessionViewModel.ResolveMessageCacheKey(dataId)
            : ChatSessionViewModel.ResolveGroupMessageCacheKey(dataId);
        var generation = _session.BeginSwitch(dataId, isSingle);
        var pager = _session.GetOrCreatePager(cacheKey);
        ActivateConversation(conversation, pager, cacheKey);
        ShowChatPane(conversation);
        _conversations.ClearUnreadInPlace(conversation);
        _switchWatch.Restart();

        if (pager.IsLoaded)
        {
            _panes.Activate(cacheKey, pager.Messages);
            ScrollConversationToEnd(false);
            _ = _openLoad.ReloadOpenConversationMessagesAsync(conversation);
            _session.TrySendReadReceiptForSession(dataId, isSingle, pager.Messages, SelfDisplayName);
            return;
        }

        _userSwitchBusy = true;
        // The pane shows hidden until the first page is bound and scrolled to its end.
        _panes.Activate(cacheKey, pager.Messages, contentSettle: true);
        _ = isSingle
            ? _openLoad.LoadAndOpenFriendConversationAsync(generation, conversation, pager, cacheKey)
            : _openLoad.LoadAndOpenGroupConversationAsync(generation, conversation, pager, cacheKey);
    }

    /// <summary>
    /// A row that is no chat ("New friends") opens the friend requests, as the contacts category
    /// does: its unread goes (stored here, as SetReadOrUnread takes chats only) and the chat that
    /// was open stays selected, so a second click opens the window again. The window opens after
    /// the selection change (a mouse press) is done.
    /// </summary>
    private void OpenFriendRequestsRow(ConversationItem row)
    {
        row.MsgNum = 0;
        LocalDbService.MarkConversationRead(MobileTcpDebugLoginSettings.LoginUserId, row.AlarmType, row.DataId);
        RestoreConversationSelectionSilent(_session.ActiveDataId ?? string.Empty);
        Dispatcher.BeginInvoke(OpenFriendRequests);
    }

    private void ActivateConversation(ConversationItem conversation, ConversationMessagePager pager, int cacheKey)
    {
        _session.ActivateSession(conversation.DataId, conversation.IsSingleChat, pager, cacheKey);
        _session.WithFriend = conversation.IsSingleChat;
        _session.SetActiveAlarmType(conversation.AlarmType);
    }

    private void ShowChatPane(ConversationItem conversation)
    {
        ChatTitleText.Text = conversation.Name;
        TypingHintText.Text = string.Empty;
        var calls = conversation.IsSingleChat ? Visibility.Visible : Visibility.Collapsed;
        VoiceCallButton.Visibility = calls;
        VideoCallButton.Visibility = calls;
        ChatHeader.Visibility = Visibility.Visible;
        ChatHeaderButtons.Visibility = Visibility.Visible;
        ComposerPanel.Visibility = Visibility.Visible;
        MessagePaneContainer.Visibility = Visibility.Visible;
        if (InfoSidebar.Visibility == Visibility.Visible)
            BindChatInfo();
    }

    /// <summary>Leaves the chat pane empty: no active session, no header or composer.</summary>
    private void CloseOpenConversation()
    {
        SaveOpenConversationDraft();
        _openedConversation = null;
        _composer.ComposeText = null;
        _composer.ClearPendingImage();
        _session.ActiveDataId = null;
        _session.ActivePager = null;
        _session.ActiveCacheKey = null;
        _session.ActiveAlarmType = null;
        _session.InvalidateInFlightLoads();
        _userSwitchBusy = false;
        ChatHeader.Visibility = Visibility.Collapsed;
        ChatHeaderButtons.Visibility = Visibility.Collapsed;
        ComposerPanel.Visibility = Visibility.Collapsed;
        InfoSidebar.Visibility = Visibility.Collapsed;
        ScrollToBottomButton.Visibility = Visibility.Collapsed;
        MessagePaneContainer.Visibility = Visibility.Collapsed;
    }

    // ---- drafts ----

    /// <summary>
    /// Stores what the composer holds (text and attachments) as the open conversation's draft,
    /// and shows it in its row; done when the chat is left and when the window closes. An edit in
    /// progress is kept as the conversation's edit draft instead.
    /// </summary>
    private void SaveOpenConversationDraft()
    {
        if (_openedConversation is not { } open)
            return;

        if (_composer.ChatEditMode)
        {
            LocalDbService.TrySaveEditDraft(open.AlarmType, open.DataId, new ChatEditDraftRecord
            {
                FingerPrint = _composer.ChatEditFingerPrint ?? string.Empty,
                Content = _composer.ComposeText ?? string.Empty,
                OriginContent = _composer.ChatEditOriginContent ?? string.Empty,
            });
            return;
        }

        var text = _composer.ComposeText;
        var images = _composer.PendingImages.Select(p => p.FilePath).ToList();
        _conversations.SaveDraft(open.AlarmType, open.DataId, text, images);
    }

    /// <summary>
    /// Leaves the old chat's edit, quote and selection and fills the composer with the stored
    /// edit of the conversation being opened, else its draft (while no conversation owns the
    /// composer, so the composer's change callbacks save nothing; no typing notice goes out).
    /// </summary>
    private void RestoreComposeDraft(ConversationItem conversation)
    {
        _openedConversation = null;
        if (_composer.IsMultiSelectMode && _session.ActivePager is { } previous)
            _composer.ExitMultiSelectMode(previous.Messages);
        _composer.ClearEdit();
        _composer.ClearQuote();
        _composer.ClearPendingImage();
        var edit = LocalDbService.MayHaveEditDraft(conversation.AlarmType, conversation.DataId)
            ? LocalDbService.TryLoadEditDraft(conversation.AlarmType, conversation.DataId)
            : null;
        if (edit != null)
        {
            _composer.BeginEdit(conversation.DataId, !conversation.IsSingleChat, conversation.AlarmType,
                edit.FingerPrint, edit.OriginContent, edit.Content);
            _openedConversation = conversation;
            return;
        }

        var draft = LocalDbService.TryLoadComposeDraft(conversation.AlarmType, conversation.DataId);
        _composer.RestoreDraftText(draft?.Content);
        foreach (var path in draft?.ImagePaths ?? Array.Empty<string>())
            _composer.AddPendingImage(path);
        _openedConversation = conversation;
    }

    // ---- IHistoryBatchUiHost ----

    public bool IsActivePagerLoaded => _session.ActivePager is { IsLoaded: true };

    /// <summary>The list column is never filtered here: search runs in its own window.</summary>
    public bool IsConversationSearchActive() => false;

    public void RefreshConversationListOrderSilent(string preserveDataId) =>
        RefreshMessageConversationList(preserveDataId);

    /// <summary>
    /// Reloads the list from the local store, keeping the row of preserveDataId (or the open
    /// conversation) selected without reopening it.
    /// </summary>
    public void RefreshMessageConversationList(string preserveDataId)
    {
        _suppressSelectionOpen = true;
        try
        {
            _conversations.Reload();
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic("conversation list refresh failed: " + ex.Message);
        }
        finally
        {
            _suppressSelectionOpen = false;
        }

        EnsureMessageConversationListBound();
        RestoreConversationSelectionSilent(string.IsNullOrEmpty(preserveDataId) ? _session.ActiveDataId ?? string.Empty : preserveDataId);
    }

    public void EnsureMessageConversationListBound()
    {
        if (!ReferenceEquals(ConversationList.ItemsSource, _conversations.Items))
            ConversationList.ItemsSource = _conversations.Items;
    }

    public void RestoreConversationSelectionSilent(string preserveDataId)
    {
        var row = string.IsNullOrEmpty(preserveDataId)
            ? null
            : _openedConversation != null && PeerSessionIdHelper.Equals(_openedConversation.DataId, preserveDataId)
                ? FindConversation(preserveDataId, _openedConversation.IsSingleChat)
                : _conversations.GetByDataId(preserveDataId);
        if (ReferenceEquals(ConversationList.SelectedItem, row))
            return;

        _suppressSelectionOpen = true;
        try
        {
            ConversationList.SelectedItem = row;
        }
        finally
        {
            _suppressSelectionOpen = false;
        }

        if (row != null && _openedConversation != null && PeerSessionIdHelper.Equals(row.DataId, _openedConversation.DataId))
            _openedConversation = row;
    }

    public ConversationItem? ResolveSelectedOrActiveConversation() =>
        SelectedConversation
        ?? (string.IsNullOrEmpty(_session.ActiveDataId) ? null : FindConversation(_session.ActiveDataId!, _session.ActiveIsSingleChat));

    public void ReloadOpenConversationMessages(ConversationItem conversation, bool force) =>
        _ = _openLoad.ReloadOpenConversationMessagesAsync(conversation, force);

    /// <summary>Opens the selected conversation, else the first one, so the chat pane is not empty.</summary>
    public void TryOpenSelectedOrDefaultConversationNow()
    {
        if (SelectedConversation is { } selected)
        {
            SwitchToConversation(selected);
            return;
        }

        // A chat open without a stored row (not messaged yet) stays open; rows that are no chat
        // ("New friends") are not opened by themselves.
        if (_openedConversation == null
            && _conversations.Items.FirstOrDefault(c => ImConversationActionService.IsChatAlarmType(c.AlarmType)) is { } first)
            ConversationList.SelectedItem = first;
    }

    // ---- IConversationOpenLoadHost ----

    /// <summary>Reloads wait while the contacts tab shows a profile over the chat pane.</summary>
    public bool IsContactsProfileBlockingReload =>
        _shell.IsContactsNav
        && (ContactProfile.Visibility == Visibility.Visible || GroupProfile.Visibility == Visibility.Visible);

    public bool IsConversationListSelection(ConversationItem conversation) =>
        SelectedConversation is { } selected
        && selected.IsSingleChat == conversation.IsSingleChat
        && PeerSessionIdHelper.Equals(selected.DataId, conversation.DataId);

    public bool IsConversationSwitchStillWanted(ConversationItem conversation) =>
        _session.MatchesSwitchTarget(conversation.DataId, conversation.IsSingleChat)
        && _openedConversation != null
        && _openedConversation.IsSingleChat == conversation.IsSingleChat
        && PeerSessionIdHelper.Equals(_openedConversation.DataId, conversation.DataId);

    public ChatMessageMapContext CreateMessageMapContext() => CreateMapContext();

    public void BindConversationList(
        ConversationMessagePager pager,
        int cacheKey,
        string dataId,
        bool conversationIsFriend,
        bool scrollToEnd,
        bool forceBind,
        int? completedLoadGeneration)
    {
        if (completedLoadGeneration is int generation && !_session.IsLoadGenerationCurrent(generation))
            return;

        // A conversation no longer shown keeps its pane bound for when it is opened again.
        if (_session.ActiveIsSingleChat != conversationIsFriend || !PeerSessionIdHelper.Equals(_session.ActiveDataId, dataId))
        {
            _panes.ResumeMessageBinding(cacheKey, pager.Messages);
            return;
        }

        var host = _panes.ActiveHost;
        var anchor = ConversationScrollAnchorHelper.Capture(host?.ListBox, host?.ScrollViewer);
        if (forceBind)
            _panes.SuspendMessageBinding(cacheKey);
        _session.ActivateSession(dataId, conversationIsFriend, pager, cacheKey);
        host = _panes.Activate(cacheKey, pager.Messages);
        if (scrollToEnd)
        {
            ScrollConversationToEnd(false);
        }
        else
        {
            ConversationScrollAnchorHelper.Restore(host.ListBox, host.ScrollViewer, anchor);
            host.EndContentSettle();
        }
    }

    public void CompleteFriendConversationSwitch(
        ConversationItem conversation,
        ConversationMessagePager pager,
        int cacheKey,
        bool scrollToEnd,
        int? bindGeneration) =>
        CompleteConversationSwitch(conversation, pager, cacheKey, scrollToEnd, bindGeneration);

    public void CompleteGroupConversationSwitch(
        ConversationItem conversation,
        ConversationMessagePager pager,
        int cacheKey,
        bool scrollToEnd,
        int? bindGeneration) =>
        CompleteConversationSwitch(conversation, pager, cacheKey, scrollToEnd, bindGeneration);

    /// <summary>Binds the first page of a switch to its pane and sends the read receipt.</summary>
    private void CompleteConversationSwitch(
        ConversationItem conversation,
        ConversationMessagePager pager,
        int cacheKey,
        bool scrollToEnd,
        int? bindGeneration)
    {
        if (bindGeneration is int generation
            && !_session.IsSwitchCurrent(generation, conversation.DataId, conversation.IsSingleChat))
        {
            return;
        }

        ActivateConversation(conversation, pager, cacheKey);
        var host = _panes.Activate(cacheKey, pager.Messages, contentSettle: scrollToEnd);
        if (scrollToEnd)
            ScrollConversationToEnd(true);
        else
            host.EndContentSettle();
        _session.TrySendReadReceiptForSession(conversation.DataId, conversation.IsSingleChat, pager.Messages, SelfDisplayName);
    }

    public void SuspendConversationPaneBinding(int cacheKey) => _panes.SuspendMessageBinding(cacheKey);

    public void EnsureWarmConversationPane(int cacheKey)
    {
        if (_session.TryGetPager(cacheKey, out var pager) && pager != null)
            _panes.EnsureWarmPane(cacheKey, pager.Messages);
    }

    public bool IsUserConversationSwitchBusy() => _userSwitchBusy;

    public void MarkFirstChatPageReady(string reason)
    {
        _userSwitchBusy = false;
        MobileTcpDebugLoginService.LogStatic($"[histLoad] first page ready {reason} switchMs={_switchWatch.ElapsedMilliseconds}.");
    }

    /// <summary>
    /// Scrolls the active pane to its newest message once layout has run; hideUntilSettled keeps
    /// it invisible until then, so a long list does not flash from the top.
    /// </summary>
    public void ScrollConversationToEnd(bool hideUntilSettled)
    {
        var host = _panes.ActiveHost;
        if (host == null)
            return;

        if (hideUntilSettled)
            host.BeginContentSettle();
        Dispatcher.BeginInvoke(() =>
        {
            host.EnsureScrollHooked();
            if (host.ScrollViewer is { } viewer)
            {
                viewer.ScrollToEnd();
                viewer.UpdateLayout();
                viewer.ScrollToEnd();
            }

            host.EndContentSettle();
            ScrollToBottomButton.Visibility = Visibility.Collapsed;
        }, DispatcherPriority.Loaded);
    }

    public bool IsSameLatestFriendPage(ConversationMessagePager pager, ChatMessagePageResult<FriendChatMessageRecord> page) =>
        PagerEndsWith(pager, page.Items.Where(r => r.MsgType != MobileTcpConst.ChatMsgTypeReadReceipt).Select(r => r.FingerPrint).ToList());

    public bool IsSameLatestGroupPage(ConversationMessagePager pager, ChatMessagePageResult<GroupChatMessageRecord> page) =>
        PagerEndsWith(pager, page.Items
            .Where(r => r.MsgType != MobileTcpConst.ChatMsgTypeReadReceipt)
            .Select(r => string.IsNullOrWhiteSpace(r.ProtocolFingerPrint) ? r.FingerPrint : r.ProtocolFingerPrint)
            .ToList());

    /// <summary>
    /// True when the loaded window reaches the newest message and its last messages are the
    /// page's, in order (the fingerprints the page mapping gives them).
    /// </summary>
    private static bool PagerEndsWith(ConversationMessagePager pager, IReadOnlyList<string> fingerPrints)
    {
        if (!pager.IsLoaded || pager.HasMoreNewer || pager.Messages.Count < fingerPrints.Count)
            return false;
        if (fingerPrints.Count == 0)
            return pager.Messages.Count == 0;

        var offset = pager.Messages.Count - fingerPrints.Count;
        for (var i = 0; i < fingerPrints.Count; i++)
        {
            if (!string.Equals(pager.Messages[offset + i].FingerPrint, fingerPrints[i], StringComparison.Ordinal))
                return false;
        }

        return true;
    }

    // ---- message pane scrolling and paging ----

    private void MessagePane_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (!ReferenceEquals(sender, _panes.ActiveScrollViewer) || _session.ActivePager is not { IsLoaded: true } pager)
            return;

        var viewer = (ScrollViewer)sender;
        var fromBottom = viewer.ExtentHeight - viewer.ViewportHeight - viewer.VerticalOffset;
        ScrollToBottomButton.Visibility = pager.HasMoreNewer || fromBottom > viewer.ViewportHeight
            ? Visibility.Visible
            : Visibility.Collapsed;
        if (e.VerticalChange == 0 || _userSwitchBusy)
            return;

        if (viewer.VerticalOffset < 1 && pager.HasMoreOlder)
            _ = LoadOlderMessagesAsync(pager);
        else if (fromBottom < 1 && pager.HasMoreNewer)
            _ = LoadNewerMessagesAsync(pager);
    }

    private void ScrollToBottomButton_Click(object sender, RoutedEventArgs e)
    {
        // A window cut short of the newest messages reloads the latest page, which scrolls to it.
        if (_session.ActivePager is { HasMoreNewer: true } && ResolveSelectedOrActiveConversation() is { } open)
        {
            ReloadOpenConversationMessages(open, true);
            return;
        }

        ScrollConversationToEnd(false);
    }

    /// <summary>
    /// The page before the oldest loaded message, put on top with the view kept still. After a
    /// page of hidden rows the advanced cursor is kept (refreshCursors false), not reset to the list.
    /// </summary>
    private async Task LoadOlderMessagesAsync(ConversationMessagePager pager, bool refreshCursors = true)
    {
        if (refreshCursors)
            pager.RefreshCursors();
        if (pager.IsLoadingOlder || pager.SessionId is not { } sessionId
            || pager.OldestDateMs is not long beforeDateMs || pager.OldestRowId is not long beforeRowId)
        {
            return;
        }

        pager.IsLoadingOlder = true;
        var skippedHiddenPage = false;
        var generation = _session.LoadGeneration;
        var isSingle = pager.IsSingleChat;
        var accountUid = MobileTcpDebugLoginSettings.LoginUserId;
        var context = CreateMessageMapContext();
        try
        {
            var (mapped, hasMoreOlder, oldest) = await Task.Run(() =>
            {
                if (isSingle)
                {
                    var page = LocalDbService.LoadFriendMessagesPage(
                        accountUid, sessionId, ConversationMessagePager.DefaultPageSize, beforeDateMs, beforeRowId, preferReadOnly: true);
                    return (ChatMessagePageApplier.ExtractFriendMessages(page, sessionId, context), page.HasMoreOlder,
                        page.Items.Count > 0 ? (page.Items[0].DateMs, page.Items[0].RowId) : ((long, long)?)null);
                }

                var groupPage = LocalDbService.LoadGroupMessagesPage(
                    accountUid, sessionId, ConversationMessagePager.DefaultPageSize, beforeDateMs, beforeRowId, preferReadOnly: true);
                return (ChatMessagePageApplier.ExtractGroupMessages(groupPage, sessionId, context), groupPage.HasMoreOlder,
                    groupPage.Items.Count > 0 ? (groupPage.Items[0].DateMs, groupPage.Items[0].RowId) : ((long, long)?)null);
            });
            if (!_session.IsLoadGenerationCurrent(generation) || !ReferenceEquals(_session.ActivePager, pager))
                return;

            // A page of only hidden rows moves the cursor past them and the next page is read at once.
            if (mapped.Count == 0)
            {
                if (oldest is { } cursor)
                    pager.AdvanceOlderCursor(cursor.Item1, cursor.Item2, hasMoreOlder);
                else
                    pager.HasMoreOlder = false;
                skippedHiddenPage = pager.HasMoreOlder;
                return;
            }

            var host = _panes.ActiveHost;
            var anchor = ConversationScrollAnchorHelper.Capture(host?.ListBox, host?.ScrollViewer);
            pager.PrependOlderPage(mapped, hasMoreOlder);
            RegroupPager(pager);
            ConversationScrollAnchorHelper.Restore(host?.ListBox, host?.ScrollViewer, anchor);
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic($"load older messages failed session={sessionId}: {ex.Message}");
        }
        finally
        {
            pager.IsLoadingOlder = false;
        }

        if (skippedHiddenPage)
            await LoadOlderMessagesAsync(pager, refreshCursors: false);
    }

    /// <summary>The page after the newest loaded message, for a window cut short of the latest.</summary>
    private async Task LoadNewerMessagesAsync(ConversationMessagePager pager)
    {
        pager.RefreshCursors();
        if (pager.IsLoadingNewer || pager.SessionId is not { } sessionId
            || pager.NewestDateMs is not long afterDateMs || pager.NewestRowId is not long afterRowId)
        {
            return;
        }

        pager.IsLoadingNewer = true;
        var generation = _session.LoadGeneration;
        var isSingle = pager.IsSingleChat;
        var accountUid = MobileTcpDebugLoginSettings.LoginUserId;
        var context = CreateMessageMapContext();
        try
        {
            var (mapped, hasMoreNewer) = await Task.Run(() =>
            {
                if (isSingle)
                {
                    var page = LocalDbService.LoadFriendMessagesNewerPage(
                        accountUid, sessionId, ConversationMessagePager.DefaultPageSize, afterDateMs, afterRowId);
                    return (ChatMessagePageApplier.ExtractFriendMessages(page, sessionId, context), page.HasMoreNewer);
                }

                var groupPage = LocalDbService.LoadGroupMessagesNewerPage(
                    accountUid, sessionId, ConversationMessagePager.DefaultPageSize, afterDateMs, afterRowId);
                return (ChatMessagePageApplier.ExtractGroupMessages(groupPage, sessionId, context), groupPage.HasMoreNewer);
            });
            if (!_session.IsLoadGenerationCurrent(generation) || !ReferenceEquals(_session.ActivePager, pager))
                return;

            var host = _panes.ActiveHost;
            var anchor = ConversationScrollAnchorHelper.Capture(host?.ListBox, host?.ScrollViewer);
            pager.AppendNewerPage(mapped, hasMoreNewer);
            RegroupPager(pager);
            ConversationScrollAnchorHelper.Restore(host?.ListBox, host?.ScrollViewer, anchor);
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic($"load newer messages failed session={sessionId}: {ex.Message}");
        }
        finally
        {
            pager.IsLoadingNewer = false;
        }
    }

    private static void RegroupPager(ConversationMessagePager pager)
    {
        ChatReadReceiptService.NormalizeOutgoingReadStatus(pager.Messages);
        pager.MarkReadStatusNormalized(pager.Messages.Count);
        ChatBubbleLayoutHelper.ApplyGrouping(pager.Messages, isGroupChat: !pager.IsSingleChat);
        pager.MarkBubbleGroupingApplied(pager.Messages.Count);
    }

    /// <summary>
    /// Shows a conversation around one message (a chat-history search hit) as a new switch, so an
    /// open still loading its latest page gives way; a message no longer stored opens the latest.
    /// </summary>
    private async Task JumpToMessageAsync(ConversationItem conversation, string fingerPrint)
    {
        var dataId = conversation.DataId;
        var isSingle = conversation.IsSingleChat;
        var cacheKey = isSingle
            ? ChatSessionViewModel.ResolveMessageCacheKey(dataId)
            : ChatSessionViewModel.ResolveGroupMessageCacheKey(dataId);
        var generation = _session.BeginSwitch(dataId, isSingle);
        var accountUid = MobileTcpDebugLoginSettings.LoginUserId;
        var context = CreateMessageMapContext();
        _userSwitchBusy = true;
        try
        {
            var pager = _session.GetOrCreatePager(cacheKey);
            var found = await Task.Run(() =>
            {
                if (isSingle)
                {
                    var page = LocalDbService.LoadFriendMessagesAroundFingerPrint(accountUid, dataId, fingerPrint, ConversationMessagePager.DefaultPageSize);
                    if (page.Items.Count == 0)
                        return (Action?)null;
                    var mapped = ChatMessagePageApplier.ExtractFriendMessages(page, dataId, context);
                    return () => ChatMessagePageApplier.ApplyMappedFriendPage(pager, dataId, mapped, page, context);
                }

                var groupPage = LocalDbService.LoadGroupMessagesAroundFingerPrint(accountUid, dataId, fingerPrint, ConversationMessagePager.DefaultPageSize);
                if (groupPage.Items.Count == 0)
                    return (Action?)null;
                var groupMapped = ChatMessagePageApplier.ExtractGroupMessages(groupPage, dataId, context);
                return () => ChatMessagePageApplier.ApplyMappedGroupPage(pager, dataId, groupMapped, groupPage, context);
            });
            if (!_session.IsSwitchCurrent(generation, dataId, isSingle) || !IsConversationSwitchStillWanted(conversation))
                return;

            if (found == null)
            {
                generation = _session.BeginSwitch(dataId, isSingle);
                pager.Reset();
                await (isSingle
                    ? _openLoad.LoadAndOpenFriendConversationAsync(generation, conversation, pager, cacheKey)
                    : _openLoad.LoadAndOpenGroupConversationAsync(generation, conversation, pager, cacheKey));
                return;
            }

            SuspendConversationPaneBinding(cacheKey);
            found();
            _session.SetMessages(cacheKey, pager.Messages);
            CompleteConversationSwitch(conversation, pager, cacheKey, scrollToEnd: false, generation);
            if (pager.Messages.FirstOrDefault(m => m.FingerPrint == fingerPrint || m.ParentFingerPrint == fingerPrint) is { } target)
                Dispatcher.BeginInvoke(() => _panes.ActiveListBox?.ScrollIntoView(target), DispatcherPriority.Loaded);
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic($"jump to message failed session={dataId}: {ex.Message}");
        }
        finally
        {
            MarkFirstChatPageReady("jump");
        }
    }

    // ---- the conversation context menu ----

    /// <summary>The menu acts on the row under the mouse, which a right click does not select.</summary>
    private void ConversationList_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        _menuConversation = (e.OriginalSource as DependencyObject) is { } source
            ? FindParent<ListBoxItem>(source)?.DataContext as ConversationItem
            : null;
        e.Handled = _menuConversation != null;
    }

    private void ConversationMenu_Opened(object sender, RoutedEventArgs e)
    {
        if (_menuConversation is not { } conversation)
        {
            ConversationMenu.IsOpen = false;
            return;
        }

        ConversationPinMenu.Header = L10n.S(conversation.IsPinned ? "Common_Unpin" : "Common_Pin");
        ConversationMuteMenu.Header = L10n.S(conversation.IsMuted ? "Profile_MuteOff" : "Profile_MuteOn");
        ConversationReadMenu.Header = L10n.S(conversation.ShowUnreadIndicator ? "Main_MarkRead" : "Main_MarkUnread");
        var chat = ImConversationActionService.IsChatAlarmType(conversation.AlarmType) ? Visibility.Visible : Visibility.Collapsed;
        ConversationPinMenu.Visibility = chat;
        ConversationReadMenu.Visibility = chat;
        ConversationMuteMenu.Visibility = chat;
    }

    private void ConversationPinMenu_Click(object sender, RoutedEventArgs e)
    {
        if (_menuConversation is not { } conversation)
            return;

        _conversations.SetPinned(conversation, !conversation.IsPinned);
    }

    private async void ConversationMuteMenu_Click(object sender, RoutedEventArgs e)
    {
        if (_menuConversation is not { } conversation)
            return;

        await _conversations.SetMutedAsync(conversation, !conversation.IsMuted);
    }

    /// <summary>Read clears the unread count; unread marks the row with one, as the phone does.</summary>
    private void ConversationReadMenu_Click(object sender, RoutedEventArgs e)
    {
        if (_menuConversation is not { } conversation)
            return;

        if (conversation.ShowUnreadIndicator)
        {
            _conversations.ClearUnreadInPlace(conversation);
        }
        else if (ImConversationActionService.SetReadOrUnread(conversation.AlarmType, conversation.DataId, hasRead: false))
        {
            conversation.MsgNum = 1;
        }
    }

    /// <summary>
    /// Deletes the conversation with its messages here, and for a one-to-one chat optionally on
    /// the other side too.
    /// </summary>
    private async void ConversationDeleteMenu_Click(object sender, RoutedEventArgs e)
    {
        if (_menuConversation is not { } conversation)
            return;

        var dialog = new DeleteMessageOptionsDialog(
            !conversation.IsSingleChat,
            conversation.AlarmType is MobileTcpConst.AlarmTypeFriendChat or MobileTcpConst.AlarmTypeGuestChat,
            L10n.S("Main_DeleteChat"))
        { Owner = this };
        dialog.ShowDialog();
        if (dialog.Choice is not (DeleteMessageChoice.DeleteForMe or DeleteMessageChoice.DeleteForEveryone))
            return;

        if (_session.IsActiveConversation(conversation))
        {
            _openedConversation = null;
            CloseOpenConversation();
        }

        var cacheKey = conversation.IsSingleChat
            ? ChatSessionViewModel.ResolveMessageCacheKey(conversation.DataId)
            : ChatSessionViewModel.ResolveGroupMessageCacheKey(conversation.DataId);
        _panes.Remove(cacheKey);
        _session.RemoveSessionCache(cacheKey);
        var (ok, error) = await _conversations.DeleteAsync(
            conversation,
            includeOtherSide: dialog.Choice == DeleteMessageChoice.DeleteForEveryone,
            SelfDisplayName);
        // A failed notice matters only when the other side was asked to delete too.
        if (!ok || (error != null && dialog.Choice == DeleteMessageChoice.DeleteForEveryone))
            new AlertWindow(0) { Owner = this }.ShowDialog(error ?? L10n.S("Common_OperationFailed"));
    }
}
