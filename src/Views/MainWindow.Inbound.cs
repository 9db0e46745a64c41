/*
 * Receives the chat server's friend and group messages and applies them to the open chat, the
 * conversation list and the local store, acting as the host that the inbound coordinator calls
 * back into. InitializeInbound subscribes the coordinator to the login service and sets two static
 * hooks, and the close action undoes all of them. A new message takes two steps: an
 * Ensure*MessagesLoaded call picks the loaded pager into _inboundPager, then AppendIncomingMessage
 * and RefreshBubbleGrouping act on that pager, so each Ensure call must come before the append it
 * serves. Edits, reactions, deletions, clears, read receipts and typing notices each go through
 * their own helper and then refresh the list where needed.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using PigeonChat.LocalDb;
using PigeonChat.MobileTcp;
using PigeonChat.Models;
using PigeonChat.Services;
using PigeonChat.Utils;
using PigeonChat.ViewModels;

namespace PigeonChat.Views;

/// <summary>
/// The inbound part of the main window: the chat server's friend and group messages go through
/// <see cref="ImMessageCoordinator"/>, which calls back here to update the open chat and the list.
/// </summary>
public partial class MainWindow : IImInboundMessageHost
{
    /// <summary>
    /// Created in InitializeInbound and never replaced afterwards, so the close action removes the
    /// same handlers that were added.
    /// </summary>
    private ImMessageCoordinator _inbound = null!;
    /// <summary>The pager whose messages the last Ensure*MessagesLoaded returned, if any.</summary>
    private ConversationMessagePager? _inboundPager;
    /// <summary>
    /// Which chat and sender the visible typing hint belongs to, so a stop notice from any other
    /// sender or chat leaves the hint alone.
    /// </summary>
    private (string SessionId, bool IsGroup, string SenderUid)? _typingHint;
    /// <summary>
    /// Created on the first typing notice and reused for every later one.
    /// </summary>
    private DispatcherTimer? _typingHintTimer;

    partial void InitializeInbound()
    {
        _inbound = new ImMessageCoordinator(this, _session, _shell);
        var login = MobileTcpDebugLoginService.Instance;
        // The handlers are methods of _inbound, and delegates built from the same method and
        // target compare equal, so the -= in the close action detaches them.
        login.FriendMessageReceived += _inbound.OnFriendMessageReceived;
        login.GroupMessageReceived += _inbound.OnGroupMessageReceived;
        // Alerts skip the chat the user is looking at; a click on a toast opens its chat here.
        ImMessagePromptService.IsSessionActivelyViewed = sessionId => Dispatcher.Invoke(() =>
            IsActive && WindowState != WindowState.Minimized && _shell.IsMessagesNav
            && PeerSessionIdHelper.Equals(_session.ActiveDataId, sessionId));
        // BeginInvoke queues the work without waiting. A minimized window is restored before it is
        // activated, and a chat missing from the list is opened as a single chat.
        MessageToastHost.OpenSessionRequested = sessionId => Dispatcher.BeginInvoke(() =>
        {
            if (WindowState == WindowState.Minimized)
                WindowState = WindowState.Normal;
            Activate();
            _shell.SetNav(MainNavMode.Messages);
            OpenConversation(sessionId, _conversations.GetByDataId(sessionId)?.IsSingleChat ?? true);
        });
        // Clearing the static hooks on close stops them from reaching a window that is gone.
        _detachOnClose.Add(() =>
        {
            login.FriendMessageReceived -= _inbound.OnFriendMessageReceived;
            login.GroupMessageReceived -= _inbound.OnGroupMessageReceived;
            ImMessagePromptService.IsSessionActivelyViewed = null;
            MessageToastHost.OpenSessionRequested = null;
        });
    }

    /// <summary>
    /// A blank or whitespace-only name falls back to the login user id.
    /// </summary>
    public string SelfDisplayName =>
        string.IsNullOrWhiteSpace(_user.Name) ? MobileTcpDebugLoginSettings.LoginUserId : _user.Name!;

    public ImageSource SelfAvatar => _selfAvatar;

    public Dispatcher UiDispatcher => Dispatcher;

    /// <summary>
    /// A new context is built on each call, and the avatar and display name are taken as they are
    /// at that moment.
    /// </summary>
    public ChatMessageMapContext CreateMapContext() => new()
    {
        ResolveFriend = uid => ResolveFriend(ChatSessionViewModel.ResolveMessageCacheKey(uid), uid),
        ResolveFriendAvatarFileName = ResolveFriendAvatarFileName,
        SelfAvatar = _selfAvatar,
        SelfDisplayName = SelfDisplayName,
        AccountUid = MobileTcpDebugLoginSettings.LoginUserId,
        Dispatcher = Dispatcher,
        FormatMessageTime = FormatImMessageTime,
    };

    /// <summary>
    /// The FriendMap entry under the cache key counts only when its UserUid equals peerId.
    /// Otherwise the whole Friends list is scanned, and the result is null when no friend has that
    /// uid.
    /// </summary>
    public Friend? ResolveFriend(int cacheKey, string peerId) =>
        _shell.FriendMap.TryGetValue(cacheKey, out var friend) && friend.UserUid == peerId
            ? friend
            : _shell.Friends.FirstOrDefault(f => f.UserUid == peerId);

    public string? ResolveFriendAvatarFileName(string uid) =>
        _shell.FriendAvatarFileNames.TryGetValue(uid, out var fileName) ? fileName : null;

    public bool IsCurrentSingleChat(string peerId) => _session.IsCurrentSingleChatSession(peerId);

    public bool IsCurrentGroupChat(string groupId) => _session.IsCurrentGroupChatSession(groupId);

    /// <summary>
    /// Besides returning the list, this sets _inboundPager as a side effect, which the following
    /// append depends on.
    /// </summary>
    public void EnsureFriendMessagesLoaded(string peerId, out IList<Message> messages) =>
        messages = LoadedMessagesOrScratch(ChatSessionViewModel.ResolveMessageCacheKey(peerId));

    public void EnsureGroupMessagesLoaded(string groupId, out IList<Message> messages) =>
        messages = LoadedMessagesOrScratch(ChatSessionViewModel.ResolveGroupMessageCacheKey(groupId));

    /// <summary>
    /// A conversation already loaded in memory gets the message in its pager; any other one reads
    /// it from the local store when it is opened, so a throwaway list takes it here.
    /// </summary>
    private IList<Message> LoadedMessagesOrScratch(int cacheKey)
    {
        // Only a pager with IsLoaded counts. A missing or unloaded one gives null, and the message
        // then lands in a new empty list that nothing keeps. Each call overwrites _inboundPager.
        _inboundPager = _session.TryGetPager(cacheKey, out var pager) && pager is { IsLoaded: true } ? pager : null;
        return _inboundPager?.Messages ?? (IList<Message>)new List<Message>();
    }

    public void AppendIncomingMessage(IList<Message> list, Message message)
    {
        // The reference check holds only for the list the latest Ensure call returned. That list
        // goes through the pager's own append and has its grouping invalidated; any other list
        // just gets Add.
        if (_inboundPager != null && ReferenceEquals(list, _inboundPager.Messages))
        {
            _inboundPager.AppendLatestMessage(message);
            _inboundPager.InvalidateBubbleGrouping();
        }
        else
        {
            list.Add(message);
        }

        // Runs in both branches and does nothing when the latest Ensure found no loaded pager.
        RefreshBubbleGrouping();
    }

    public void RefreshBubbleGrouping()
    {
        if (_inboundPager == null)
            return;

        // Group chats are grouped with the group flag. The current message count is then recorded
        // as the point up to which grouping has been applied.
        ChatBubbleLayoutHelper.ApplyGrouping(_inboundPager.Messages, isGroupChat: !_inboundPager.IsSingleChat);
        _inboundPager.MarkBubbleGroupingApplied(_inboundPager.Messages.Count);
    }

    /// <summary>
    /// A null id becomes an empty string.
    /// </summary>
    public void RefreshConversationList(string preserveDataId) => RefreshMessageConversationList(preserveDataId ?? string.Empty);

    public void BumpInboundConversationList(
        string dataId,
        int alarmType,
        string title,
        string previewContent,
        long dateMs,
        int unreadCount,
        bool isCurrentChat,
        bool isAtMe = false)
    {
        var activeId = _session.ActiveDataId ?? string.Empty;
        // The entry is first updated in place, and failing that moved to the top. Only when both
        // fail is the whole list rebuilt with the active chat's id, and the early return then
        // skips the unread clearing below.
        if (!_conversations.ApplyInboundBump(dataId, alarmType, title, previewContent, dateMs, unreadCount, isAtMe)
            && !_conversations.EnsureBumpToTop(dataId, alarmType, title, previewContent, dateMs))
        {
            RefreshMessageConversationList(activeId);
            return;
        }

        // For the chat being viewed, the unread count the bump has just set is cleared at once.
        if (isCurrentChat && _conversations.GetByDataId(dataId) is { } open)
            _conversations.ClearUnreadInPlace(open);
    }

    public void ScrollToEnd() => ScrollConversationToEnd(false);

    public void SendReadReceipt(string sessionId, bool isSingleChat, IList<Message> messages) =>
        _session.TrySendReadReceiptForSession(sessionId, isSingleChat, messages, SelfDisplayName);

    public void ProcessIncomingEdit(string sessionId, bool isGroup, string plainText, string? senderName)
    {
        // The alarm type follows isGroup and is passed along with the edit.
        var alarmType = isGroup ? MobileTcpConst.AlarmTypeGroupChat : MobileTcpConst.AlarmTypeFriendChat;
        ChatMessageEditHelper.TryApplyIncomingEdit(
            MobileTcpDebugLoginSettings.LoginUserId, sessionId, isGroup, alarmType, plainText,
            LoadedMessages(sessionId, isGroup), senderName);
        // The list is refreshed whatever the edit helper returned.
        RefreshMessageConversationList(_session.ActiveDataId ?? string.Empty);
    }

    public void ProcessIncomingFaceReply(string sessionId, bool isGroup, string plainText, string? senderUid, long timestampMs)
    {
        // A null sender uid is passed as an empty string. Unlike edits and deletions, the
        // conversation list is not refreshed here.
        ChatMessageFaceReplyHelper.TryApplyIncomingFaceReply(
            MobileTcpDebugLoginSettings.LoginUserId, sessionId, isGroup, plainText, senderUid ?? string.Empty,
            timestampMs, LoadedMessages(sessionId, isGroup), FaceReplyAvatars());
    }

    public void RefreshFaceRepliesUi(string sessionId, bool isGroup, string? targetFingerPrint)
    {
        // Without a target fingerprint there is no message whose reactions could be refreshed.
        if (string.IsNullOrWhiteSpace(targetFingerPrint))
            return;

        ChatMessageFaceReplyHelper.RefreshUiFromDb(
            MobileTcpDebugLoginSettings.LoginUserId, sessionId, isGroup, targetFingerPrint,
            LoadedMessages(sessionId, isGroup), FaceReplyAvatars());
    }

    public void ProcessIncomingMultiDeletions(string sessionId, bool isGroup, string plainText)
    {
        // The list is refreshed only when the helper reports that it applied the deletions.
        if (ChatMessageDeleteHelper.TryApplyIncomingMultiDeletions(
                MobileTcpDebugLoginSettings.LoginUserId, sessionId, isGroup, plainText, LoadedMessages(sessionId, isGroup)))
        {
            RefreshMessageConversationList(_session.ActiveDataId ?? string.Empty);
        }
    }

    /// <summary>
    /// For a friend the server time may be left at 0, while the group overload requires it.
    /// </summary>
    public void ProcessIncomingClearFriendConversation(string peerId, long serverTimestampMs = 0L)
    {
        ImClearChatHistoryService.ApplyIncomingFriendClear(peerId, serverTimestampMs);
        ReloadAfterClear(peerId, isGroup: false);
    }

    public void ProcessIncomingClearGroupConversation(string groupId, long serverTimestampMs)
    {
        ImClearChatHistoryService.ApplyIncomingGroupClear(groupId, serverTimestampMs);
        ReloadAfterClear(groupId, isGroup: true);
    }

    /// <summary>The cleared chat drops its cached pages; if it is open it is read again.</summary>
    private void ReloadAfterClear(string sessionId, bool isGroup)
    {
        // The group and friend cache keys come from different resolvers, so isGroup selects the
        // right one. The cache is dropped before the reload below, so the pages from before the
        // clear are no longer in memory when the chat is read again.
        _session.RemoveSessionCache(isGroup
            ? ChatSessionViewModel.ResolveGroupMessageCacheKey(sessionId)
            : ChatSessionViewModel.ResolveMessageCacheKey(sessionId));
        var activeId = _session.ActiveDataId ?? string.Empty;
        RefreshMessageConversationList(activeId);
        // A reload happens only when the chat is in the list and is the open chat of the matching
        // kind.
        if (_conversations.GetByDataId(sessionId) is { } conversation
            && (isGroup ? IsCurrentGroupChat(sessionId) : IsCurrentSingleChat(sessionId)))
        {
            ReloadOpenConversationMessages(conversation, true);
        }
    }

    public void ProcessIncomingDeletedConversation(string sessionId, int alarmType)
    {
        // The delete is applied in the local store for the login account before the list is
        // rebuilt.
        ImConversationActionService.ApplyLocalDelete(MobileTcpDebugLoginSettings.LoginUserId, alarmType, sessionId);
        RefreshMessageConversationList(_session.ActiveDataId ?? string.Empty);
    }

    public void ProcessIncomingFriendDeleted(string peerUid)
    {
        // The whole roster is reloaded, then the list is rebuilt keeping the active chat's id.
        ReloadRoster();
        RefreshMessageConversationList(_session.ActiveDataId ?? string.Empty);
    }

    /// <summary>
    /// A receipt from the peer marks our messages read up to its time; one from our own other
    /// device means we read the chat there, so its unread count goes.
    /// </summary>
    public void ProcessIncomingFriendReadReceipt(ImIncomingFriendMessage incoming)
    {
        var receipt = ChatReadReceiptService.TryParseReadReceipt(incoming.PlainText);
        var accountUid = MobileTcpDebugLoginSettings.LoginUserId;
        // A receipt sent from our own account clears the unread count of the peer it was addressed
        // to (ToUserId) and marks none of our messages read.
        if (ChatReadReceiptService.IsSelfReadReceipt(incoming.MessageType, accountUid, incoming.FromUserId))
        {
            ClearUnread(incoming.ToUserId, MobileTcpConst.AlarmTypeFriendChat);
            return;
        }

        // A receipt without a positive read time falls back to the server time. For example,
        // ReadTimestampMs 0 with ServerTimestamp 5000 gives 5000.
        var readMs = receipt.ReadTimestampMs > 0 ? receipt.ReadTimestampMs : incoming.ServerTimestamp;
        // The store is marked first, then the messages held in memory for that peer.
        LocalDbService.TryMarkFriendOutgoingRead(incoming.FromUserId, readMs);
        _session.ApplyReadReceiptToMessages(incoming.FromUserId, false, readMs);
    }

    public void ProcessIncomingGroupReadReceipt(ImIncomingGroupMessage incoming)
    {
        var receipt = ChatReadReceiptService.TryParseReadReceipt(incoming.PlainText);
        var accountUid = MobileTcpDebugLoginSettings.LoginUserId;
        // For a group, our own receipt clears the unread count of the whole group (GroupId).
        if (ChatReadReceiptService.IsSelfReadReceipt(incoming.MessageType, accountUid, incoming.FromUserId))
        {
            ClearUnread(incoming.GroupId, MobileTcpConst.AlarmTypeGroupChat);
            return;
        }

        var readMs = receipt.ReadTimestampMs > 0 ? receipt.ReadTimestampMs : incoming.ServerTimestamp;
        LocalDbService.TryMarkGroupOutgoingRead(incoming.GroupId, readMs);
        _session.ApplyReadReceiptToMessages(incoming.GroupId, true, readMs);
    }

    private void ClearUnread(string sessionId, int alarmType)
    {
        // A blank session id is ignored.
        if (string.IsNullOrWhiteSpace(sessionId))
            return;

        // The read state is written through the action service, then the list item, if there is
        // one, is cleared in place.
        ImConversationActionService.SetReadOrUnread(alarmType, sessionId, hasRead: true);
        if (_conversations.GetByDataId(sessionId) is { } conversation)
            _conversations.ClearUnreadInPlace(conversation);
    }

    /// <summary>"… is typing" under the chat title, for the open chat; it goes after 5 s.</summary>
    public void ProcessIncomingTyping(string sessionId, bool isGroup, string senderUid, string senderDisplayName)
    {
        // Notices for any chat other than the open one are dropped.
        if (isGroup ? !IsCurrentGroupChat(sessionId) : !IsCurrentSingleChat(sessionId))
            return;

        _typingHint = (sessionId, isGroup, senderUid);
        // Only a group notice with a non-blank sender name gets the named text; friend chats and
        // unnamed senders get the plain one.
        TypingHintText.Text = isGroup && !string.IsNullOrWhiteSpace(senderDisplayName)
            ? Localization.L10n.F("Chat_TypingNamed", senderDisplayName)
            : Localization.L10n.S("Chat_Typing");
        _typingHintTimer ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        // Removing before adding keeps exactly one Tick handler although this runs for every
        // notice. Stop then Start restarts the countdown, so the hint lasts 5 s after the latest
        // notice.
        _typingHintTimer.Tick -= OnTypingHintExpired;
        _typingHintTimer.Tick += OnTypingHintExpired;
        _typingHintTimer.Stop();
        _typingHintTimer.Start();
    }

    public void ClearIncomingTypingIfMatch(string sessionId, bool isGroup, string senderUid)
    {
        // All three of session, kind and sender must match the current hint. It is then cleared
        // the same way as on expiry.
        if (_typingHint is { } hint && hint.SessionId == sessionId && hint.IsGroup == isGroup && hint.SenderUid == senderUid)
            OnTypingHintExpired(null, EventArgs.Empty);
    }

    private void OnTypingHintExpired(object? sender, EventArgs e)
    {
        // Also called directly, with a null sender, when a matching stop notice arrives.
        _typingHintTimer?.Stop();
        _typingHint = null;
        TypingHintText.Text = string.Empty;
    }

    /// <summary>
    /// A positive value is read as Unix milliseconds and shown in local 24-hour HH:mm. Zero or a
    /// negative value shows the current local time instead.
    /// </summary>
    public string FormatImMessageTime(long serverTimestamp) =>
        serverTimestamp > 0
            ? DateTimeOffset.FromUnixTimeMilliseconds(serverTimestamp).LocalDateTime.ToString("HH:mm")
            : DateTime.Now.ToString("HH:mm");

    /// <summary>
    /// Null when the chat has no cached message list.
    /// </summary>
    private IList<Message>? LoadedMessages(string sessionId, bool isGroup) =>
        _session.TryGetMessages(isGroup
            ? ChatSessionViewModel.ResolveGroupMessageCacheKey(sessionId)
            : ChatSessionViewModel.ResolveMessageCacheKey(sessionId), out var messages)
            ? messages
            : null;

    /// <summary>
    /// A sender that resolves to no friend is shown by their uid.
    /// </summary>
    private FaceReplyAvatarLoadContext FaceReplyAvatars() => new()
    {
        Dispatcher = Dispatcher,
        SelfAvatar = _selfAvatar,
        ResolveAvatarFileName = ResolveFriendAvatarFileName,
        ResolveDisplayName = uid => ResolveFriend(ChatSessionViewModel.ResolveMessageCacheKey(uid), uid)?.Name ?? uid,
    };
}
