/*
 * Shows one contact's profile page and turns each button and menu choice into an event; the view
 * performs none of the actions itself. `Bind` copies a `ContactProfileDisplay` into the controls
 * and keeps it in `BoundProfile`. `ApplyRelation` then decides which rows, buttons and menu items
 * appear, based on the self, friend, guest and blocked flags and on checks for system accounts.
 * The mute header and auto-delete checks are read from `ChatMutePreferences` and
 * `ImAutoClearService`. They are re-read each time the More menu opens, so they reflect changes
 * made after `Bind`. The public `Refresh` methods let the host update the menu after it handles an
 * event.
 */
using System;
using System.Windows;
using System.Windows.Media;
using PigeonChat.Localization;
using PigeonChat.Models;
using PigeonChat.Utils;
using MenuItem = System.Windows.Controls.MenuItem;
using UserControl = System.Windows.Controls.UserControl;

namespace PigeonChat.UserControls;

public partial class ContactProfileView : UserControl
{
    /// <summary>
    /// This is null until the first `Bind`, and `MoreButton_Click` skips its menu refresh while it
    /// is null.
    /// </summary>
    public ContactProfileDisplay? BoundProfile { get; private set; }

    public ContactProfileView()
    {
        InitializeComponent();
    }

    public void Bind(ContactProfileDisplay profile)
    {
        BoundProfile = profile;

        ProfileAvatar.Source = profile.Avatar;
        ProfileDisplayName.Text = profile.DisplayName;
        ProfileUserId.Text = profile.IdLabel;
        ProfileSectionTitle.Text = profile.SectionTitle;
        ProfileRemark.Text = profile.RemarkText;
        // The remark uses the primary text brush only when a remark exists, and the secondary
        // brush otherwise; `FindResource` throws if either key is missing.
        ProfileRemark.Foreground = profile.HasRemark
            ? (Brush)FindResource("WeChat.TextPrimaryBrush")
            : (Brush)FindResource("WeChat.TextSecondaryBrush");
        ProfileSign.Text = profile.SignText;
        // An empty or whitespace-only source is shown as a dash, so the row never looks blank.
        ProfileSource.Text = string.IsNullOrWhiteSpace(profile.AddSource) ? "—" : profile.AddSource;

        ActionBar.Visibility = profile.ShowChatActions ? Visibility.Visible : Visibility.Collapsed;
        // Both action bars always share one visibility.
        ProfileActionBar.Visibility = ActionBar.Visibility;
        // The More menu is hidden on the user's own profile.
        MoreButton.Visibility = profile.IsSelf ? Visibility.Collapsed : Visibility.Visible;
        ApplyRelation(profile);
    }

    /// <summary>按联系人关系状态控制主按钮与更多菜单，避免系统账号出现无效操作。</summary>
    private void ApplyRelation(ContactProfileDisplay profile)
    {
        // `IsSelf` overrides `IsFriend`, so one's own profile never gets friend-only rows or menu
        // items.
        var isFriend = profile.IsFriend && !profile.IsSelf;
        var isGuest = profile.IsGuest;
        var isBlocked = profile.IsBlocked;

        RemarkRow.Visibility = isFriend && !isBlocked ? Visibility.Visible : Visibility.Collapsed;
        RemarkDivider.Visibility = RemarkRow.Visibility;

        // Moments need a friend who is not blocked and who is not a system admin account.
        var canMoments = isFriend
                         && !isBlocked
                         && !PeerRelationHelper.IsSystemAdmin(profile.UserId);
        MomentsRow.Visibility = canMoments ? Visibility.Visible : Visibility.Collapsed;
        MomentsDivider.Visibility = MomentsRow.Visibility;

        // 签名 / 来源：非本人资料一律展示（对方未填写也保留行）。
        var showPublicInfo = !profile.IsSelf;
        SignRow.Visibility = showPublicInfo ? Visibility.Visible : Visibility.Collapsed;
        SignDivider.Visibility = SignRow.Visibility;
        SourceRow.Visibility = showPublicInfo ? Visibility.Visible : Visibility.Collapsed;
        SourceDivider.Visibility = SourceRow.Visibility;

        // Add Friend appears only for a guest who is not blocked and is not the system
        // notification account; the same rule drives `MenuAddFriend` below.
        AddFriendButton.Visibility =
            isGuest && !isBlocked && !PeerRelationHelper.IsSystemNotification(profile.UserId) ? Visibility.Visible : Visibility.Collapsed;

        var voipVisibility = profile.ShowVoipActions ? Visibility.Visible : Visibility.Collapsed;
        VoiceCallButton.Visibility = voipVisibility;
        VideoCallButton.Visibility = voipVisibility;
        // When the call buttons show, a margin of 48 on each side spaces the voice button from its
        // neighbours; otherwise the margin is zero.
        VoiceCallButton.Margin = voipVisibility == Visibility.Visible
            ? new Thickness(48, 0, 48, 0)
            : new Thickness(0);

        MenuRemark.Visibility = isFriend && !isBlocked ? Visibility.Visible : Visibility.Collapsed;
        MenuAutoDelete.Visibility = isFriend && !isBlocked ? Visibility.Visible : Visibility.Collapsed;
        // Unlike the remark and auto-delete items, Delete Friend stays visible when the friend is
        // blocked.
        MenuDeleteFriend.Visibility = isFriend ? Visibility.Visible : Visibility.Collapsed;
        MenuAddFriend.Visibility =
            isGuest && !isBlocked && !PeerRelationHelper.IsSystemNotification(profile.UserId) ? Visibility.Visible : Visibility.Collapsed;
        // Mute is hidden for a blocked contact, while Block and Clear History are always shown.
        MenuMute.Visibility = isBlocked ? Visibility.Collapsed : Visibility.Visible;
        MenuBlock.Visibility = Visibility.Visible;
        MenuClearHistory.Visibility = Visibility.Visible;

        RefreshMuteMenuHeader(profile.UserId);
        RefreshBlockMenuHeader(profile.IsBlocked);
        RefreshAutoDeleteMenuChecks(profile.UserId);
    }

    public void RefreshMuteMenuHeader(string peerUid)
    {
        var muted = ChatMutePreferences.IsMuted(peerUid);
        // The header names the action a click would take: a muted chat offers "mute off", an
        // unmuted one offers "mute on".
        MenuMute.Header = muted ? L10n.S("Profile_MuteOff") : L10n.S("Profile_MuteOn");
    }

    public void RefreshBlockMenuHeader(bool isBlocked)
    {
        MenuBlock.Header = isBlocked ? L10n.S("Profile_Unblock") : L10n.S("Profile_Block");
    }

    public void RefreshAutoDeleteMenuChecks(string peerUid)
    {
        // Only 1, 7, 30 and 0 (never) match an item; any other value leaves all four unchecked.
        var days = PigeonChat.MobileTcp.ImAutoClearService.GetTimeRange(peerUid);
        MenuAutoDelete1Day.IsChecked = days == 1;
        MenuAutoDelete7Days.IsChecked = days == 7;
        MenuAutoDelete30Days.IsChecked = days == 30;
        MenuAutoDeleteNever.IsChecked = days == 0;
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
        // All auto-delete items share this handler, with the day count stored as a string in
        // `Tag`. For example, `Tag` "7" raises `AutoDeleteDaysRequested` with 7, while a missing
        // or non-numeric tag is ignored.
        if (sender is not MenuItem { Tag: string tag } || !int.TryParse(tag, out var days))
            return;
        AutoDeleteDaysRequested?.Invoke(this, days);
    }

    private void SendMessage_Click(object sender, RoutedEventArgs e)
    {
        SendMessageRequested?.Invoke(this, EventArgs.Empty);
    }

    private void VoiceCall_Click(object sender, RoutedEventArgs e)
    {
        VoiceCallRequested?.Invoke(this, EventArgs.Empty);
    }

    private void VideoCall_Click(object sender, RoutedEventArgs e)
    {
        VideoCallRequested?.Invoke(this, EventArgs.Empty);
    }

    private void MoreButton_Click(object sender, RoutedEventArgs e)
    {
        // The event is raised before the menu opens, so a handler can prepare the menu first; if
        // there is still no `ContextMenu`, nothing opens.
        MoreMenuRequested?.Invoke(this, EventArgs.Empty);
        if (MoreButton.ContextMenu == null)
            return;

        MoreButton.ContextMenu.PlacementTarget = MoreButton;
        MoreButton.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        // Mute and auto-delete state is re-read from storage, but the Block header uses the
        // `IsBlocked` flag saved at `Bind` time.
        if (BoundProfile != null)
        {
            RefreshMuteMenuHeader(BoundProfile.UserId);
            RefreshBlockMenuHeader(BoundProfile.IsBlocked);
            RefreshAutoDeleteMenuChecks(BoundProfile.UserId);
        }

        MoreButton.ContextMenu.IsOpen = true;
    }

    /// <summary>
    /// Only `AutoDeleteDaysRequested` carries data; the other events carry none, and `BoundProfile`
    /// shows which profile they concern.
    /// </summary>
    public event EventHandler? SendMessageRequested;
    public event EventHandler? VoiceCallRequested;
    public event EventHandler? VideoCallRequested;
    public event EventHandler? MoreMenuRequested;
    public event EventHandler? AddFriendRequested;
    public event EventHandler? DeleteFriendRequested;
    public event EventHandler? EditRemarkRequested;
    public event EventHandler? ClearHistoryRequested;
    public event EventHandler? MuteRequested;
    public event EventHandler? BlockRequested;
    public event EventHandler? MomentsEntryRequested;
    public event EventHandler<int>? AutoDeleteDaysRequested;
}
