/*
 * Represents one chat bubble for list binding. Properties the view watches go through setters that
 * return early on equal values. Most payload fields (image, voice, video, file, contact card,
 * location, call record) are plain properties filled when the message is built. Computed texts
 * such as the quote preview, durations, sizes and location titles are derived on every read, and
 * VoiceDurationText shows 1'' when no positive duration is set. Anyone filling plain fields after
 * binding must raise changes explicitly, as NotifyQuoteFieldsChanged does for quote metadata.
 * Layout state can be written in bulk with notification deferred, and face replies live in one
 * collection that is replaced in place.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using PigeonChat.Utils;
using PigeonChat.MobileTcp;
using PigeonChat.MobileTcp.Models;
using WpfMedia = System.Windows.Media;

namespace PigeonChat.Models;
/// <summary>
/// 消息模型，支持列表绑定下的属性变更通知。
/// </summary>
public class Message : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    private ImageSource? _userAvatar;
    /// <summary>发送人用户名；为空表示无。</summary>
    public string? Username { get; set; }
    /// <summary>发送人头像图片（绑定图片用）。</summary>
    public ImageSource? UserAvatar
    {
        get => _userAvatar;
        set
        {
            // Reference comparison, so a new image instance always notifies.
            if (ReferenceEquals(_userAvatar, value))
                return;

            _userAvatar = value;
            OnPropertyChanged();
        }
    }

    private string? _content;
    /// <summary>消息内容（支持通知绑定）。</summary>
    public string? Content
    {
        get => _content;
        set
        {
            // Strings compare by value, so assigning the same text again raises nothing.
            if (_content == value)
                return;
            _content = value;
            OnPropertyChanged();
        }
    }

    private bool _isEdited;

    /// <summary>已编辑消息：气泡右下角展示「已编辑」。</summary>
    public bool IsEdited
    {
        get => _isEdited;
        set
        {
            if (_isEdited == value)
                return;
            _isEdited = value;
            OnPropertyChanged();
        }
    }

    /// <summary>消息方向类型，0 表示自己发送。</summary>
    public int Type { get; set; }

    private string? _sendTime;
    /// <summary>展示用发送时间字符串。</summary>
    public string? SendTime
    {
        get => _sendTime;
        set
        {
            if (_sendTime == value)
                return;
            _sendTime = value;
            OnPropertyChanged();
        }
    }

    /// <summary>消息内容类型。</summary>
    public int MsgType { get; set; }

    /// <summary>消息指纹（服务端分配）。</summary>
    public string? FingerPrint { get; set; }
    /// <summary>被回复的父消息指纹（null 表示非回复）。</summary>
    public string? ParentFingerPrint { get; set; }
    /// <summary>发送者 UID（自己的消息为 LocalUid）。</summary>
    public string? SenderId { get; set; }

    /// <summary>转发/分享消息时为 true。</summary>
    public bool IsForward { get; set; }
    /// <summary>原发送者 uid（与正文中的 fromUid 一致）。</summary>
    public string? ForwardFromUid { get; set; }
    /// <summary>原消息 tstamp（与正文中的 fromFp 一致）。</summary>
    public string? ForwardFromFp { get; set; }

    /// <summary>被引用消息的 fp，空串表示无引用。</summary>
    public string? QuoteFp { get; set; }

    /// <summary>被引用消息发送者 uid。</summary>
    public string? QuoteSenderUid { get; set; }

    /// <summary>被引用消息发送者昵称。</summary>
    public string? QuoteSenderNick { get; set; }

    /// <summary>被引用消息状态（撤回等）。</summary>
    public int QuoteStatus { get; set; }

    /// <summary>
    /// QuoteContent is the only quote field with a notifying setter. It also raises HasQuote and
    /// QuoteDisplayText, because both are computed from this message through the quote display
    /// helper.
    /// </summary>
    private string? _quoteContent;

    /// <summary>被引用消息摘要内容。</summary>
    public string? QuoteContent
    {
        get => _quoteContent;
        set
        {
            if (_quoteContent == value)
                return;
            _quoteContent = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasQuote));
            OnPropertyChanged(nameof(QuoteDisplayText));
        }
    }

    /// <summary>被引用消息类型。</summary>
    public int QuoteType { get; set; }

    private bool _quoteJumpHighlight;

    /// <summary>引用定位命中时的短暂高亮（不落库）。</summary>
    public bool QuoteJumpHighlight
    {
        get => _quoteJumpHighlight;
        set
        {
            if (_quoteJumpHighlight == value)
                return;
            _quoteJumpHighlight = value;
            OnPropertyChanged();
        }
    }

    /// <summary>引用目标不可用（已撤回或已不存在）。</summary>
    public bool IsQuoteUnavailable
        => MobileTcp.ChatMessageQuoteDisplayHelper.IsQuoteUnavailable(this);

    /// <summary>引用区域可点击（未撤回）。</summary>
    public bool IsQuoteClickable
        => MobileTcp.ChatMessageQuoteDisplayHelper.IsQuoteNavigationEnabled(this);

    /// <summary>是否存在引用区（引用态或已不可用占位）。</summary>
    public bool HasQuote
        => MobileTcp.ChatMessageQuoteDisplayHelper.HasQuote(this);

    /// <summary>引用区展示文案。</summary>
    public string QuoteDisplayText
        => MobileTcp.ChatMessageQuoteDisplayHelper.BuildBubblePreview(this);

    /// <summary>引用元数据补全后刷新绑定（WS 晚于正文包到达时）。</summary>
    public void NotifyQuoteFieldsChanged()
    {
        // QuoteFp, QuoteSenderUid, QuoteSenderNick, QuoteStatus and QuoteType are plain
        // auto-properties. After writing them, this must be called for the bubble to re-read both
        // those fields and the four values derived through the quote helper.
        OnPropertyChanged(nameof(QuoteFp));
        OnPropertyChanged(nameof(QuoteSenderUid));
        OnPropertyChanged(nameof(QuoteSenderNick));
        OnPropertyChanged(nameof(QuoteStatus));
        OnPropertyChanged(nameof(QuoteType));
        OnPropertyChanged(nameof(IsQuoteUnavailable));
        OnPropertyChanged(nameof(IsQuoteClickable));
        OnPropertyChanged(nameof(HasQuote));
        OnPropertyChanged(nameof(QuoteDisplayText));
    }

    /// <summary>
    /// Starts at ChatMessageSendStatus.BeReceived; only a later assignment changes it.
    /// </summary>
    private int _sendStatus = ChatMessageSendStatus.BeReceived;
    /// <summary>发送状态，驱动 UI 显示 sending/success/failed/retrying。</summary>
    public int SendStatus
    {
        get => _sendStatus;
        set
        {
            if (_sendStatus == value)
                return;
            _sendStatus = value;
            OnPropertyChanged();
        }
    }

    private bool _multiSelectLaneVisible;
    /// <summary>WS 多选底行是否展示复选栏/复选圈；关闭时收起、列表左滑取消。</summary>
    public bool MultiSelectLaneVisible
    {
        get => _multiSelectLaneVisible;
        set
        {
            // Equal values return early, so setting the lane on every row raises events only for
            // rows whose value actually differs.
            if (_multiSelectLaneVisible == value)
                return;
            _multiSelectLaneVisible = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Kept separate from MultiSelectLaneVisible, so a row can show the lane without its check
    /// circle.
    /// </summary>
    private bool _multiSelectCheckVisible;
    /// <summary>是否展示复选圈（超多选上限的未选行隐藏）。</summary>
    public bool MultiSelectCheckVisible
    {
        get => _multiSelectCheckVisible;
        set
        {
            if (_multiSelectCheckVisible == value)
                return;
            _multiSelectCheckVisible = value;
            OnPropertyChanged();
        }
    }

    private bool _isMultiSelected;
    /// <summary>是否已选中（多选模式）。</summary>
    public bool IsMultiSelected
    {
        get => _isMultiSelected;
        set
        {
            if (_isMultiSelected == value)
                return;
            _isMultiSelected = value;
            OnPropertyChanged();
        }
    }

    private int _readStatus;
    /// <summary>已读状态：0 未读, 1 已读。</summary>
    public int ReadStatus
    {
        get => _readStatus;
        set
        {
            if (_readStatus == value)
                return;
            _readStatus = value;
            OnPropertyChanged();
        }
    }

    /// <summary>是否为自己发送的消息（Type==0）。群模板 A/B/C 判定结果在创建期静态赋值，创建后 Type 不变，此属性恒定。</summary>
    public bool IsOutgoing => Type == 0;

    /// <summary>
    /// Both layout fields can also be written by SetBubbleLayout, which bypasses these setters.
    /// </summary>
    private BubbleGroup _bubbleGroup;
    /// <summary>群宽列最终分组；插入/撤回重算后刷新。</summary>
    public BubbleGroup BubbleGroup
    {
        get => _bubbleGroup;
        set
        {
            if (_bubbleGroup == value)
                return;
            _bubbleGroup = value;
            OnPropertyChanged();
        }
    }

    private bool _showSenderHeader;
    /// <summary>Second/Middle：绿名+头像是否插入在气泡上方。</summary>
    public bool ShowSenderHeader
    {
        get => _showSenderHeader;
        set
        {
            if (_showSenderHeader == value)
                return;
            _showSenderHeader = value;
            OnPropertyChanged();
        }
    }

    private bool _showDayDivider;

    /// <summary>列表内消息 chip（昨天/日期），不占会话列表未读预览。</summary>
    public bool ShowDayDivider
    {
        get => _showDayDivider;
        set
        {
            if (_showDayDivider == value)
                return;
            _showDayDivider = value;
            OnPropertyChanged();
        }
    }

    private string? _dayDividerText;

    /// <summary>
    /// Paired with ShowDayDivider. SetDayDivider writes both fields directly, without going through
    /// these setters.
    /// </summary>
    public string? DayDividerText
    {
        get => _dayDividerText;
        set
        {
            if (_dayDividerText == value)
                return;
            _dayDividerText = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Change flags are taken before the fields are overwritten. With notify false, the new values
    /// are stored silently, and a later call with the same values sees no change; the view then
    /// keeps the old layout until something raises BubbleGroup and ShowSenderHeader. Example: same
    /// group, header going from false to true, with notify true, raises only ShowSenderHeader.
    /// </summary>
    internal void SetBubbleLayout(
        BubbleGroup group,
        bool showSenderHeader,
        bool notify = true)
    {
        bool rowChanged = _bubbleGroup != group;
        bool headerChanged = _showSenderHeader != showSenderHeader;
        _bubbleGroup = group;
        _showSenderHeader = showSenderHeader;

        if (!notify)
            return;

        if (rowChanged) OnPropertyChanged(nameof(BubbleGroup));
        if (headerChanged) OnPropertyChanged(nameof(ShowSenderHeader));
    }

    internal void SetDayDivider(bool show, string? text, bool notify = true)
    {
        bool showChanged = _showDayDivider != show;
        // Ordinal comparison treats null and an empty string as different, so replacing null with
        // "" raises DayDividerText even though both show nothing.
        bool textChanged = !string.Equals(_dayDividerText, text, StringComparison.Ordinal);
        _showDayDivider = show;
        _dayDividerText = text;

        if (!notify)
            return;

        if (showChanged) OnPropertyChanged(nameof(ShowDayDivider));
        if (textChanged) OnPropertyChanged(nameof(DayDividerText));
    }

    // ───────── 群宽列布局（群消息专用；单聊路径不读取） ─────────

    /// <summary>
    /// 是否使用群宽列布局。
    /// 群消息创建时从领域事件/DB 读取，不用 Type 自推导。
    /// </summary>
    public bool UsesGroupLayout { get; set; }

    // ───────── Lottie 表情 ─────────

    public string? LottieName { get; set; }
    public string? LottieDisplayName { get; set; }
    /// <summary>
    /// Null when LottieName is null or empty; otherwise a path built by LottiePaths, recomputed on
    /// each read.
    /// </summary>
    public string? LottieFilePath =>
        string.IsNullOrEmpty(LottieName) ? null : LottiePaths.JsonPath(LottieName);
    public string? LottiePngPath =>
        string.IsNullOrEmpty(LottieName) ? null : LottiePaths.PngPath(LottieName);

    /// <summary>消息上屏时是否自动播放一次（左侧 Lottie 气泡）。</summary>
    public bool PlayLottieWhenShown { get; set; }

    // ───────── 图片 ─────────

    /// <summary>服务端图片文件名（photo_name），可通过 fetchFile 下载。</summary>
    public string? ImagePhotoName { get; set; }
    /// <summary>图片宽度（像素）。</summary>
    public int ImageWidth { get; set; }
    /// <summary>图片高度（像素）。</summary>
    public int ImageHeight { get; set; }
    /// <summary>下载后的本地缓存路径。</summary>
    public string? ImageLocalPath { get; set; }

    // ───────── 语音 ─────────

    /// <summary>服务端语音文件名（file_name / fileName）。</summary>
    public string? VoiceFileName { get; set; }
    /// <summary>语音时长（秒）。</summary>
    public int VoiceDurationSec { get; set; }
    /// <summary>下载后的本地缓存路径。</summary>
    public string? VoiceLocalPath { get; set; }
    /// <summary>默认语音回退 payload（语音条 + 文件名后备）。</summary>
    public string? VoicePayload { get; set; }

    private bool _isVoicePlaying;
    /// <summary>是否正在播放（绑定动画显隐）。</summary>
    public bool IsVoicePlaying
    {
        get => _isVoicePlaying;
        set
        {
            if (_isVoicePlaying == value)
                return;
            _isVoicePlaying = value;
            OnPropertyChanged();
        }
    }

    /// <summary>时长展示文案，绑定到气泡角落。</summary>
    public string VoiceDurationText
        => VoiceDurationSec > 0 ? $"{VoiceDurationSec}''" : "1''";

    // ───────── 视频 ─────────

    /// <summary>服务端视频文件名（file_name）。</summary>
    public string? VideoFileName { get; set; }
    /// <summary>文件块校验码（file_md5）。</summary>
    public string? VideoFileMd5 { get; set; }
    /// <summary>文件总字节数（file_length）。</summary>
    public long VideoFileLength { get; set; }
    /// <summary>视频宽度（video_width）。</summary>
    public int VideoWidth { get; set; }
    /// <summary>视频高度（video_height）。</summary>
    public int VideoHeight { get; set; }
    /// <summary>视频时长（毫秒）。</summary>
    public long VideoDurationMs { get; set; }

    private string? _videoThumbLocalPath;
    /// <summary>封面本地缓存路径。</summary>
    public string? VideoThumbLocalPath
    {
        get => _videoThumbLocalPath;
        set
        {
            // This path notifies, unlike VideoLocalPath below, so a bound cover can update when
            // the path is set after binding.
            if (_videoThumbLocalPath == value)
                return;
            _videoThumbLocalPath = value;
            OnPropertyChanged();
        }
    }

    /// <summary>完整视频本地缓存路径（下载完成后）。</summary>
    public string? VideoLocalPath { get; set; }

    // ───────── 文件传输进度（视频/文件气泡） ─────────

    private bool _isVideoTransferring;
    public bool IsVideoTransferring
    {
        get => _isVideoTransferring;
        set
        {
            if (_isVideoTransferring == value)
                return;
            _isVideoTransferring = value;
            OnPropertyChanged();
        }
    }

    private double _videoTransferPercent;
    public double VideoTransferPercent
    {
        get => _videoTransferPercent;
        set
        {
            // Changes smaller than 0.01 are ignored, measured against the stored value rather than
            // the last input. From 42.000, setting 42.006 raises nothing and keeps 42.000; setting
            // 42.012 next differs by 0.012, so it is stored and raised.
            if (Math.Abs(_videoTransferPercent - value) < 0.01)
                return;
            _videoTransferPercent = value;
            OnPropertyChanged();
        }
    }

    private string? _videoTransferSpeedText;
    public string? VideoTransferSpeedText
    {
        get => _videoTransferSpeedText;
        set
        {
            if (_videoTransferSpeedText == value)
                return;
            _videoTransferSpeedText = value;
            OnPropertyChanged();
        }
    }

    private bool _isVideoUploadPaused;
    public bool IsVideoUploadPaused
    {
        get => _isVideoUploadPaused;
        set
        {
            if (_isVideoUploadPaused == value)
                return;
            _isVideoUploadPaused = value;
            OnPropertyChanged();
        }
    }

    private bool _isFileTransferring;
    public bool IsFileTransferring
    {
        get => _isFileTransferring;
        set
        {
            if (_isFileTransferring == value)
                return;
            _isFileTransferring = value;
            OnPropertyChanged();
        }
    }

    private double _fileTransferPercent;
    public double FileTransferPercent
    {
        get => _fileTransferPercent;
        set
        {
            // Same 0.01 threshold as VideoTransferPercent, measured against the last stored value.
            if (Math.Abs(_fileTransferPercent - value) < 0.01)
                return;
            _fileTransferPercent = value;
            OnPropertyChanged();
        }
    }

    private string? _fileTransferSpeedText;
    public string? FileTransferSpeedText
    {
        get => _fileTransferSpeedText;
        set
        {
            if (_fileTransferSpeedText == value)
                return;
            _fileTransferSpeedText = value;
            OnPropertyChanged();
        }
    }

    private bool _isFileUploadPaused;
    public bool IsFileUploadPaused
    {
        get => _isFileUploadPaused;
        set
        {
            if (_isFileUploadPaused == value)
                return;
            _isFileUploadPaused = value;
            OnPropertyChanged();
        }
    }

    /// <summary>视频回退 payload（本地预览/旧数据兼容）。</summary>
    public string? VideoPayload { get; set; }

    /// <summary>视频时长展示文案。</summary>
    public string VideoDurationText => FileMeta.FormatDurationText(VideoDurationMs);

    /// <summary>视频文件大小展示文案。</summary>
    public string VideoFileSizeText
    {
        get
        {
            // Zero or negative lengths give an empty string; otherwise the length is passed to
            // FileMeta.FormatFileSize with 2 as the second argument.
            if (VideoFileLength <= 0)
                return string.Empty;
            return FileMeta.FormatFileSize(VideoFileLength, 2);
        }
    }

    // ───────── 文件附件 ─────────

    /// <summary>服务端存储文件名（store_name）。</summary>
    public string? AttachFileName { get; set; }
    /// <summary>展示用原始文件名（file_name）。</summary>
    public string? AttachFileDisplayName { get; set; }
    /// <summary>文件块校验码（file_md5）。</summary>
    public string? AttachFileMd5 { get; set; }
    /// <summary>文件总字节数（file_length）。</summary>
    public long AttachFileLength { get; set; }
    /// <summary>下载后的本地缓存路径。</summary>
    public string? AttachFileLocalPath { get; set; }
    /// <summary>默认文件回退 payload（JSON 卡片 + 解析后回退）。</summary>
    public string? AttachFilePayload { get; set; }

    /// <summary>文件大小展示文案。</summary>
    public string AttachFileSizeText
    {
        get
        {
            // Same rule as VideoFileSizeText: no text for a zero or negative length.
            if (AttachFileLength <= 0)
                return string.Empty;
            return FileMeta.FormatFileSize(AttachFileLength, 2);
        }
    }

    // ───────── 个人名片 ─────────

    /// <summary>默认个人名片回退 payload。</summary>
    public string? ContactCardPayload { get; set; }
    /// <summary>被推荐用户 uid。</summary>
    public string? ContactCardUid { get; set; }
    /// <summary>名片昵称。</summary>
    public string? ContactCardNickName { get; set; }
    /// <summary>名片介绍。</summary>
    public string? ContactCardDesc { get; set; }
    /// <summary>身份标签位值（2 内部 / 4 待验证 / 8 访问限制）。</summary>
    public int ContactCardType { get; set; }
    /// <summary>头像文件名。</summary>
    public string? ContactCardAvatar { get; set; }

    /// <summary>身份标签展示文案。</summary>
    public string ContactCardTypeText
        => ContactMeta.ResolveTypeText(ContactCardType);

    // ───────── 坐标消息 ─────────

    /// <summary>默认坐标消息回退 payload。</summary>
    public string? LocationPayload { get; set; }
    /// <summary>名称（locationTitle）。</summary>
    public string? LocationTitle { get; set; }
    /// <summary>地址（locationContent）。</summary>
    public string? LocationContent { get; set; }
    /// <summary>纬度。</summary>
    public double LocationLatitude { get; set; }
    /// <summary>经度。</summary>
    public double LocationLongitude { get; set; }
    /// <summary>缩略图文件名（SetLocationVo.file_name）。</summary>
    public string? LocationPreviewFileName { get; set; }
    /// <summary>缩略图本地缓存路径。</summary>
    public string? LocationPreviewLocalPath { get; set; }

    /// <summary>气泡标题展示文案。</summary>
    public string LocationDisplayTitle
        => LocationMeta.ResolveTitle(new LocationMeta
        {
            LocationTitle = LocationTitle,
            LocationContent = LocationContent,
            Latitude = LocationLatitude,
            Longitude = LocationLongitude,
        });

    /// <summary>气泡副文案展示文案。</summary>
    public string LocationDisplayContent
        => LocationMeta.ResolveContent(new LocationMeta
        {
            LocationTitle = LocationTitle,
            LocationContent = LocationContent,
            Latitude = LocationLatitude,
            Longitude = LocationLongitude,
        });

    /// <summary>是否需要加载缩略图。</summary>
    public bool HasLocationPreview
        => !string.IsNullOrWhiteSpace(LocationPreviewFileName);

    // ───────── 通话消息 ─────────

    /// <summary>默认群通话载荷回退（空串或摘要）。</summary>
    public string? VoipRecordPayload { get; set; }
    /// <summary>1 视频 / 5 音频。</summary>
    public int VoipType { get; set; }
    /// <summary>通话记录类型。</summary>
    public int VoipRecordType { get; set; }
    /// <summary>通话时长（秒）。</summary>
    public int VoipDurationSec { get; set; }
    /// <summary>是否视频通话。</summary>
    public bool IsVoipVideo => VoipType == VoipRecordMeta.VoipTypeVideo;

    /// <summary>
    /// 领域事件的本地时间戳（毫秒）。
    /// </summary>
    public long DateMs { get; set; }

    /// <summary>
    /// 消息过期时间（毫秒时间戳）。
    /// </summary>
    public long ExpireTime { get; set; }

    /// <summary>表情回应摘要行（绑在气泡下方）。</summary>
    private readonly ObservableCollection<MessageFaceReplyGroup> _faceReplyGroups = new();

    /// <summary>
    /// Always the same collection instance. ReplaceFaceReplyGroups edits it in place, so a bound
    /// items control keeps its source.
    /// </summary>
    public ObservableCollection<MessageFaceReplyGroup> FaceReplyGroups => _faceReplyGroups;

    /// <summary>
    /// Reads the current count each time, but a change notification for it comes only from
    /// ReplaceFaceReplyGroups, not from edits made directly through FaceReplyGroups.
    /// </summary>
    public bool HasFaceReplies => _faceReplyGroups.Count > 0;

    /// <summary>领域事件重算后替换回应条数（须在 Dispatcher 线程调用）。</summary>
    public void ReplaceFaceReplyGroups(IReadOnlyList<MessageFaceReplyGroup>? groups)
    {
        // ObservableCollection raises a reset for Clear and one add per item, which is why this
        // must run on the Dispatcher thread. A null list leaves the collection empty.
        _faceReplyGroups.Clear();
        if (groups != null)
        {
            foreach (var g in groups)
                _faceReplyGroups.Add(g);
        }
        // Both names are raised even though the collection instance is unchanged, so bindings on
        // HasFaceReplies pick up the new count.
        OnPropertyChanged(nameof(HasFaceReplies));
        OnPropertyChanged(nameof(FaceReplyGroups));
    }

    /// <summary>
    /// 本地数据记录 ID。
    /// </summary>
    public long RowId { get; set; }

    /// <summary>
    /// 内容种类（Text / Face / File 等），用于 UI 显示分支。
    /// </summary>
    public MessageContentKind ContentKind { get; set; }

    /// <summary>
    /// CallerMemberName supplies the property name for setters that call this with no argument.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
