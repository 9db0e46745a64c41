/*
 * Previews a group reached through a contact-card invite and lets the user either enter it or join
 * it. The constructor normalises the ids and nicknames and shows the card's name and avatar. On
 * Loaded, InitializeAsync checks the input, then uses a locally known group profile if there is
 * one, otherwise fetches the group from the server, and ApplyGroupUi picks enter, join or a
 * private-group hint. ActionButton_Click either returns at once for an existing member or calls
 * the join service, and it reports the outcome through DialogResult, ShouldEnterChat and
 * ResultGroup. `_groupInfo`, `_alreadyInGroup` and `_busy` carry state from loading to the click
 * handler.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using PigeonChat.Localization;
using PigeonChat.MobileTcp;
using PigeonChat.MobileTcp.Models;

namespace PigeonChat.Views;

/// <summary>
/// 通过名片邀请链接加入群聊的预览与确认窗口。
/// </summary>
public partial class JoinGroupWindow : BaseWindow
{
    private readonly string _groupId;
    private readonly string _sharedByUid;
    private readonly string _sharedByNickname;
    private readonly string _myUid;
    private readonly string _myNickname;
    private readonly string? _cardAvatarFileName;
    /// <summary>
    /// Set by InitializeAsync and read by ActionButton_Click to choose between entering the chat
    /// and joining the group.
    /// </summary>
    private bool _alreadyInGroup;
    /// <summary>
    /// Guards against a second join request while the first is still running.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Stays null until loading succeeds; the action button ignores clicks until it is set.
    /// </summary>
    private ImGroupInfo? _groupInfo;

    /// <summary>加入或已在群聊中后，由调用方决定是否进入群聊。</summary>
    public bool ShouldEnterChat { get; private set; }

    /// <summary>已加入或已在群聊中时的群信息。</summary>
    public ImGroupInfo? ResultGroup { get; private set; }

    public JoinGroupWindow(
        string groupId,
        string sharedByUid,
        string sharedByNickname,
        string myUid,
        string myNickname,
        string? cardName,
        string? cardAvatarFileName,
        ImageSource? cardAvatar)
    {
        InitializeComponent();
        _groupId = groupId?.Trim() ?? string.Empty;
        _sharedByUid = sharedByUid?.Trim() ?? string.Empty;
        // Blank nicknames fall back to the uid, so a nickname of "  " for uid "u1" is sent as
        // "u1".
        _sharedByNickname = string.IsNullOrWhiteSpace(sharedByNickname) ? _sharedByUid : sharedByNickname.Trim();
        _myUid = myUid?.Trim() ?? string.Empty;
        _myNickname = string.IsNullOrWhiteSpace(myNickname) ? _myUid : myNickname.Trim();
        _cardAvatarFileName = cardAvatarFileName;

        Title = L10n.S("JoinGroup_Title");
        TitleText.Text = L10n.S("JoinGroup_Title");
        PrivateHintText.Text = L10n.S("JoinGroup_PrivateHint");
        // Until the server or the local profile answers, the card's name is shown, or the group id
        // if the card has no name.
        NameText.Text = string.IsNullOrWhiteSpace(cardName) ? _groupId : cardName.Trim();
        if (cardAvatar != null)
        {
            AvatarImage.Source = cardAvatar;
        }

        // Loading starts without being awaited; failures are handled inside InitializeAsync, which
        // closes the window itself.
        Loaded += (_, _) => _ = InitializeAsync();
    }

    private async Task InitializeAsync()
    {
        // Without a group id or a sharer uid there is nothing to look up or to join with, so the
        // dialog closes with a false result after the alert.
        if (string.IsNullOrWhiteSpace(_groupId) || string.IsNullOrWhiteSpace(_sharedByUid))
        {
            new AlertWindow(AlertWindow.DialogButtons.OK).ShowDialog(L10n.S("JoinGroup_Invalid"));
            DialogResult = false;
            Close();
            return;
        }

        StatusText.Text = L10n.S("JoinGroup_Loading");
        StatusText.Visibility = Visibility.Visible;
        ActionButton.Visibility = Visibility.Collapsed;
        PrivateHintText.Visibility = Visibility.Collapsed;

        // A locally known group means the user is already a member, so the server is not queried
        // and the group is built locally, with IsInGroup set to "1" and the card's avatar used
        // when the local profile has none.
        if (ImJoinGroupService.TryGetLocalGroupProfile(_groupId, out var localGroupId, out var localName, out var localCount, out var localAvatar))
        {
            _alreadyInGroup = true;
            _groupInfo = new ImGroupInfo
            {
                GroupId = localGroupId,
                GroupName = localName,
                MemberCount = localCount,
                AvatarFileName = localAvatar ?? _cardAvatarFileName,
                IsInGroup = "1"
            };
            ApplyGroupUi(_groupInfo, alreadyInGroup: true);
            return;
        }

        try
        {
            var info = await ImHttpApi.GetGroupInfoAsync(_groupId, _myUid).ConfigureAwait(true);
            // A missing result, a blank group id and an exception (below) all produce the same
            // "not exists" alert and a false result.
            if (info == null || string.IsNullOrWhiteSpace(info.GroupId))
            {
                new AlertWindow(AlertWindow.DialogButtons.OK).ShowDialog(L10n.S("JoinGroup_NotExists"));
                DialogResult = false;
                Close();
                return;
            }

            _groupInfo = info;
            // Only a trimmed exact "1" counts as membership; null, "0" or any other value leaves
            // the join path open.
            _alreadyInGroup = string.Equals(info.IsInGroup?.Trim(), "1", StringComparison.Ordinal);
            ApplyGroupUi(info, alreadyInGroup: _alreadyInGroup);
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic("join group load failed: " + ex.Message);
            new AlertWindow(AlertWindow.DialogButtons.OK).ShowDialog(L10n.S("JoinGroup_NotExists"));
            DialogResult = false;
            Close();
        }
    }

    private void ApplyGroupUi(ImGroupInfo group, bool alreadyInGroup)
    {
        StatusText.Visibility = Visibility.Collapsed;
        var displayName = string.IsNullOrWhiteSpace(group.GroupName) ? group.GroupId : group.GroupName;
        NameText.Text = displayName;
        MemberCountText.Text = string.IsNullOrWhiteSpace(group.MemberCount)
            ? string.Empty
            : L10n.F("JoinGroup_MemberCountFormat", group.MemberCount);

        // The group's own avatar file wins over the one from the card.
        var avatarFile = group.AvatarFileName ?? _cardAvatarFileName;
        ImAvatarUiHelper.StartLoadGroupAvatar(
            source =>
            {
                Dispatcher.Invoke(() =>
                {
                    // Runs on the dispatcher; a null source keeps whatever avatar is shown, for
                    // example the card image.
                    if (source != null)
                    {
                        AvatarImage.Source = source;
                    }
                });
            },
            group.GroupId ?? _groupId,
            avatarFile,
            displayName,
            Dispatcher);

        // Members always get the enter button, even for private groups; the private check only
        // applies to non-members, who then see the hint and no button.
        if (alreadyInGroup)
        {
            ActionButton.Content = L10n.S("JoinGroup_Enter");
            ActionButton.Visibility = Visibility.Visible;
            PrivateHintText.Visibility = Visibility.Collapsed;
            return;
        }

        if (ImGroupTypeService.IsPrivate(group.GroupType))
        {
            ActionButton.Visibility = Visibility.Collapsed;
            PrivateHintText.Visibility = Visibility.Visible;
            return;
        }

        ActionButton.Content = L10n.S("JoinGroup_Join");
        ActionButton.Visibility = Visibility.Visible;
        PrivateHintText.Visibility = Visibility.Collapsed;
    }

    private async void ActionButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || _groupInfo == null)
        {
            return;
        }

        // An existing member leaves straight away with a true result and no network call.
        if (_alreadyInGroup)
        {
            ResultGroup = _groupInfo;
            ShouldEnterChat = true;
            DialogResult = true;
            Close();
            return;
        }

        _busy = true;
        // The button is disabled and relabelled for the duration of the request; both the false
        // and the exception paths put back the join label and clear `_busy`, so the user can
        // retry.
        ActionButton.IsEnabled = false;
        ActionButton.Content = L10n.S("JoinGroup_Joining");
        try
        {
            var ok = await ImJoinGroupService.JoinFromContactCardAsync(
                    _groupInfo.GroupId ?? _groupId,
                    _sharedByUid,
                    _sharedByNickname,
                    _myUid,
                    _myNickname,
                    _groupInfo)
                .ConfigureAwait(true);
            if (!ok)
            {
                new AlertWindow(AlertWindow.DialogButtons.OK).ShowDialog(L10n.S("JoinGroup_JoinFail"));
                ActionButton.Content = L10n.S("JoinGroup_Join");
                ActionButton.IsEnabled = true;
                _busy = false;
                return;
            }

            HandyControl.Controls.Growl.Success(L10n.S("JoinGroup_JoinSuccess"), "");
            // The caller reads ResultGroup and ShouldEnterChat after ShowDialog returns true to
            // decide whether to open the group chat.
            ResultGroup = _groupInfo;
            ShouldEnterChat = true;
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic("join group submit failed: " + ex.Message);
            new AlertWindow(AlertWindow.DialogButtons.OK).ShowDialog(L10n.S("JoinGroup_JoinFail"));
            ActionButton.Content = L10n.S("JoinGroup_Join");
            ActionButton.IsEnabled = true;
            _busy = false;
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
