/*
 * Holds one row of the conversation list as a bindable object. Stored values such as Sign, MsgNum,
 * IsMuted, IsAtMe and ComposeDraft go through setters that return early on equal values. Each
 * setter raises PropertyChanged for its own property and for every computed property that reads
 * it, so the view re-reads DisplaySign, the unread badge or dot, and the prefixes. DataId and
 * AlarmType together decide the chat kind. Changing either one re-runs RefreshMuteState and
 * RefreshAutoClearLabel, which query the mute preferences and the auto-clear service to set
 * IsMuted and AutoClearLabel.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using PigeonChat.Localization;
using PigeonChat.MobileTcp;
using PigeonChat.MobileTcp.Models;
using PigeonChat.Services;
using PigeonChat.Utils;
using WpfMedia = System.Windows.Media;

namespace PigeonChat.Models;

public class ConversationItem : INotifyPropertyChanged
{
    private string _dataId = string.Empty;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string DataId
    {
        get => _dataId;
        set
        {
            if (_dataId == value)
                return;

            // The field is written before the refresh calls below, because both refresh methods
            // read DataId and would otherwise compute from the old id.
            _dataId = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(ShowGuestFlag));
            OnPropertyChanged(nameof(ShowPresenceDot));
            OnPropertyChanged(nameof(IsGuestChat));
            OnPropertyChanged(nameof(IsFriendChat));
            // Mute and auto-clear state depend on both DataId and AlarmType, so each of those
            // setters recomputes them from the current pair. Whichever of the two is assigned last
            // decides the final IsMuted and AutoClearLabel.
            RefreshMuteState();
            RefreshAutoClearLabel();
        }
    }

    private int _alarmType;

    public int AlarmType
    {
        get => _alarmType;
        set
        {
            if (_alarmType == value)
                return;

            _alarmType = value;
            OnPropertyChanged(nameof(AlarmType));
            OnPropertyChanged(nameof(IsGuestChat));
            OnPropertyChanged(nameof(IsFriendChat));
            OnPropertyChanged(nameof(ShowGuestFlag));
            OnPropertyChanged(nameof(ShowPresenceDot));
            RefreshMuteState();
            RefreshAutoClearLabel();
        }
    }

    private string _name = string.Empty;

    public string Name
    {
        get => _name;
        set
        {
            // Null or whitespace-only input is stored as given, and anything else is reduced to a
            // single-line title first. The comparison below uses the normalized text, so raw input
            // that normalizes to the current name raises no event.
            var normalized = string.IsNullOrWhiteSpace(value)
                ? value
                : ConversationPreviewHelper.ToSingleLineTitle(value);
            if (_name == normalized)
                return;

            _name = normalized;
            OnPropertyChanged();
        }
    }

    private string _sign = string.Empty;

    public string Sign
    {
        get => _sign;
        set
        {
            // Same rule as Name, but using the preview form. DisplaySign is raised too because it
            // falls back to Sign.
            var normalized = string.IsNullOrWhiteSpace(value)
                ? value
                : ConversationPreviewHelper.ToSingleLinePreview(value);
            if (_sign == normalized)
                return;

            _sign = normalized;
            OnPropertyChanged();
            OnPropertyChanged(nameof(DisplaySign));
        }
    }

    private ImageSource? _avatar;

    public ImageSource? Avatar
    {
        get => _avatar;
        set
        {
            if (ReferenceEquals(_avatar, value))
                return;

            _avatar = value;
            OnPropertyChanged();
        }
    }

    public string? AvatarFileName { get; set; }

    private int _msgNum;

    public int MsgNum
    {
        get => _msgNum;
        set
        {
            if (_msgNum == value)
                return;

            _msgNum = value;
            // MsgNum feeds the badge, the dot, the combined indicator and the muted-unread text in
            // DisplaySign, so all four are raised with it.
            OnPropertyChanged();
            OnPropertyChanged(nameof(ShowUnreadBadge));
            OnPropertyChanged(nameof(ShowUnreadDot));
            OnPropertyChanged(nameof(ShowUnreadIndicator));
            OnPropertyChanged(nameof(DisplaySign));
        }
    }

    private WpfMedia.Brush _statusColor = WpfMedia.Brushes.Transparent;

    public WpfMedia.Brush StatusColor
    {
        get => _statusColor;
        set
        {
            if (ReferenceEquals(_statusColor, value))
                return;

            _statusColor = value;
            OnPropertyChanged();
        }
    }

    private long _dateMs;

    /// <summary>顶层消息驱动的排序/展示时间（毫秒）。</summary>
    public long DateMs
    {
        get => _dateMs;
        set
        {
            if (_dateMs == value)
                return;

            _dateMs = value;
            OnPropertyChanged();
            // DisplayTime is formatted from DateMs on every read, so it has to be raised here for
            // the list time to follow.
            OnPropertyChanged(nameof(DisplayTime));
        }
    }

    /// <summary>会话列表右侧简短时间文案。</summary>
    public string DisplayTime => ConversationListTimeHelper.Format(DateMs);

    private bool _isMuted;

    public bool IsMuted
    {
        get => _isMuted;
        set
        {
            if (_isMuted == value)
                return;

            _isMuted = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(ShowUnreadBadge));
            OnPropertyChanged(nameof(ShowUnreadDot));
            OnPropertyChanged(nameof(ShowUnreadIndicator));
            OnPropertyChanged(nameof(DisplaySign));
        }
    }

    private bool _isPinned;

    public bool IsPinned
    {
        get => _isPinned;
        set
        {
            if (_isPinned == value)
                return;

            _isPinned = value;
            OnPropertyChanged();
        }
    }

    private bool _isAtMe;

    /// <summary>会话内是否存在指向本人的未读 @（草稿优先，避免草稿时副标题仍为「@你」）。</summary>
    public bool IsAtMe
    {
        get => _isAtMe;
        set
        {
            if (_isAtMe == value)
                return;

            _isAtMe = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(AtMePrefix));
            OnPropertyChanged(nameof(ShowAtMePrefix));
            OnPropertyChanged(nameof(DisplaySign));
        }
    }

    private string? _composeDraft;

    /// <summary>本地草稿（null 或空表示无草稿）。</summary>
    public string? ComposeDraft
    {
        get => _composeDraft;
        set
        {
            // Whitespace-only drafts collapse to null, so assigning "  " clears the draft and
            // HasComposeDraft becomes false.
            var normalized = string.IsNullOrWhiteSpace(value) ? null : value;
            if (_composeDraft == normalized)
                return;

            _composeDraft = normalized;
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasComposeDraft));
            OnPropertyChanged(nameof(ShowDraftPrefix));
            OnPropertyChanged(nameof(DraftPrefix));
            OnPropertyChanged(nameof(DisplaySign));
        }
    }

    public bool HasComposeDraft => !string.IsNullOrWhiteSpace(ComposeDraft);

    public bool ShowDraftPrefix => HasComposeDraft;

    public string DraftPrefix =>
        HasComposeDraft ? L10n.S("Conversation_DraftPrefix") : string.Empty;

    public bool ShowAtMePrefix => IsAtMe;

    public string AtMePrefix => IsAtMe ? L10n.S("Conversation_AtMePrefix") : string.Empty;

    /// <summary>
    /// Badge and dot exclude each other. With MsgNum 3, an unmuted row shows the badge and a muted
    /// row shows the dot; with MsgNum 0 neither shows.
    /// </summary>
    public bool ShowUnreadBadge => !IsMuted && MsgNum > 0;

    public bool ShowUnreadDot => IsMuted && MsgNum > 0;

    public bool ShowUnreadIndicator => ShowUnreadBadge || ShowUnreadDot;

    public string DisplaySign
    {
        get
        {
            string raw;
            // Priority is draft, then @-mention, then muted unread, then the plain sign. The draft
            // and @ prefix texts are not part of this string; they come from DraftPrefix and
            // AtMePrefix.
            if (HasComposeDraft)
                raw = ComposeDraft ?? string.Empty;
            else if (IsAtMe)
                raw = Sign ?? string.Empty;
            else if (IsMuted && MsgNum > 0)
            {
                var body = string.IsNullOrWhiteSpace(Sign) ? string.Empty : Sign;
                // Example: muted, MsgNum 3, Sign "hi", with no draft or mention, gives the
                // Main_MutedUnreadPrefix format filled with 3 and "hi".
                raw = L10n.F("Main_MutedUnreadPrefix", MsgNum, body);
            }
            else
            {
                raw = Sign ?? string.Empty;
            }

            // Every branch passes through the single-line preview, including the draft, which the
            // ComposeDraft setter stores unnormalized.
            return ConversationPreviewHelper.ToSingleLinePreview(raw);
        }
    }

    public bool IsSingleChat => AlarmType is MobileTcpConst.AlarmTypeFriendChat or MobileTcpConst.AlarmTypeGuestChat;

    /// <summary>访问限制：单聊会话行灰底（AT8）。</summary>
    public bool IsGuestChat => AlarmType == MobileTcpConst.AlarmTypeGuestChat && !PeerRelationHelper.IsSystemAccount(DataId);

    /// <summary>好友单聊（含系统账号）：绿色在线圆点。</summary>
    public bool IsFriendChat => AlarmType == MobileTcpConst.AlarmTypeFriendChat || PeerRelationHelper.IsSystemAccount(DataId);

    /// <summary>
    /// A system account id overrides the alarm type. With AlarmTypeGuestChat and a system DataId,
    /// the row is not a guest chat but counts as a friend chat, so it gets the presence dot instead
    /// of the guest flag.
    /// </summary>
    public bool ShowGuestFlag => IsGuestChat;

    public bool ShowPresenceDot => IsFriendChat;

    private string? _autoClearLabel;

    /// <summary>自动清除状态（好友/群聊）；null 表示不展示。</summary>
    public string? AutoClearLabel
    {
        get => _autoClearLabel;
        // Only RefreshAutoClearLabel writes this, which keeps the label tied to DataId and
        // AlarmType.
        private set
        {
            if (_autoClearLabel == value)
                return;

            _autoClearLabel = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(ShowAutoClearLabel));
        }
    }

    public bool ShowAutoClearLabel => !string.IsNullOrEmpty(AutoClearLabel);

    public void RefreshMuteState()
    {
        // Only friend, guest and group chats can be muted; any other alarm type is forced to false
        // without consulting the preferences. Nothing here watches the preference store, so this
        // must be called again to pick up a changed preference.
        IsMuted = (AlarmType is MobileTcpConst.AlarmTypeFriendChat or MobileTcpConst.AlarmTypeGuestChat or MobileTcpConst.AlarmTypeGroupChat)
            && ChatMutePreferences.IsMuted(DataId);
    }

    public void RefreshAutoClearLabel()
    {
        // Guest chats and every type other than friend and group chat get no label. Setting null
        // here clears a label left over from a previous type.
        if (AlarmType != MobileTcpConst.AlarmTypeFriendChat && AlarmType != MobileTcpConst.AlarmTypeGroupChat)
        {
            AutoClearLabel = null;
            return;
        }

        // The text comes from the service formatting this conversation's time range. A null or
        // empty result hides the label through ShowAutoClearLabel.
        var range = ImAutoClearService.GetTimeRange(DataId);
        AutoClearLabel = ImAutoClearService.FormatConversationLabel(range);
    }

    /// <summary>
    /// CallerMemberName fills in the calling property's name, which is why the setters call this
    /// with no argument for their own property.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
