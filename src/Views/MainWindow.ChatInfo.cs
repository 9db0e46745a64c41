/*
 * Runs the chat info sidebar for whichever chat _session holds as active at the moment an event
 * fires, read through ChatInfoSessionId. BindChatInfo fills the sidebar from the conversation list
 * and the local group table. It then loads the group's members from the server into
 * _chatInfoMembers, which the invite, remove and transfer pickers read later. _chatInfoIsOwner and
 * _chatInfoNotice come from the last bind and decide what the edit handlers allow. After a
 * successful change, a handler either binds the whole sidebar again or updates the one value that
 * changed.
 */
using System.Windows;
using PigeonChat.LocalDb;
using PigeonChat.Localization;
using PigeonChat.MobileTcp;
using PigeonChat.MobileTcp.Models;
using PigeonChat.Models;
using PigeonChat.Utils;
using PigeonChat.ViewModels;

namespace PigeonChat.Views;

/// <summary>
/// The chat info sidebar of the open chat (mute, pin, search, clear) and the group management it
/// leads to: members, name, type, notice, auto delete, transfer, disband, leave; and new groups.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Set only by BindChatInfo from the local group profile. It drives which group actions show,
    /// whether the auto-delete value is editable, and whether history can be cleared for everyone.
    /// </summary>
    private bool _chatInfoIsOwner;
    private string? _chatInfoNotice;
    /// <summary>
    /// Starts empty. Before the first load, invite offers every friend and remove or transfer
    /// offers nobody.
    /// </summary>
    private IReadOnlyList<ImGroupMemberDto> _chatInfoMembers = Array.Empty<ImGroupMemberDto>();

    /// <summary>
    /// Empty when no chat is active; BindChatInfo stops on an empty id.
    /// </summary>
    private string ChatInfoSessionId => _session.ActiveDataId ?? string.Empty;

    private bool ChatInfoIsGroup => !_session.ActiveIsSingleChat;

    /// <summary>Called from InitializeContacts: the sidebar's and the add menu's events.</summary>
    private void InitializeChatInfo()
    {
        ChatInfoButton.Click += (_, _) =>
        {
            // The button toggles the sidebar and binds only when it becomes visible, so a hidden
            // sidebar is not refreshed.
            InfoSidebar.Visibility = InfoSidebar.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            if (InfoSidebar.Visibility == Visibility.Visible)
                BindChatInfo();
        };
        CreateGroupMenu.Click += async (_, _) => await CreateGroupAsync(null);
        // Adding a member from the sidebar starts a new group with the open chat's id preselected,
        // which for a one-to-one chat is the peer.
        InfoSidebar.AddMemberRequested += async (_, _) => await CreateGroupAsync(ChatInfoSessionId);
        InfoSidebar.ClearHistoryRequested += (_, _) => ClearOpenChatHistory();
        InfoSidebar.SearchHistoryRequested += (_, _) =>
        {
            var search = new ChatHistorySearchWindow(ChatInfoSessionId, ChatInfoIsGroup, ChatTitleText.Text) { Owner = this };
            if (search.ShowDialog() == true && search.SelectedHit is { } hit
                && _conversations.GetByDataId(ChatInfoSessionId) is { } conversation)
            {
                // Not awaited: the search dialog has already closed, and the jump runs on its own.
                _ = JumpToMessageAsync(conversation, hit.FingerPrint);
            }
        };
        InfoSidebar.MuteChanged += async (_, muted) =>
        {
            if (_conversations.GetByDataId(ChatInfoSessionId) is { } item)
                await _conversations.SetMutedAsync(item, muted);
        };
        InfoSidebar.PinChanged += (_, pinned) =>
        {
            if (_conversations.GetByDataId(ChatInfoSessionId) is { } item)
                _conversations.SetPinned(item, pinned);
        };
        InfoSidebar.GroupMemberClicked += (_, member) => OpenProfileFromContactCard(member.UserId, member.DisplayName, member.Avatar);
        InfoSidebar.InviteGroupMemberRequested += async (_, _) => await InviteMembersAsync();
        InfoSidebar.RemoveGroupMemberRequested += async (_, _) => await RemoveMembersAsync();
        InfoSidebar.RenameGroupRequested += (_, _) =>
        {
            var edit = new GroupNameEditWindow(ChatInfoSessionId, ChatTitleText.Text, MobileTcpDebugLoginSettings.LoginUserId, SelfDisplayName) { Owner = this };
            if (edit.ShowDialog() == true && edit.SavedGroupName != null)
            {
                ChatTitleText.Text = edit.SavedGroupName;
                InfoSidebar.SetGroupNameValue(edit.SavedGroupName);
                // The refresh is given this session id so the renamed title shows in the list.
                RefreshMessageConversationList(ChatInfoSessionId);
            }
        };
        InfoSidebar.ChangeGroupTypeRequested += async (_, groupType) =>
        {
            var (ok, newType) = await ImGroupTypeService.UpdateAsync(ChatInfoSessionId, MobileTcpDebugLoginSettings.LoginUserId, groupType);
            // A change raises GroupTypeChanged, whose handler builds the member tiles again.
            if (ok)
                InfoSidebar.SetGroupTypeValue(newType, _chatInfoIsOwner);
        };
        InfoSidebar.GroupNoticeRequested += (_, _) =>
        {
            var edit = new GroupNoticeEditWindow(ChatInfoSessionId, _chatInfoNotice ?? string.Empty, MobileTcpDebugLoginSettings.LoginUserId, _chatInfoIsOwner) { Owner = this };
            if (edit.ShowDialog() == true && edit.SavedNotice != null)
            {
                _chatInfoNotice = edit.SavedNotice;
                InfoSidebar.SetGroupNoticeValue(edit.SavedNotice);
            }
        };
        InfoSidebar.GroupAutoDeleteDaysRequested += async (_, days) =>
        {
            // Below 0: the sidebar's "not editable" (a member who is not the owner).
            if (days < 0)
            {
                AlertWindow.ShowLocalized("AutoClear_NoPermission");
                return;
            }

            if (await ImAutoClearService.SetGroupAutoClearDaysAsync(ChatInfoSessionId, days))
                InfoSidebar.SetGroupAutoDeleteValue(days, _chatInfoIsOwner);
        };
        InfoSidebar.TransferGroupRequested += async (_, _) => await TransferGroupAsync();
        // The dismiss or leave request is built only inside the confirm callback, so nothing is
        // sent when the user declines.
        InfoSidebar.DismissGroupRequested += (_, _) => AlertWindow.ShowConfirm("ChatInfo_DismissGroup", async (_, _) =>
            await LeaveOpenGroupAsync(ImGroupDismissService.DismissAsync(ChatInfoSessionId, SelfDisplayName)));
        InfoSidebar.LeaveGroupRequested += (_, _) => AlertWindow.ShowConfirm("ChatInfo_LeaveGroup", async (_, _) =>
            await LeaveOpenGroupAsync(ImGroupLeaveService.LeaveAsync(ChatInfoSessionId, SelfDisplayName)));
    }

    /// <summary>Fills the sidebar for the open chat; a group's members load from the server.</summary>
    private async void BindChatInfo()
    {
        // Captured before any await so the later check can drop members that arrive for a chat
        // that is no longer open.
        var sessionId = ChatInfoSessionId;
        if (string.IsNullOrWhiteSpace(sessionId))
            return;

        var conversation = _conversations.GetByDataId(sessionId);
        // The chat may be missing from the conversation list; then the avatar is null and it
        // counts as neither pinned nor a guest chat.
        InfoSidebar.Bind(ChatTitleText.Text, conversation?.Avatar, !ChatInfoIsGroup, conversation?.IsGuestChat == true);
        InfoSidebar.SetMute(ImChatMuteService.IsMuted(sessionId));
        InfoSidebar.SetPin(conversation?.IsPinned == true);
        if (!ChatInfoIsGroup)
            return;

        var accountUid = MobileTcpDebugLoginSettings.LoginUserId;
        string? groupType = null;
        using (var ctx = LocalDbContext.Open(accountUid))
        {
            // The out arguments write the notice and owner fields directly.
            GroupRepository.TryGetProfile(ctx.Connection, accountUid, sessionId, out var name, out _chatInfoNotice, out _, out _, out _chatInfoIsOwner);
            groupType = GroupRepository.TryGetGroupType(ctx.Connection, accountUid, sessionId);
            InfoSidebar.SetGroupNameValue(name);
        }

        // A group with no stored type is shown as public.
        InfoSidebar.SetGroupTypeValue(groupType ?? ImGroupTypeService.PublicType, _chatInfoIsOwner);
        InfoSidebar.SetGroupNoticeValue(_chatInfoNotice ?? string.Empty);
        InfoSidebar.SetGroupAutoDeleteValue(ImAutoClearService.GetTimeRange(sessionId), _chatInfoIsOwner);
        InfoSidebar.SetGroupOwnerDangerActionsVisible(_chatInfoIsOwner);
        InfoSidebar.SetLeaveGroupVisible(!_chatInfoIsOwner);
        // Cleared before the server call so the previous group's tiles do not show while the new
        // list loads.
        InfoSidebar.ClearGroupMembers();

        _chatInfoMembers = await ImHttpApi.GetGroupMembersListAsync(sessionId);
        // For example, bind group A, switch to group B, then A's members arrive: the ids differ
        // and the tiles are not built.
        if (sessionId != ChatInfoSessionId)
            return;

        var members = _chatInfoMembers
            .Select(m => new ChatInfoGroupMemberItem(m.UserId, MemberName(m), m.AvatarFileName))
            .ToList();
        foreach (var member in members)
            ImAvatarUiHelper.StartLoadUserAvatar(a => member.Avatar = a, member.UserId, member.AvatarFileName ?? string.Empty, member.DisplayName, Dispatcher);
        InfoSidebar.SetGroupMembers(ChatInfoGroupMembersBuilder.Build(members, _chatInfoIsOwner, ImGroupTypeService.IsPrivate(groupType), members.Count));
        InfoSidebar.SetGroupMembersTitle(L10n.F("ChatInfo_GroupMembersCount", members.Count));
    }

    /// <summary>
    /// The in-group nickname wins, then the nickname, then the user id; whitespace-only names count
    /// as missing.
    /// </summary>
    private static string MemberName(ImGroupMemberDto member) =>
        !string.IsNullOrWhiteSpace(member.NicknameInGroup) ? member.NicknameInGroup!
        : !string.IsNullOrWhiteSpace(member.Nickname) ? member.Nickname!
        : member.UserId;

    private void ClearOpenChatHistory() =>
        ClearChatHistory(ChatInfoSessionId, ChatInfoIsGroup, canClearForEveryone: !ChatInfoIsGroup || _chatInfoIsOwner);

    /// <summary>
    /// The member picker over the friends; preselectedUid (the peer of a one-to-one chat) stays
    /// ticked. The new group opens at once.
    /// </summary>
    private async Task CreateGroupAsync(string? preselectedUid)
    {
        var picker = new GroupMemberPickerWindow(
            FriendPickRows(_ => true),
            string.IsNullOrWhiteSpace(preselectedUid) ? null : new[] { preselectedUid! })
        { Owner = this };
        if (picker.ShowDialog() != true)
            return;

        var selected = picker.SelectedMembers.ToList();
        // Makes sure the preselected user ends up in the group even when the picker did not return
        // them, named by the current chat title.
        if (!string.IsNullOrWhiteSpace(preselectedUid) && selected.All(m => m.UserId != preselectedUid))
            selected.Add(new ImGroupMemberDto { UserId = preselectedUid!, Nickname = ChatTitleText.Text });
        try
        {
            var group = await ImCreateGroupService.CreateAsync(selected, SelfDisplayName);
            if (group != null)
            {
                ReloadRoster();
                OpenConversation(group.GroupId, false);
            }
        }
        catch (InvalidOperationException ex)
        {
            // Only an InvalidOperationException from group creation is shown to the user, as an
            // alert with its message.
            new AlertWindow(0) { Owner = this }.ShowDialog(ex.Message);
        }
    }

    private IEnumerable<GroupMemberPickRow> FriendPickRows(Func<Friend, bool> include) =>
        _shell.Friends.Where(include).Select(f => new GroupMemberPickRow(
            f.UserUid, f.Name, _shell.FriendAvatarFileNames.GetValueOrDefault(f.UserUid), f.Avatar));

    private async Task InviteMembersAsync()
    {
        // An ordinal set of current member ids, so the picker offers only friends who are not yet
        // members.
        var inGroup = _chatInfoMembers.Select(m => m.UserId).ToHashSet(StringComparer.Ordinal);
        var picker = new GroupMemberPickerWindow(FriendPickRows(f => !inGroup.Contains(f.UserUid)), title: L10n.S("GroupPicker_WindowTitle")) { Owner = this };
        if (picker.ShowDialog() == true
            && await ImGroupMemberManageService.InviteAsync(ChatInfoSessionId, MobileTcpDebugLoginSettings.LoginUserId, SelfDisplayName, picker.SelectedMembers))
        {
            // Binds again to reload the member list from the server after the change.
            BindChatInfo();
        }
    }

    private async Task RemoveMembersAsync()
    {
        var picker = new GroupMemberPickerWindow(OtherMemberRows(), title: L10n.S("GroupPicker_WindowTitle")) { Owner = this };
        if (picker.ShowDialog() == true
            && await ImGroupMemberManageService.KickAsync(ChatInfoSessionId, MobileTcpDebugLoginSettings.LoginUserId, SelfDisplayName, picker.SelectedMembers))
        {
            BindChatInfo();
        }
    }

    private async Task TransferGroupAsync()
    {
        var picker = new GroupMemberPickerWindow(OtherMemberRows(), title: L10n.S("GroupPicker_TransferTitle"), singleSelect: true) { Owner = this };
        // The picker is single-select; when nothing was picked, no transfer request is sent.
        if (picker.ShowDialog() != true || picker.SelectedMembers.FirstOrDefault() is not { } owner)
            return;

        var (ok, error, _, _) = await ImGroupTransferService.TransferAsync(ChatInfoSessionId, owner.UserId, MemberName(owner));
        if (!ok)
        {
            // When the service gives no detail, the transfer title text is shown instead.
            new AlertWindow(0) { Owner = this }.ShowDialog(error ?? L10n.S("GroupPicker_TransferTitle"));
            return;
        }

        BindChatInfo();
    }

    private IEnumerable<GroupMemberPickRow> OtherMemberRows(IReadOnlyList<ImGroupMemberDto>? members = null) =>
        (members ?? _chatInfoMembers)
            .Where(m => !PeerRelationHelper.IsLocalUser(m.UserId))
            .Select(m => new GroupMemberPickRow(m.UserId, MemberName(m), m.AvatarFileName));

    /// <summary>After disbanding or leaving, the chat and its sidebar close and the list drops the group.</summary>
    private async Task LeaveOpenGroupAsync(Task<(bool Success, string? ErrorDetail)> request)
    {
        var (success, error) = await request;
        if (!success)
        {
            new AlertWindow(0) { Owner = this }.ShowDialog(error ?? L10n.S("ChatInfo_LeaveGroup"));
            return;
        }

        // The opened-conversation reference is dropped before the chat view closes.
        _openedConversation = null;
        CloseOpenConversation();
        ReloadRoster();
        // An empty session id refreshes the list without selecting any conversation.
        RefreshMessageConversationList(string.Empty);
    }
}
