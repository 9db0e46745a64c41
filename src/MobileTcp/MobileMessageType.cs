namespace PigeonChat.MobileTcp;

/// <summary>
/// 手机端消息类型（MsgBody 的 ty），与 MobileTcpConst.MsgType* 同值。
/// UnreadCount, EditRosterReq and VideoCall have no number in the code; they take numbers free
/// of the known types.
/// </summary>
public enum MobileMessageType
{
    Text = MobileTcpConst.MsgTypeText,
    Image = MobileTcpConst.MsgTypeImage,
    Voice = MobileTcpConst.MsgTypeVoice,
    File = MobileTcpConst.MsgTypeFile,
    ShortVideo = MobileTcpConst.MsgTypeShortVideo,
    Contact = MobileTcpConst.MsgTypeContact,
    VoipRecord = MobileTcpConst.MsgTypeVoipRecord,
    Lottie = MobileTcpConst.MsgTypeLottie,
    FaceReply = MobileTcpConst.MsgTypeFaceReply,
    /// <summary>通话信令（不入聊天记录预览）。</summary>
    VideoCall = 14,
    EditMessage = MobileTcpConst.MsgTypeEdit,
    ClearMessage = MobileTcpConst.MsgTypeClearMessage,
    /// <summary>已读同步 / 已读回执（ty 94）。</summary>
    ReadSync = MobileTcpConst.MsgTypeRead,
    DelConversation = MobileTcpConst.MsgTypeDeleteConversation,
    /// <summary>输入状态：明文信令，不走 QoS。</summary>
    InputStatus = MobileTcpConst.MsgTypeTyping,
    MultiMessageDeletions = MobileTcpConst.MsgTypeMultiDeletions,
    /// <summary>多端同步：清零会话未读。</summary>
    UnreadCount = 104,
    /// <summary>多端同步：好友资料（备注）修改。</summary>
    EditRosterReq = 105,
}

/// <summary>手机端会话类型（MsgBody 的 cy），与 MobileTcpConst.ChatType*Int 同值。</summary>
public enum MobileChatType
{
    User = MobileTcpConst.ChatTypeFriendInt,
    Group = MobileTcpConst.ChatTypeGroupInt,
}
