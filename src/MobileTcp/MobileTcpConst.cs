/*
 * Gathers the client's server addresses and protocol constants in one place. Address properties
 * read MobileTcpAppConfig.Current on every access, so they reflect the merged config file, and
 * controller and clause-page URLs append fixed names to those roots. The rest are compile-time
 * values: message, chat and alarm type codes, alias names that reuse the same numbers, frame and
 * batch limits, local directory names and size limits.
 */
using PigeonChat.Localization;

namespace PigeonChat.MobileTcp;

/// <summary>
/// 服务端与 PC 客户端通用配置及协议常量。
/// HTTP 根地址等取自 app-config.json（见 MobileTcpAppConfig）。
/// </summary>
public static class MobileTcpConst
{
    /// <summary>
    /// Runs before the first use of any static property or method here, so the config file is
    /// loaded before an address is read. Const fields are inlined by the compiler and do not
    /// trigger it.
    /// </summary>
    static MobileTcpConst()
    {
        MobileTcpAppConfig.EnsureLoaded();
    }

    /// <summary>
    /// HTTP appkey：对齐 app-config.json。
    /// </summary>
    public static string AppKey => MobileTcpAppConfig.Current.AppKey;

    // ========== Common API ==========
    public static string HttpServerRootUrl => MobileTcpAppConfig.Current.HttpServerRootUrl;

    // ========== Read API ==========
    public static string HttpReadServerRootUrl => MobileTcpAppConfig.Current.HttpReadServerRootUrl;

    /// <summary>文件上传/下载根地址；最终 URL = 此根 + 控制器名（如 BinaryDownloader）。</summary>
    public static string HttpServerDownUrl => MobileTcpAppConfig.Current.HttpServerDownUrl;

    /// <summary>兼容旧引用：Common 根地址。</summary>
    public static string HttpCommonControllerUrl => HttpServerRootUrl;

    /// <summary>兼容旧引用：Read 根地址。</summary>
    public static string HttpReadControllerUrl => HttpReadServerRootUrl;

    /// <summary>
    /// Read the same way as the other roots; the two controller properties below only alias them.
    /// </summary>
    public static string HttpMomentsServerRootUrl => MobileTcpAppConfig.Current.HttpMomentsServerRootUrl;

    public static string HttpMomentsReadServerRootUrl => MobileTcpAppConfig.Current.HttpMomentsReadServerRootUrl;

    public static string HttpMomentsWriteControllerUrl => HttpMomentsServerRootUrl;

    public static string HttpMomentsReadControllerUrl => HttpMomentsReadServerRootUrl;

    /// <summary>
    /// The IM socket endpoint; after the merge the port is always positive.
    /// </summary>
    public static string ImServerHost => MobileTcpAppConfig.Current.ImServerHost;

    public static int ImServerPort => MobileTcpAppConfig.Current.ImServerPort;

    // --- PC 版本字段 ---
    public static string PcClientVersionName => MobileTcpAppConfig.Current.PcClientVersionName;

    /// <summary>PC 端当前版本号（数字字符串）。</summary>
    public static string PcClientVersion => MobileTcpAppConfig.Current.PcClientVersion;

    public static string PcOsType => MobileTcpAppConfig.Current.PcOsType;

    /// <summary>
    /// Comes from the localization layer, not from app-config.json.
    /// </summary>
    public static string PcLanguage => L10n.ProtocolLanguage;

    /// <summary>PC 端设备类型（默认 2）。</summary>
    public static int PcDeviceType => MobileTcpAppConfig.Current.PcDeviceType;

    // ========== S3 对象存储（Payload Path 以 ChatVoice/ 开头）==========
    public static string S3Enabled => MobileTcpAppConfig.Current.S3Enabled;
    public static string S3BucketName => MobileTcpAppConfig.Current.S3BucketName;
    public static string S3AccelerateEndpoint => MobileTcpAppConfig.Current.S3AccelerateEndpoint;
    public static string S3Region => MobileTcpAppConfig.Current.S3Region;
    public static string S3ServerUrl => MobileTcpAppConfig.Current.S3ServerUrl;

    // ========== 文件控制器地址 ==========
    public static string AvatarUploadControllerUrlRoot => HttpServerDownUrl + "UserAvatarUploader";
    /// <summary>
    /// These URLs are plain concatenation, so HttpServerDownUrl must end in '/'. The default does,
    /// and the merge only trims whitespace, so a configured root without one runs straight into the
    /// controller name.
    /// </summary>
    public static string AvatarDownloadControllerUrlRoot => HttpServerDownUrl + "UserAvatarDownloader";
    public static string GroupAvatarUploadControllerUrlRoot => HttpServerDownUrl + "GroupAvatarUploader";
    public static string GroupAvatarDownloadControllerUrlRoot => HttpServerDownUrl + "GroupAvatarDownloader";
    public static string MessageImageUploadControllerUrlRoot => HttpServerDownUrl + "MsgImageUploader";
    public static string VoiceMessageUploadControllerUrlRoot => HttpServerDownUrl + "MsgVoiceUploader";
    public static string MyPhotoUploadControllerUrlRoot => HttpServerDownUrl + "MyPhotoUploder";
    public static string MyVoiceUploadControllerUrlRoot => HttpServerDownUrl + "MyVoiceUploader";
    /// <summary>
    /// ImVoiceService builds its BinaryDownloader URLs from this root.
    /// </summary>
    public static string BinaryDownloadControllerUrlRoot => HttpServerDownUrl + "BinaryDownloader";
    public static string BigFileUploadControllerUrlRoot => HttpServerDownUrl + "BigFileUploader";
    public static string BigFileDownloadControllerUrlRoot => HttpServerDownUrl + "BigFileDownloader";
    public static string ShortVideoUploadControllerUrlRoot => HttpServerDownUrl + "ShortVideoUploader";
    public static string ShortVideoDownloadControllerUrlRoot => HttpServerDownUrl + "ShortVideoDownloader";
    public static string ShortVideoThumbUploadControllerUrlRoot => HttpServerDownUrl + "ShortVideoThumbUploader";
    public static string ShortVideoThumbDownloadControllerUrlRoot => HttpServerDownUrl + "ShortVideoThumbDownloader";
    public static string LocationPreviewUploadControllerUrlRoot => HttpServerDownUrl + "LocationPreviewUploader";

    // ========== 协议 / 条款页面 ==========
    public static string RegisterAgreementEnUrl => HttpServerRootUrl + "clause/agreement.html";
    /// <summary>
    /// Same plain concatenation onto HttpServerRootUrl, with the same trailing '/' rule.
    /// </summary>
    public static string RegisterAgreementCnUrl => HttpServerRootUrl + "clause/agreement_cn.html";
    public static string PrivacyEnUrl => HttpServerRootUrl + "clause/privacy.html";
    public static string PrivacyCnUrl => HttpServerRootUrl + "clause/privacy_cn.html";
    public static string QnaCnUrl => HttpServerRootUrl + "clause/qna_cn.html";
    public static string QnaEnUrl => HttpServerRootUrl + "clause/qna.html";

    // --- IM JSON 字段 / 控制码 ---
    public const int TcpFrameHeaderLength = 4;
    /// <summary>
    /// Frames have a 4-byte header, and a body may be at most 128 * 1024 = 131072 bytes.
    /// </summary>
    public const int TcpFrameMaxBodyLength = 128 * 1024;

    /// <summary>
    /// String forms of the server user id and chat types; ChatTypeFriendInt, ChatTypeGuestInt and
    /// ChatTypeGroupInt below hold the same values as integers.
    /// </summary>
    public const string ServerUserId = "0";
    public const string ChatTypeFriend = "0";
    public const string ChatTypeGuest = "1";
    public const string ChatTypeGroup = "2";

    public const int MsgTypeText = 0;
    public const int MsgTypeImage = 1;
    /// <summary>
    /// 语音消息。
    ///
    /// Payload 格式（JSON）：
    /// {"Data":{"Type":2,"FingerPrint":"a1b2c3","FileData":null,"Text":"","Path":"ChatVoice/...m4a","Time":300000,"AESKey":""}}
    ///   - Path: S3 Key 格式为 "ChatVoice/{srcUid}/{destId}/{fingerPrint}_{durationMs}_{hash}.m4a"
    ///   - Time: 语音时长（毫秒）
    ///   - FingerPrint: 客户端生成的唯一标识
    /// </summary>
    public const int MsgTypeVoice = 2;
    public const int MsgTypeGiftSend = 3;
    public const int MsgTypeGiftGet = 4;
    public const int MsgTypeFile = 5;
    public const int MsgTypeShortVideo = 6;
    public const int MsgTypeContact = 7;
    public const int MsgTypeLocation = 8;
    public const int MsgTypeVoipRecord = 9;
    public const int MsgTypeRichText = 10;
    /// <summary>
    /// The value LottieMessageUiHelper.ApplyPayload checks before parsing a payload as Lottie data.
    /// </summary>
    public const int MsgTypeLottie = 11;
    /// <summary>位置共享消息。</summary>
    public const int MsgTypeLocationShare = 13;
    /// <summary>位置共享定位更新气泡。</summary>
    public const int MsgTypeLocationShareUpdating = 102;
    /// <summary>位置共享结束气泡。</summary>
    public const int MsgTypeLocationShareEnd = 103;

    /// <summary>
    /// True only for 13, 102 and 103.
    /// </summary>
    public static bool IsLiveLocationShareMessageType(int msgType) =>
        msgType is MsgTypeLocationShare or MsgTypeLocationShareUpdating or MsgTypeLocationShareEnd;

    /// <summary>是否为礼物送出/获得消息。</summary>
    public static bool IsGiftMessageType(int msgType) =>
        msgType == MsgTypeGiftSend || msgType == MsgTypeGiftGet;

    /// <summary>不支持的位置消息的会话预览。</summary>
    public static string UnsupportedLocationMessageText => L10n.S("Preview_UnsupportedLocation");

    /// <summary>不支持的富文本消息（类型 10）的会话预览。</summary>
    public static string UnsupportedRichTextMessageText => L10n.S("Preview_UnsupportedRichText");

    /// <summary>礼物送出（类型 3）的会话预览。</summary>
    public static string UnsupportedSendMessageText => L10n.S("Preview_UnsupportedGiftSend");

    /// <summary>礼物领取的会话预览。</summary>
    public static string UnsupportedRedEnvelopeMessageText => L10n.S("Preview_UnsupportedRedEnvelope");
    public const int ActionAppend3 = 9;
    public const int ActionAppend5 = 23;
    public const int ActionAppend6 = 24;

    public const int HistoryServerBatchLimit = 10000;
    public const int HistoryRequestBatchSize = 10000;

    public const int JobLogicCommonQueryMgr = 26;
    /// <summary>好友会话类型（整数形式）。</summary>
    public const int ChatTypeFriendInt = 0;
    public const int ChatTypeGuestInt = 1;
    public const int ChatTypeGroupInt = 2;
    /// <summary>
    /// Fills the gap between MsgTypeLottie (11) and MsgTypeLocationShare (13).
    /// </summary>
    public const int MsgTypeFaceReply = 12;
    public const int MsgTypeSend = 20;
    public const int MsgTypeRedEnvelope = 30;
    /// <summary>
    /// The type codes from 90 to 101 run without gaps.
    /// </summary>
    public const int MsgTypeSystemInfo = 90;
    public const int MsgTypeRevoke = 91;
    public const int MsgTypeEdit = 92;
    public const int MsgTypeClearMessage = 93;
    public const int MsgTypeRead = 94;
    public const int MsgTypeDeleteConversation = 95;
    public const int MsgTypeDeleteFriend = 96;
    public const int MsgTypeTyping = 97;
    public const int MsgTypeAutoClearMessage = 98;
    public const int MsgTypeMultiDeletion = 99;
    public const int MsgTypeMultiDeletions = 100;
    /// <summary>群语音通话结束通知。</summary>
    public const int MsgTypeGroupVoipRecord = 101;

    // --- 会话预览用名称（与上面的 MsgType* 同值）---
    public const int MsgTypeVideo = MsgTypeShortVideo;
    /// <summary>
    /// Each alias equals its original, so one switch cannot list both as separate case labels; the
    /// compiler rejects the duplicate.
    /// </summary>
    public const int MsgTypeRtcRecord = MsgTypeVoipRecord;
    public const int MsgTypeEmotion = MsgTypeLottie;
    public const int MsgTypeAutoClear = MsgTypeAutoClearMessage;
    public const int MsgTypePromptSystem = MsgTypeSystemInfo;
    public const int MsgTypeRevokePlaceholder = MsgTypeRevoke;
    public const int MsgTypeEditPlaceholder = MsgTypeEdit;
    public const int MsgTypeReadReceiptControl = MsgTypeRead;
    /// <summary>
    /// 通话信令（MobileMessageType.VideoCall）；no preview. The code shows no number for it, so it
    /// takes one free of the known types.
    /// </summary>
    public const int MsgTypeVoipControl = (int)MobileMessageType.VideoCall;

    // --- 聊天记录 msgType（ChatMsgType*，与 MsgType* 同值；位置 = 8 见 MessageContentKind）---
    public const int ChatMsgTypeText = MsgTypeText;
    /// <summary>
    /// The ChatMsgType names mirror MsgType values, so the duplicate-case rule above applies to
    /// them too.
    /// </summary>
    public const int ChatMsgTypeImage = MsgTypeImage;
    public const int ChatMsgTypeVoice = MsgTypeVoice;
    public const int ChatMsgTypeFile = MsgTypeFile;
    public const int ChatMsgTypeVideo = MsgTypeShortVideo;
    public const int ChatMsgTypeContact = MsgTypeContact;
    public const int ChatMsgTypeLocation = MsgTypeLocation;
    public const int ChatMsgTypeVoip = MsgTypeVoipRecord;
    public const int ChatMsgTypeRichText = MsgTypeRichText;
    public const int ChatMsgTypeLottie = MsgTypeLottie;
    public const int ChatMsgTypeSend = MsgTypeSend;
    public const int ChatMsgTypeRedEnvelope = MsgTypeRedEnvelope;
    public const int ChatMsgTypeGroupVoip = MsgTypeGroupVoipRecord;
    /// <summary>已读回执（ty 94）。</summary>
    public const int ChatMsgTypeReadReceipt = MsgTypeRead;

    /// <summary>群聊会话的 chatType（与 ChatTypeGroupInt 同值）。</summary>
    public const int NormalChatTypeRoom = ChatTypeGroupInt;

    /// <summary>历史消息行的 chatType（列 6）。</summary>
    public enum HistoryChatType
    {
        /// <summary>
        /// Casting a stored value of 0, 1 or 2 gives Friend, Guest or Group. Any other integer
        /// casts without error to an unnamed value, so switches over it need a default branch.
        /// </summary>
        Friend = ChatTypeFriendInt,
        Guest = ChatTypeGuestInt,
        Group = ChatTypeGroupInt,
    }

    /// <summary>历史消息行的 msgType（列 7）中按类型处理的几种。</summary>
    public enum ChatMessageType
    {
        /// <summary>
        /// Only these types are named. Casting any other msgType yields an unnamed value rather
        /// than an exception; Text is 0, SystemTips 90 and AutoClear 98.
        /// </summary>
        Text = MsgTypeText,
        SystemTips = MsgTypeSystemInfo,
        AutoClear = MsgTypeAutoClearMessage,
        /// <summary>多端同步：清零未读（MobileMessageType.UnreadCount）。</summary>
        ClearUnread = (int)MobileMessageType.UnreadCount,
        /// <summary>
        /// 阅后即焚：stored as sent, never decrypted. The code shows no number for it, so it takes
        /// one free of the known types.
        /// </summary>
        BurnAfterRead = 15,
    }
    /// <summary>
    /// Alarm type codes 1, 4, 8 and 9.
    /// </summary>
    public const int AlarmTypeAddFriendRequest = 1;
    public const string AddFriendRequestAlarmDataId = "__add_friend_request__";
    public const int AlarmTypeFriendChat = 4;
    public const int AlarmTypeGuestChat = 8;
    public const int AlarmTypeGroupChat = 9;

    // --- 关于页 / 协议展示 ---
    public const string OfficialWebsite = "";
    public const string OfficialMail = "";

    // --- 文件路径常量 ---
    public const string WorkRelativeRoot = "/rainbowchatx_pro";
    /// <summary>
    /// Each directory spells out WorkRelativeRoot in full instead of building on it, so changing
    /// the root means editing every line.
    /// </summary>
    public const string ImageRelativeDir = "/rainbowchatx_pro/img";
    public const string VoiceRelativeDir = "/rainbowchatx_pro/voice";
    public const string PhotoRelativeDir = "/rainbowchatx_pro/photo";
    public const string PersonalVoiceRelativeDir = "/rainbowchatx_pro/pvoice";
    public const string FileRelativeDir = "/rainbowchatx_pro/file";
    public const string ShortVideoRelativeDir = "/rainbowchatx_pro/shortvideo";

    // --- 大小限制 ---
    public const long LocalAvatarFileDataMaxLength = 2 * 1024 * 1024;
    /// <summary>
    /// Sizes in bytes: avatar 2 MiB (2,097,152), image 8 MiB, screenshot 12 MiB, voice and personal
    /// voice 1 MiB, photo 3 MiB, with avatar quality 75. The 2 GiB send limits below use 2L because
    /// 2 * 1024 * 1024 * 1024 overflows int.
    /// </summary>
    public const int LocalAvatarImageQuality = 75;
    public const long LocalImageFileDataMaxLength = 8 * 1024 * 1024;
    public const long LocalScreenshotImageFileDataMaxLength = 12 * 1024 * 1024;
    public const long LocalVoiceFileDataMaxLength = 1 * 1024 * 1024;
    public const long LocalPhotoFileDataMaxLength = 3 * 1024 * 1024;
    public const long LocalPersonalVoiceFileDataMaxLength = 1 * 1024 * 1024;
    /// <summary>本地聊天记录保留天数。</summary>
    public const int SqliteChatMessageStoreRangeDays = 180;
    /// <summary>文件发送上限（2GB）。</summary>
    public const long SendFileDataMaxLength = 2L * 1024 * 1024 * 1024;
    /// <summary>
    /// At most 60 * 1000 = 60000 ms, one minute, of short video recording.
    /// </summary>
    public const int ShortVideoRecordMaxTimeMilliseconds = 60 * 1000;
    /// <summary>短视频发送字节上限（2GB）。</summary>
    public const long SendShortVideoDataMaxLength = 2L * 1024 * 1024 * 1024;

    // --- 文本窗体配置 ---
    public const int ChattingMessageShowTimeIntervalMilliseconds = 1000 * 60 * 2;
    /// <summary>
    /// The time-display interval is 1000 * 60 * 2 = 120000 ms, the same two minutes as the revoke
    /// window, which is given in minutes.
    /// </summary>
    public const int ChattingMessageCanBeRevokeMinutes = 2;
    public const bool NoRealTimeVoiceVideoService = false;
}
