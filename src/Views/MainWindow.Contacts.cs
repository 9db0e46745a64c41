using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using PigeonChat.LocalDb;
using PigeonChat.Localization;
using PigeonChat.MobileTcp;
using PigeonChat.MobileTcp.Models;
using PigeonChat.Models;
using PigeonChat.Services;
using PigeonChat.UserControls;
using PigeonChat.Utils;
using PigeonChat.ViewModels;

namespace PigeonChat.Views;

/// <summary>
/// The contacts part of the main window: the roster in the list column, the friend and group
/// profiles, the peer profile card opened from a message, contact cards and calls.
/// </summary>
public partial class MainWindow
{
    /// <summary>The peer whose profile (pane or popup card) raised the last action.</summary>
    private string _profilePeerUid = string.Empty;
    private string _profilePeerName = string.Empty;
    private string? _profilePeerRemark;
    private string? _profilePeerNickname;
    /// <summary>The group shown in the group profile pane; kept because a roster reload clears the list's selection.</summary>
    private string _profileGroupUid = string.Empty;
    /// <summary>The hidden call window that waits for incoming calls, made after the chat server login.</summary>
    private TrtcCallWindow? _incomingCallListener;

    partial void InitializeContacts()
    {
        ContactProfile.SendMessageRequested += (_, _) => OpenConversation(_profilePeerUid, true);
        ContactProfile.VoiceCallRequested += (_, _) => StartCall(_profilePeerUid, _profilePeerName, "audio");
        ContactProfile.VideoCallRequested += (_, _) => StartCall(_profilePeerUid, _profilePeerName, "video");
        ContactProfile.AddFriendRequested += async (_, _) => await AddFriendAsync(_profilePeerUid);
        ContactProfile.DeleteFriendRequested += async (_, _) => await DeleteFriendAsync(_profilePeerUid);
        ContactProfile.EditRemarkRequested += (_, _) => EditRemark(_profilePeerUid);
        ContactProfile.ClearHistoryRequested += (_, _) => ClearPeerHistory(_profilePeerUid);
        ContactProfile.MuteRequested += async (_, _) => await ToggleMuteAsync(_profilePeerUid);
        ContactProfile.BlockRequested += async (_, _) => await ToggleBlockAsync(_profilePeerUid);
        ContactProfile.MomentsEntryRequested += (_, _) => OpenPeerMoments(_profilePeerUid, _profilePeerName);
        ContactProfile.AutoDeleteDaysRequested += async (_, days) => await SetAutoDeleteDaysAsync(_profilePeerUid, days);
        ContactProfile.MoreMenuRequested += (_, _) =>
        {
            ContactProfile.RefreshMuteMenuHeader(_profilePeerUid);
            ContactProfile.RefreshBlockMenuHeader(BlockListHelper.IsBlocked(_profilePeerUid));
            ContactProfile.RefreshAutoDeleteMenuChecks(_profilePeerUid);
        };
        GroupProfile.SendMessageRequested += (_, _) =>
        {
            if (!string.IsNullOrWhiteSpace(_profileGroupUid))
                OpenConversation(_profileGroupUid, false);
        };

        PeerProfileCard.ChatRequested += (_, _) => { PeerProfilePopup.IsOpen = false; OpenConversation(PeerProfileCard.BoundUserId, true); };
        PeerProfileCard.AddFriendRequested += async (_, _) => await AddFriendAsync(PeerProfileCard.BoundUserId);
        PeerProfileCard.DeleteFriendRequested += async (_, _) => await DeleteFriendAsync(PeerProfileCard.BoundUserId);
        PeerProfileCard.EditRemarkRequested += (_, _) => EditRemark(PeerProfileCard.BoundUserId);
        PeerProfileCard.ClearHistoryRequested += (_, _) => ClearPeerHistory(PeerProfileCard.BoundUserId);
        PeerProfileCard.MuteRequested += async (_, _) => await ToggleMuteAsync(PeerProfileCard.BoundUserId);
        PeerProfileCard.BlockRequested += async (_, _) => await ToggleBlockAsync(PeerProfileCard.BoundUserId);
        PeerProfileCard.MomentsEntryRequested += (_, _) => OpenPeerMoments(PeerProfileCard.BoundUserId, PeerProfileCard.BoundDisplayName);
        PeerProfileCard.AutoDeleteDaysRequested += async (_, days) => await SetAutoDeleteDaysAsync(PeerProfileCard.BoundUserId, days);
        PeerProfileCard.VoiceCallRequested += (_, _) => StartCall(PeerProfileCard.BoundUserId, PeerProfileCard.BoundDisplayName, "audio");
        PeerProfileCard.VideoCallRequested += (_, _) => StartCall(PeerProfileCard.BoundUserId, PeerProfileCard.BoundDisplayName, "video");

        _shell.ContactsNavActivated += ReloadRoster;
        MobileTcpDebugLoginService.Instance.LoginSucceeded += OnRosterChanged;
        ImPostLoginSyncService.RosterSynced += OnRosterChanged;
        ImFriendRequestService.RequestsChanged += OnRosterChanged;
        ImCreateGroupService.GroupCreated += OnGroupCreated;
        ImFriendRequestService.SendErrorReceived += OnFriendRequestRefused;
        Action<string, string> onGroup = (gid, _) => OnGroupChanged(gid), onName = (gid, name) => OnGroupChanged(gid, name);
        Action<string> onMembers = gid => OnGroupChanged(gid);
        ImGroupAvatarService.GroupAvatarChanged += onGroup;
        ImGroupNameService.GroupNameChanged += onName;
        ImGroupNoticeService.GroupNoticeChanged += onGroup;
        ImGroupTypeService.GroupTypeChanged += onGroup;
        ImGroupTransferService.OwnerChanged += onGroup;
        ImGroupMemberManageService.GroupMembersChanged += onMembers;
        ImGroupLeaveService.GroupMembersChanged += onMembers;
        ImGroupLeaveService.GroupLeft += OnGroupRemoved;
        ImGroupDismissService.GroupDismissed += OnGroupRemoved;
        ImFriendRequestService.RealtimeRequestReceived += OnFriendRequestPushed;
        ImPresenceService.LiveStatusChanged += OnLiveStatusChanged;
        ComposeTextBox.PreviewTextInput += ComposeTextBox_PreviewTextInput;
        _detachOnClose.Add(() =>
        {
            MobileTcpDebugLoginService.Instance.LoginSucceeded -= OnRosterChanged;
            ImPostLoginSyncService.RosterSynced -= OnRosterChanged;
            ImFriendRequestService.RequestsChanged -= OnRosterChanged;
            ImCreateGroupService.GroupCreated -= OnGroupCreated;
            ImFriendRequestService.SendErrorReceived -= OnFriendRequestRefused;
            ImGroupAvatarService.GroupAvatarChanged -= onGroup;
            ImGroupNameService.GroupNameChanged -= onName;
            ImGroupNoticeService.GroupNoticeChanged -= onGroup;
            ImGroupTypeService.GroupTypeChanged -= onGroup;
            ImGroupTransferService.OwnerChanged -= onGroup;
            ImGroupMemberManageService.GroupMembersChanged -= onMembers;
            ImGroupLeaveService.GroupMembersChanged -= onMembers;
            ImGroupLeaveService.GroupLeft -= OnGroupRemoved;
            ImGroupDismissService.GroupDismissed -= OnGroupRemoved;
            ImFriendRequestService.RealtimeRequestReceived -= OnFriendRequestPushed;
            ImPresenceService.LiveStatusChanged -= OnLiveStatusChanged;
        });
        Loaded += (_, _) => ReloadRoster();
        InitializeChatInfo();
        MobileTcpDebugLoginService.Instance.LoginSucceeded += OnLoginSucceededForCalls;
        _detachOnClose.Add(() => MobileTcpDebugLoginService.Instance.LoginSucceeded -= OnLoginSucceededForCalls);
        // Closing comes before this window closes the ones it owns, so the listener's hide-on-close
        // guard is passed on purpose; logging out closes this window too.
        Closing += (_, _) => _incomingCallListener?.ForceClose();
    }

    private void OnLoginSucceededForCalls() => Dispatcher.BeginInvoke(EnsureIncomingCallListener);

    /// <summary>
    /// The window that listens for calls, made once a login succeeds and shown as it expects (off
    /// screen and transparent, so its page loads; an incoming call brings it forward). A later
    /// reconnect keeps the one there is.
    /// </summary>
    private void EnsureIncomingCallListener()
    {
        if (_incomingCallListener != null || !IsLoaded)
            return;

        var listener = TrtcCallWindow.CreateIncomingListener(MobileTcpDebugLoginSettings.LoginUserId, _user.Name);
        listener.Owner = this;
        listener.InviteMembersRequested += (groupId, inCall) => PickCallInviteesAsync(listener, groupId, inCall);
        listener.Closed += (_, _) => _incomingCallListener = null;
        _incomingCallListener = listener;
        listener.Show();
    }

    private void OnRosterChanged() => Dispatcher.BeginInvoke(ReloadRoster);

    private void OnGroupCreated(ImGroupInfo group) => OnRosterChanged();

    /// <summary>A pushed friend request has written the New friends row: the list shows it.</summary>
    private void OnFriendRequestPushed(string _) =>
        Dispatcher.BeginInvoke(() => RefreshMessageConversationList(string.Empty));

    /// <summary>A TYPE 1 / TYPE 2 notice: the rows of that uid repaint their presence dot.</summary>
    private void OnLiveStatusChanged(string uid, int _) => Dispatcher.BeginInvoke(() => _conversations.RefreshPresence(uid));

    /// <summary>
    /// The server removed this account from a group or disbanded it (or this side left): the store
    /// has dropped the chat, so its open chat closes, the roster and list are read again and the
    /// hint, when there is one, is shown.
    /// </summary>
    private void OnGroupRemoved(string groupId, string? hint) => Dispatcher.BeginInvoke(() =>
    {
        if (!_session.ActiveIsSingleChat && PeerSessionIdHelper.Equals(_session.ActiveDataId, groupId))
        {
            _openedConversation = null;
            CloseOpenConversation();
        }

        ReloadRoster();
        RebindGroupProfile(groupId);
        RefreshMessageConversationList(string.Empty);
        if (hint != null)
            new AlertWindow(0) { Owner = this }.ShowDialog(hint);
    });

    /// <summary>The server refused a friend request (a send error over TCP): the user is told.</summary>
    private void OnFriendRequestRefused(string message) =>
        Dispatcher.BeginInvoke(() => new AlertWindow(0) { Owner = this }.ShowDialog(message));

    /// <summary>
    /// A group changed (from the server or here): the roster, the list row and, for the open
    /// group, its header and chat-info sidebar are read again.
    /// </summary>
    private void OnGroupChanged(string groupId, string? newName = null) => Dispatcher.BeginInvoke(() =>
    {
        ReloadRoster();
        RebindGroupProfile(groupId);
        RefreshMessageConversationList(string.Empty);
        if (!ChatInfoIsGroup || !PeerSessionIdHelper.Equals(ChatInfoSessionId, groupId))
            return;

        if (newName != null)
            ChatTitleText.Text = newName;
        if (InfoSidebar.Visibility == Visibility.Visible)
            BindChatInfo();
    });

    /// <summary>
    /// Reads friends and groups from the local store into the shell's lists, sorted by pinyin
    /// initial, and refreshes the category counts. Does nothing before the database key is set.
    /// </summary>
    private void ReloadRoster()
    {
        if (!DatabaseKeyManager.IsInitialized)
            return;

        ImPostLoginSyncResult roster;
        try
        {
            roster = LocalDbService.LoadPostLoginSync(MobileTcpDebugLoginSettings.LoginUserId);
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic("main roster load failed: " + ex.Message);
            return;
        }

        // The roster's liveStatus seeds the presence dots; seeding raises no event, so the rows repaint here.
        ImPresenceService.SeedFromRoster(roster.Friends);
        _conversations.RefreshPresence();

        _shell.Friends.Clear();
        _shell.FriendMap.Clear();
        foreach (var row in roster.Friends
                     .Where(f => f.IsFriend == 1 && !string.IsNullOrWhiteSpace(f.UserId))
                     .OrderBy(f => ContactPinyinSortHelper.BuildSortKey(FriendDisplayName(f)), StringComparer.OrdinalIgnoreCase))
        {
            var name = FriendDisplayName(row);
            var friend = new Friend
            {
                Id = ChatSessionViewModel.ResolveMessageCacheKey(row.UserId),
                UserUid = row.UserId,
                Name = name,
                Sign = row.WhatsUp ?? string.Empty,
                CategoryLetter = ContactPinyinSortHelper.GetCategory(name)
            };
            ImAvatarUiHelper.AssignUserAvatar(friend, row.UserId, row.AvatarFileName ?? string.Empty, name, Dispatcher);
            if (!string.IsNullOrWhiteSpace(row.AvatarFileName))
                _shell.FriendAvatarFileNames[row.UserId] = row.AvatarFileName!;
            _shell.Friends.Add(friend);
            _shell.FriendMap[friend.Id] = friend;
        }

        _shell.Groups.Clear();
        foreach (var row in roster.Groups.Where(g => !string.IsNullOrWhiteSpace(g.GroupId)))
        {
            var name = string.IsNullOrWhiteSpace(row.GroupName) ? row.GroupId : row.GroupName!;
            var group = new Group { GroupUid = row.GroupId, Name = name, Describe = row.Notice ?? string.Empty };
            ImAvatarUiHelper.AssignGroupAvatar(group, row.GroupId, row.AvatarFileName ?? string.Empty, name, Dispatcher);
            if (!string.IsNullOrWhiteSpace(row.AvatarFileName))
                _shell.GroupAvatarFileNames[row.GroupId] = row.AvatarFileName!;
            _shell.Groups.Add(group);
        }

        _shell.PendingRequestCount = _shell.GetPendingFriendRequestCount(useImFriendRequests: true);
        _shell.RefreshContactCategoryCounts();
    }

    private static string FriendDisplayName(ImRosterFriend row) =>
        !string.IsNullOrWhiteSpace(row.FriendRemark) ? row.FriendRemark!
        : !string.IsNullOrWhiteSpace(row.Nickname) ? row.Nickname!
        : row.UserId;

    /// <summary>The friend request list; an accept or decline reloads the roster.</summary>
    private void OpenFriendRequests()
    {
        var requests = new FriendRequest(_user.Id, useImFriendRequests: true, SelfDisplayName) { Owner = this };
        requests.RequestActionCompleted += (_, _) => ReloadRoster();
        requests.ShowDialog();
    }

    /// <summary>New friends opens the request list; groups and friends fill the list below.</summary>
    private void ContactCategory_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not ContactCategoryItem category)
            return;

        if (category.Kind == ContactCategoryKind.NewFriends)
        {
            OpenFriendRequests();
            return;
        }

        _shell.ExpandedContactCategory = category.Kind;
        _shell.Contacts.SetExpanded(category.Kind);
        ContactList.ItemsSource = category.Kind == ContactCategoryKind.Groups
            ? _shell.Groups
            : _shell.Friends;
    }

    private void ContactList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        switch (ContactList.SelectedItem)
        {
            case Friend friend:
                ShowContactProfile(friend.UserUid, friend.Name, friend.Avatar);
                break;
            case Group group:
                ShowGroupProfile(group);
                break;
        }
    }

    private void ShowGroupProfile(Group group)
    {
        ContactProfile.Visibility = Visibility.Collapsed;
        var groupProfile = GroupProfileLoader.TryLoadFromImDb(group.GroupUid)
                           ?? GroupProfileLoader.Load(group.GroupUid, group.Name, group.Avatar);
        groupProfile.Avatar ??= group.Avatar;
        _profileGroupUid = group.GroupUid;
        GroupProfile.Bind(groupProfile);
        GroupProfile.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// After a roster reload: the group profile showing groupId is bound again from the new roster,
    /// or hidden when the group has left it.
    /// </summary>
    private void RebindGroupProfile(string groupId)
    {
        if (GroupProfile.Visibility != Visibility.Visible || !PeerSessionIdHelper.Equals(_profileGroupUid, groupId))
            return;

        if (_shell.Groups.FirstOrDefault(g => PeerSessionIdHelper.Equals(g.GroupUid, groupId)) is { } group)
            ShowGroupProfile(group);
        else
            GroupProfile.Visibility = Visibility.Collapsed;
    }

    private void ShowContactProfile(string peerUid, string? displayName, ImageSource? avatar,
        string? avatarFileName = null, string? sign = null)
    {
        var profile = ContactProfileLoader.TryLoadFriendFromImDb(peerUid)
                      ?? ContactProfileLoader.LoadByPeerUid(peerUid, displayName);
        profile.Avatar ??= avatar;
        profile.Sign ??= sign;
        // A profile not in the local store (a search hit) loads its picture from the file name.
        if (profile.Avatar == null)
        {
            ImAvatarUiHelper.StartLoadUserAvatar(a =>
            {
                profile.Avatar = a;
                if (ReferenceEquals(ContactProfile.BoundProfile, profile))
                    ContactProfile.Bind(profile);
            }, peerUid, avatarFileName ?? string.Empty, profile.DisplayName, Dispatcher);
        }

        _profilePeerUid = peerUid;
        _profilePeerName = profile.DisplayName;
        _profilePeerRemark = profile.Remark;
        _profilePeerNickname = profile.Nickname;
        GroupProfile.Visibility = Visibility.Collapsed;
        ContactProfile.Bind(profile);
        ContactProfile.Visibility = Visibility.Visible;
    }

    /// <summary>A personal contact card in a chat: shows the profile in the contacts pane.</summary>
    public void OpenProfileFromContactCard(string uid, string? nickname, ImageSource? avatar,
        string? avatarFileName = null, string? sign = null)
    {
        _shell.SetNav(MainNavMode.Contacts);
        ShowContactProfile(uid, nickname, avatar, avatarFileName, sign);
    }

    /// <summary>A group card in a chat: the join page, then the group's chat if the user entered.</summary>
    public void OpenJoinGroupFromContactCard(
        string groupId,
        string? sharedByUid,
        string? sharedByName,
        string? cardName,
        string? cardAvatarFileName,
        ImageSource? cardAvatar)
    {
        var join = new JoinGroupWindow(
            groupId,
            sharedByUid ?? string.Empty,
            sharedByName ?? string.Empty,
            MobileTcpDebugLoginSettings.LoginUserId,
            _user.Name ?? string.Empty,
            cardName,
            cardAvatarFileName,
            cardAvatar)
        { Owner = this };
        join.ShowDialog();
        if (join.ShouldEnterChat)
        {
            ReloadRoster();
            OpenConversation(join.ResultGroup?.GroupId ?? groupId, false);
        }
    }

    /// <summary>Left click on a sender avatar in a group: the peer's profile card beside it.</summary>
    public void ShowPeerProfilePopup(Message message, UIElement? placementTarget)
    {
        PeerProfileCard.BindFromMessage(message);
        PeerProfilePopup.PlacementTarget = placementTarget;
        PeerProfilePopup.IsOpen = true;
    }

    /// <summary>
    /// Right click on a sender avatar: mention the sender in the composer, view the profile, or
    /// add a stranger as friend.
    /// </summary>
    public void ShowAvatarAtContextMenu(Message message, UIElement placementTarget)
    {
        var menu = new ContextMenu { PlacementTarget = placementTarget, Placement = PlacementMode.MousePoint };
        var name = string.IsNullOrWhiteSpace(message.Username) ? message.SenderId ?? string.Empty : message.Username!;
        var at = new MenuItem { Header = "@" + name };
        at.Click += (_, _) => PlaceComposerCaret(_composer.InsertAtMention(message.SenderId ?? string.Empty, name, ComposeTextBox.CaretIndex));
        menu.Items.Add(at);
        var view = new MenuItem { Header = L10n.S("Main_ViewFriendProfile") };
        view.Click += (_, _) => ShowPeerProfilePopup(message, placementTarget);
        menu.Items.Add(view);
        if (!PeerRelationHelper.IsFriend(message.SenderId) && !PeerRelationHelper.IsLocalUser(message.SenderId))
        {
            var add = new MenuItem { Header = L10n.S("Main_AddAsFriend") };
            add.Click += async (_, _) => await AddFriendAsync(message.SenderId);
            menu.Items.Add(add);
        }

        menu.IsOpen = true;
    }

    /// <summary>"@" typed in a group chat: the group's members to mention, inserted after it.</summary>
    private void ComposeTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        var groupId = _session.ActiveDataId;
        if (e.Text != "@" || _session.ActiveIsSingleChat || string.IsNullOrWhiteSpace(groupId))
            return;

        // Runs once the box holds the typed "@", so the caret stands right after it.
        Dispatcher.BeginInvoke(async () =>
        {
            var caret = ComposeTextBox.CaretIndex;
            var members = await ImHttpApi.GetGroupMembersListAsync(groupId);
            if (groupId != _session.ActiveDataId)
                return;

            var picker = new GroupMemberPickerWindow(OtherMemberRows(members), title: L10n.S("GroupPicker_WindowTitle")) { Owner = this };
            if (picker.ShowDialog() == true)
            {
                PlaceComposerCaret(_composer.InsertAtMentions(
                    picker.SelectedMembers.Select(m => (m.UserId, m.Nickname ?? m.UserId)).ToList(), caret, leadingAtAlreadyTyped: true));
            }
        });
    }

    /// <summary>After an "@name " went in (its id goes with the next group send): the caret stands behind it.</summary>
    private void PlaceComposerCaret(int caret)
    {
        ComposeTextBox.Focus();
        ComposeTextBox.CaretIndex = caret;
    }

    private void CallButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_session.ActiveIsSingleChat || string.IsNullOrWhiteSpace(_session.ActiveDataId))
            return;

        var peerUid = _session.ActiveDataId!;
        StartCall(peerUid, ChatTitleText.Text, sender == VoiceCallButton ? "audio" : "video");
    }

    /// <summary>Calls are only between friends, as on the phone.</summary>
    private void StartCall(string peerUid, string displayName, string mediaType)
    {
        PeerProfilePopup.IsOpen = false;
        if (!PeerRelationHelper.IsFriend(peerUid))
        {
            new AlertWindow(0) { Owner = this }.ShowDialog(L10n.S("Main_GuestVoipBlocked"));
            return;
        }

        var call = new TrtcCallWindow(
            MobileTcpDebugLoginSettings.LoginUserId,
            peerUid,
            displayName,
            mediaType,
            ImChatMuteService.IsMuted(peerUid) ? 1 : 0,
            _user.Name)
        { Owner = this };
        // The finished call's record goes to the peer as a message, as the phone sends it, and
        // shows in this side's chat and list too.
        call.VoipRecordRequested += async (meta, peer) =>
        {
            try
            {
                await SendVoipRecordAsync(meta, peer, peer == peerUid ? displayName : peer);
            }
            catch (Exception ex)
            {
                MobileTcpDebugLoginService.LogStatic("voip record send failed: " + ex.Message);
            }
        };
        call.InviteMembersRequested += (groupId, inCall) => PickCallInviteesAsync(call, groupId, inCall);
        call.Show();
    }

    /// <summary>
    /// This side's copy of a finished call's record: appended to the peer's chat when it is
    /// loaded, then stored and sent under the same fingerprint, as the composer's sends are.
    /// </summary>
    private async Task SendVoipRecordAsync(VoipRecordMeta meta, string peerUid, string displayName)
    {
        var target = new ChatSendTarget { SessionId = peerUid, DisplayName = displayName, AlarmType = MobileTcpConst.AlarmTypeFriendChat };
        var fingerPrint = Protocal.GenFingerPrint();
        var dateMs = PrepareOutgoingDateMs(target);
        var row = BuildOutgoingRow(target, MobileTcpConst.ChatMsgTypeVoip, meta.ToJson(), fingerPrint, dateMs);
        AppendOutgoingRow(target, row);
        var result = await _chatSendService.SendVoipRecordAsync(target, meta, SelfDisplayName, fingerPrint, dateMs);
        if (!result.Success)
        {
            row.SendStatus = 2;
            MobileTcpDebugLoginService.LogStatic("voip record send failed: " + result.ErrorMessage);
        }

        RefreshMessageConversationList(string.Empty);
    }

    /// <summary>
    /// "+" in a call: the picker over the group's members when the call belongs to a group, else
    /// over the friends, leaving out those already in the call. Returns the picked uids.
    /// </summary>
    private async Task<IReadOnlyList<string>> PickCallInviteesAsync(Window call, string? groupId, IReadOnlyList<string> inCall)
    {
        var excluded = inCall.ToHashSet(StringComparer.Ordinal);
        var rows = string.IsNullOrWhiteSpace(groupId)
            ? FriendPickRows(f => !excluded.Contains(f.UserUid))
            : (await ImHttpApi.GetGroupMembersListAsync(groupId))
                .Where(m => !excluded.Contains(m.UserId))
                .Select(m => new GroupMemberPickRow(m.UserId, MemberName(m), m.AvatarFileName));
        var picker = new GroupMemberPickerWindow(rows, title: L10n.S("Trtc_InviteMembers")) { Owner = call };
        return picker.ShowDialog() == true
            ? picker.SelectedMembers.Select(m => m.UserId).ToList()
            : Array.Empty<string>();
    }

    private async Task AddFriendAsync(string peerUid)
    {
        PeerProfilePopup.IsOpen = false;
        if (string.IsNullOrWhiteSpace(peerUid))
            return;

        if (!await ImFriendRequestService.SendRequestAsync(peerUid))
            AlertWindow.ShowLocalized("FindFriend_NetworkRetry");
    }

    private async Task DeleteFriendAsync(string peerUid)
    {
        PeerProfilePopup.IsOpen = false;
        if (string.IsNullOrWhiteSpace(peerUid) || !await ImDeleteFriendService.DeleteAsync(peerUid))
            return;

        ContactProfile.Visibility = Visibility.Collapsed;
        if (_session.ActiveIsSingleChat && PeerSessionIdHelper.Equals(_session.ActiveDataId, peerUid))
        {
            _openedConversation = null;
            CloseOpenConversation();
        }

        ReloadRoster();
        RefreshMessageConversationList(_session.ActiveDataId ?? string.Empty);
    }

    private void EditRemark(string peerUid)
    {
        PeerProfilePopup.IsOpen = false;
        var remark = peerUid == _profilePeerUid ? _profilePeerRemark : PeerProfileCard.BoundRemark;
        var nickname = peerUid == _profilePeerUid ? _profilePeerNickname : PeerProfileCard.BoundNickname;
        var edit = new FriendRemarkEditWindow(peerUid, remark, nickname) { Owner = this };
        if (edit.ShowDialog() != true)
            return;

        ReloadRoster();
        if (ContactProfile.Visibility == Visibility.Visible && peerUid == _profilePeerUid)
            ShowContactProfile(peerUid, edit.SavedDisplayName, ContactProfile.BoundProfile?.Avatar);
        if (peerUid == PeerProfileCard.BoundUserId && edit.SavedDisplayName != null)
            PeerProfileCard.ApplyRemark(edit.SavedRemark, edit.SavedDisplayName);
        if (_session.ActiveIsSingleChat && PeerSessionIdHelper.Equals(_session.ActiveDataId, peerUid) && edit.SavedDisplayName != null)
            ChatTitleText.Text = edit.SavedDisplayName;
        RefreshMessageConversationList(_session.ActiveDataId ?? string.Empty);
    }

    private void ClearPeerHistory(string peerUid)
    {
        PeerProfilePopup.IsOpen = false;
        ClearChatHistory(peerUid, isGroup: false, canClearForEveryone: true);
    }

    /// <summary>
    /// Clears a chat on this device only, or for both sides (for everyone in a group, which only
    /// its owner may); an open chat is read again.
    /// </summary>
    private async void ClearChatHistory(string sessionId, bool isGroup, bool canClearForEveryone)
    {
        var dialog = new DeleteMessageOptionsDialog(isGroup, canClearForEveryone, L10n.S("Profile_ClearHistory")) { Owner = this };
        dialog.ShowDialog();
        if (dialog.Choice == DeleteMessageChoice.DeleteForEveryone)
        {
            var (ok, error) = isGroup
                ? await ImClearChatHistoryService.ClearGroupForEveryoneAsync(sessionId, SelfDisplayName)
                : await ImClearChatHistoryService.ClearForBothAsync(sessionId);
            if (!ok)
            {
                new AlertWindow(0) { Owner = this }.ShowDialog(error ?? L10n.S("Profile_ClearHistory"));
                return;
            }
        }
        else if (dialog.Choice == DeleteMessageChoice.DeleteForMe)
        {
            if (isGroup)
                ImClearChatHistoryService.ClearLocalGroup(sessionId);
            else
                ImClearChatHistoryService.ClearLocal(sessionId);
        }
        else
        {
            return;
        }

        ReloadAfterClear(sessionId, isGroup);
    }

    private async Task ToggleMuteAsync(string peerUid)
    {
        await ImChatMuteService.ToggleAsync(peerUid, isGroup: false);
        ContactProfile.RefreshMuteMenuHeader(peerUid);
        RefreshMessageConversationList(_session.ActiveDataId ?? string.Empty);
    }

    private async Task ToggleBlockAsync(string peerUid)
    {
        var blocked = !BlockListHelper.IsBlocked(peerUid);
        if (!await ImBlockUserService.SetBlockedAsync(peerUid, blocked))
            return;

        if (peerUid == _profilePeerUid)
            ShowContactProfile(peerUid, _profilePeerName, ContactProfile.BoundProfile?.Avatar);
        if (peerUid == PeerProfileCard.BoundUserId)
            PeerProfileCard.ApplyBlockedState(blocked);
        // Blocking deletes the stored chat and its row, so the peer's open chat closes.
        if (blocked && _session.ActiveIsSingleChat && PeerSessionIdHelper.Equals(_session.ActiveDataId, peerUid))
        {
            _openedConversation = null;
            CloseOpenConversation();
        }

        RefreshMessageConversationList(_session.ActiveDataId ?? string.Empty);
    }

    private async Task SetAutoDeleteDaysAsync(string peerUid, int days)
    {
        await ImAutoClearService.SetFriendAutoClearDaysAsync(peerUid, days);
        ContactProfile.RefreshAutoDeleteMenuChecks(peerUid);
    }

    private void OpenPeerMoments(string peerUid, string displayName)
    {
        PeerProfilePopup.IsOpen = false;
        _shell.FriendAvatarFileNames.TryGetValue(peerUid, out var avatarFileName);
        new MomentsUserProfileWindow(peerUid, displayName, avatarFileName) { Owner = this }.Show();
    }
}
