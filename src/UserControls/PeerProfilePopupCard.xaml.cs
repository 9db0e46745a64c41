/*
 * Fills a profile popup card for a chat peer, either from a received message or from explicit
 * profile fields. Both bind paths end in ApplyRelation, which works out whether the peer is self,
 * friend, guest or blocked and shows or hides rows, action buttons and menu entries to match.
 * ApplyRelation also stores the user id, display name and relation flags, which ApplyBlockedState,
 * ApplyRemark and the More button reuse later. The card performs no actions itself: each button
 * and menu click only raises an event for the host to handle. Mute and block menu headers and
 * auto-delete check marks are read again from their settings each time the menu opens.
 */
using PigeonChat.LocalDb;
using PigeonChat.Localization;
using PigeonChat.Models;
using PigeonChat.MobileTcp;
using PigeonChat.Utils;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PackIconKind = MaterialDesignThemes.Wpf.PackIconKind;

namespace PigeonChat.UserControls;

/// <summary>中心 Popup 中的好友资料卡片。</summary>
public partial class PeerProfilePopupCard : UserControl
{
    /// <summary>
    /// Set only by ApplyRelation, so it stays empty until a bind call; ApplyBlockedState checks for
    /// that empty state.
    /// </summary>
    private string _boundUserId = string.Empty;
    private string _boundDisplayName = string.Empty;
    /// <summary>
    /// Null for anyone bound through BindFromMessage who is not a friend, or when no remark is
    /// stored.
    /// </summary>
    private string? _boundRemark;
    /// <summary>
    /// Kept so ApplyRemark can fall back to the nickname when a remark is cleared.
    /// </summary>
    private string _boundNickname = string.Empty;

    public event EventHandler? ChatRequested;
    public event EventHandler? AddFriendRequested;
    public event EventHandler? DeleteFriendRequested;
    public event EventHandler? EditRemarkRequested;
    public event EventHandler? MomentsEntryRequested;
    public event EventHandler? ClearHistoryRequested;
    public event EventHandler? MuteRequested;
    public event EventHandler? BlockRequested;
    public event EventHandler<int>? AutoDeleteDaysRequested;
    public event EventHandler? VoiceCallRequested;
    public event EventHandler? VideoCallRequested;

    public bool IsFriend { get; private set; }

    public bool IsBlocked { get; private set; }

    /// <summary>非好友且非本机用户。</summary>
    public bool IsGuest => !IsFriend && !PeerRelationHelper.IsLocalUser(_boundUserId);

    public string BoundUserId => _boundUserId;

    public string BoundDisplayName => _boundDisplayName;

    public string? BoundRemark => _boundRemark;

    public string BoundNickname => _boundNickname;

    /// <summary>
    /// Reads the image control directly, so it reflects whatever the latest bind set.
    /// </summary>
    public ImageSource? BoundAvatar => AvatarImage.Source;

    public PeerProfilePopupCard()
    {
        InitializeComponent();
    }

    /// <summary>
    /// A message carries no signature or gender, so those are shown as a dash and a hidden icon;
    /// for friends the locally stored nickname and remark take priority over the message snapshot.
    /// </summary>
    public void BindFromMessage(Message message)
    {
        var senderId = message.SenderId?.Trim() ?? string.Empty;
        var nick = string.IsNullOrWhiteSpace(message.Username) ? senderId : message.Username.Trim();
        var isFriend = PeerRelationHelper.IsFriend(senderId);
        // Fallback block state only; it is replaced by the database value whenever the local
        // database is opened successfully.
        var isBlocked = BlockListHelper.IsBlocked(senderId);
        string? remark = null;

        // The database is queried only when keys are initialized and the id is not blank; any
        // exception keeps the values taken from the message.
        if (DatabaseKeyManager.IsInitialized && !string.IsNullOrWhiteSpace(senderId))
        {
            try
            {
                var ownerUid = MobileTcpDebugLoginSettings.LoginUserId;
                using var ctx = LocalDbContext.Open(ownerUid);
                isBlocked = FriendRepository.IsBlocked(ctx.Connection, ownerUid, senderId);
                // A blank local nickname keeps the message nickname, but the local remark is taken
                // as is, even when null.
                if (isFriend &&
                    FriendRepository.TryGetProfile(
                        ctx.Connection,
                        ownerUid,
                        senderId,
                        out var localNick,
                        out var localRemark,
                        out _,
                        out _,
                        out _))
                {
                    if (!string.IsNullOrWhiteSpace(localNick))
                        nick = localNick;
                    remark = localRemark;
                }
            }
            catch
            {
                // 回退消息快照
            }
        }

        AvatarImage.Source = message.UserAvatar;
        // A remark outranks the nickname for the title: remark "Mom" and nick "Alice" give title
        // "Mom" and nickname row "Alice".
        var displayName = !string.IsNullOrWhiteSpace(remark) ? remark! : nick;
        DisplayNameText.Text = string.IsNullOrWhiteSpace(displayName) ? L10n.S("Profile_UnknownUser") : displayName;
        NicknameText.Text = string.IsNullOrWhiteSpace(nick)
            ? L10n.S("Profile_NicknameEmpty")
            : L10n.F("Profile_NicknameFormat", nick);
        UserIdText.Text = string.IsNullOrWhiteSpace(senderId)
            ? L10n.S("Profile_IdEmpty")
            : L10n.F("Profile_IdFormat", senderId);
        // Friends see remark, else nickname, else a dash; for non-friends the remark row is always
        // a dash.
        RemarkText.Text = isFriend
            ? (string.IsNullOrWhiteSpace(remark) ? (string.IsNullOrWhiteSpace(nick) ? "—" : nick) : remark!)
            : "—";
        SignText.Text = "—";
        GenderIcon.Visibility = Visibility.Collapsed;

        _boundNickname = nick;
        _boundRemark = remark;
        ApplyRelation(senderId, displayName, isFriend, isBlocked);
    }

    /// <summary>
    /// When isFriend is null the relation is looked up. Blank fields fall back in a chain: userId "
    /// 42 " with empty displayName and nickname gives display "42" and nick "42".
    /// </summary>
    public void Bind(
        string userId,
        string displayName,
        string nickname,
        string? remark,
        string sign,
        ImageSource? avatar,
        int? gender,
        bool? isFriend = null)
    {
        var uid = userId?.Trim() ?? string.Empty;
        var display = string.IsNullOrWhiteSpace(displayName) ? uid : displayName.Trim();
        var nick = string.IsNullOrWhiteSpace(nickname) ? display : nickname.Trim();
        var friend = isFriend ?? PeerRelationHelper.IsFriend(uid);
        // Unlike BindFromMessage, block state here comes only from BlockListHelper, with no
        // database read.
        var blocked = BlockListHelper.IsBlocked(uid);

        AvatarImage.Source = avatar;
        DisplayNameText.Text = string.IsNullOrWhiteSpace(display) ? L10n.S("Profile_UnknownUser") : display;
        NicknameText.Text = string.IsNullOrWhiteSpace(nick)
            ? L10n.S("Profile_NicknameEmpty")
            : L10n.F("Profile_NicknameFormat", nick);
        UserIdText.Text = string.IsNullOrWhiteSpace(uid)
            ? L10n.S("Profile_IdEmpty")
            : L10n.F("Profile_IdFormat", uid);
        // This path falls back to the display name rather than the nickname when there is no
        // remark.
        RemarkText.Text = friend
            ? (string.IsNullOrWhiteSpace(remark) ? (string.IsNullOrWhiteSpace(display) ? "—" : display) : remark!)
            : "—";
        SignText.Text = string.IsNullOrWhiteSpace(sign) ? "—" : sign;

        // 1 shows a blue male icon and 2 a pink female icon; null or any other value hides the
        // icon.
        if (gender is 1 or 2)
        {
            GenderIcon.Kind = gender == 1
                ? PackIconKind.GenderMale
                : PackIconKind.GenderFemale;
            GenderIcon.Foreground = gender == 1
                ? new SolidColorBrush(Color.FromRgb(0x0C, 0x56, 0xEF))
                : new SolidColorBrush(Color.FromRgb(0xE9, 0x5D, 0x8B));
            GenderIcon.Visibility = Visibility.Visible;
        }
        else
        {
            GenderIcon.Visibility = Visibility.Collapsed;
        }

        _boundNickname = nick;
        _boundRemark = remark;
        ApplyRelation(uid, display, friend, blocked);
    }

    /// <summary>
    /// Used after a remark edit: updates the texts only and leaves relation-driven visibility
    /// untouched; an empty remark shows the stored nickname, or a dash.
    /// </summary>
    public void ApplyRemark(string? remark, string displayName)
    {
        _boundRemark = remark;
        _boundDisplayName = displayName;
        RemarkText.Text = string.IsNullOrWhiteSpace(remark)
            ? (string.IsNullOrWhiteSpace(_boundNickname) ? "—" : _boundNickname)
            : remark!;
        DisplayNameText.Text = string.IsNullOrWhiteSpace(displayName)
            ? L10n.S("Profile_UnknownUser")
            : displayName;
    }

    /// <summary>
    /// Self hides More and Chat; a guest is neither self nor friend. A blocked friend loses the
    /// remark and moments rows, voice and video, and the remark and auto-delete menus, but keeps
    /// Delete friend. Mute is hidden while blocked, while Block and Clear history always stay
    /// visible.
    /// </summary>
    private void ApplyRelation(string uid, string displayName, bool isFriend, bool isBlocked)
    {
        _boundUserId = uid;
        _boundDisplayName = displayName;
        IsFriend = isFriend;
        IsBlocked = isBlocked;
        var isSelf = PeerRelationHelper.IsLocalUser(uid);
        var guest = !isSelf && !isFriend;

        MoreButton.Visibility = isSelf ? Visibility.Collapsed : Visibility.Visible;
        DetailSectionTitle.Text = guest
            ? L10n.S("Profile_SectionGuest")
            : L10n.S("Profile_SectionFriend");

        RemarkRowButton.Visibility = isFriend && !isBlocked ? Visibility.Visible : Visibility.Collapsed;
        // Moments is also hidden for the system admin account.
        var momentsEntryAllowed = isFriend && !isBlocked && !PeerRelationHelper.IsSystemAdmin(uid);
        MomentsRowButton.Visibility = momentsEntryAllowed ? Visibility.Visible : Visibility.Collapsed;
        MomentsRowDivider.Visibility = MomentsRowButton.Visibility;

        ChatActionButton.IsEnabled = !isSelf;
        ChatActionButton.Visibility = isSelf ? Visibility.Collapsed : Visibility.Visible;

        var friendChatActionsVisibility = isFriend && !isBlocked ? Visibility.Visible : Visibility.Collapsed;
        VoiceActionButton.Visibility = friendChatActionsVisibility;
        VideoActionButton.Visibility = friendChatActionsVisibility;
        VoiceActionButton.IsEnabled = friendChatActionsVisibility == Visibility.Visible;
        VideoActionButton.IsEnabled = friendChatActionsVisibility == Visibility.Visible;

        MenuRemark.Visibility = isFriend && !isBlocked ? Visibility.Visible : Visibility.Collapsed;
        MenuAutoDelete.Visibility = isFriend && !isBlocked ? Visibility.Visible : Visibility.Collapsed;
        MenuDeleteFriend.Visibility = isFriend ? Visibility.Visible : Visibility.Collapsed;
        // Add friend is offered only to unblocked guests that are not the system notification
        // account.
        MenuAddFriend.Visibility = guest && !isBlocked && !PeerRelationHelper.IsSystemNotification(uid) ? Visibility.Visible : Visibility.Collapsed;
        MenuMute.Visibility = isBlocked ? Visibility.Collapsed : Visibility.Visible;
        MenuBlock.Visibility = Visibility.Visible;
        MenuClearHistory.Visibility = Visibility.Visible;

        RefreshMuteMenuHeader(uid);
        RefreshBlockMenuHeader(isBlocked);
        RefreshAutoDeleteMenuChecks(uid);
    }

    public void RefreshMuteMenuHeader(string peerUid)
    {
        var muted = ChatMutePreferences.IsMuted(peerUid);
        // The header names the toggle action, so a muted peer shows the unmute text.
        MenuMute.Header = muted ? L10n.S("Profile_MuteOff") : L10n.S("Profile_MuteOn");
    }

    public void RefreshBlockMenuHeader(bool isBlocked)
    {
        MenuBlock.Header = isBlocked ? L10n.S("Profile_Unblock") : L10n.S("Profile_Block");
    }

    /// <summary>拉黑弹层后同步菜单与按钮状态。</summary>
    public void ApplyBlockedState(bool isBlocked)
    {
        // Before any bind there is no id to recompute the relation from, so only the flag and the
        // block header change.
        if (string.IsNullOrWhiteSpace(_boundUserId))
        {
            IsBlocked = isBlocked;
            RefreshBlockMenuHeader(isBlocked);
            return;
        }

        // Recomputes all visibility with the stored friend flag and the new block flag; a friend
        // who becomes blocked loses the voice and video buttons at once.
        ApplyRelation(_boundUserId, _boundDisplayName ?? _boundUserId, IsFriend, isBlocked);
    }

    public void RefreshAutoDeleteMenuChecks(string peerUid)
    {
        // Only 1, 7, 30 and 0 (never) match a menu item; any other value leaves every option
        // unchecked.
        var days = ImAutoClearService.GetTimeRange(peerUid);
        MenuAutoDelete1Day.IsChecked = days == 1;
        MenuAutoDelete7Days.IsChecked = days == 7;
        MenuAutoDelete30Days.IsChecked = days == 30;
        MenuAutoDeleteNever.IsChecked = days == 0;
    }

    private void ChatAction_Click(object sender, RoutedEventArgs e)
    {
        ChatRequested?.Invoke(this, EventArgs.Empty);
    }

    private void VoiceAction_Click(object sender, RoutedEventArgs e)
    {
        VoiceCallRequested?.Invoke(this, EventArgs.Empty);
    }

    private void VideoAction_Click(object sender, RoutedEventArgs e)
    {
        VideoCallRequested?.Invoke(this, EventArgs.Empty);
    }

    private void AddFriendMenu_Click(object sender, RoutedEventArgs e)
    {
        AddFriendRequested?.Invoke(this, EventArgs.Empty);
    }

    private void DeleteFriendMenu_Click(object sender, RoutedEventArgs e)
    {
        DeleteFriendRequested?.Invoke(this, EventArgs.Empty);
    }

    private void RemarkMenu_Click(object sender, RoutedEventArgs e)
    {
        EditRemarkRequested?.Invoke(this, EventArgs.Empty);
    }

    private void MomentsRow_Click(object sender, RoutedEventArgs e)
    {
        MomentsEntryRequested?.Invoke(this, EventArgs.Empty);
    }

    private void ClearHistoryMenu_Click(object sender, RoutedEventArgs e)
    {
        ClearHistoryRequested?.Invoke(this, EventArgs.Empty);
    }

    private void MuteMenu_Click(object sender, RoutedEventArgs e)
    {
        MuteRequested?.Invoke(this, EventArgs.Empty);
    }

    private void BlockMenu_Click(object sender, RoutedEventArgs e)
    {
        BlockRequested?.Invoke(this, EventArgs.Empty);
    }

    private void AutoDeleteOption_Click(object sender, RoutedEventArgs e)
    {
        // Each auto-delete item carries its day count as a Tag string: Tag "7" raises 7, while a
        // missing or non-numeric tag raises nothing.
        if (sender is not MenuItem { Tag: string tagText } || !int.TryParse(tagText, out var days))
            return;

        AutoDeleteDaysRequested?.Invoke(this, days);
    }

    private void MoreButton_Click(object sender, RoutedEventArgs e)
    {
        if (MoreButton.ContextMenu == null)
            return;

        // Mute, block and auto-delete settings may have changed through the host since binding, so
        // the headers and checks are refreshed before opening.
        RefreshMuteMenuHeader(_boundUserId);
        RefreshBlockMenuHeader(IsBlocked);
        RefreshAutoDeleteMenuChecks(_boundUserId);
        MoreButton.ContextMenu.PlacementTarget = MoreButton;
        MoreButton.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        MoreButton.ContextMenu.IsOpen = true;
    }
}
