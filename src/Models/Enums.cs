/*
 * Enums used by the chat models: bubble positions, group member tile kinds, contact categories,
 * transport message types, content kinds and notice receiver types. All but NoticeReceiverType run
 * contiguously from zero.
 */
namespace PigeonChat.Models;

public enum BubbleGroup
{
    Single = 0,
    First = 1,
    Middle = 2,
    Last = 3,
}

public enum ChatInfoGroupMemberKind
{
    Member = 0,
    Add = 1,
    Remove = 2,
}

public enum ContactCategoryKind
{
    NewFriends = 0,
    Groups = 1,
    Contacts = 2,
}

/* 对齐 cl.action.MessageType */
public enum MessageType
{
    Register = 0,
    Private = 1,
    Group = 2,
    Login = 3,
    Offline = 4,
    Request = 5,
    Receive = 6,
    Delete = 7,
}

/// <summary>对齐安卓 constant.MessageContentType / ChatItemRecords.msgType。</summary>
public enum MessageContentKind
{
    Text = 0,
    Lottie = 1,
    /// <summary>图片消息（对齐 MessageContentType.IMAGE = 2）。</summary>
    Image = 2,
    Voice = 3,
    Video = 4,
    File = 5,
    Contact = 6,
    Voip = 7,
    /// <summary>位置消息（ChatMsgType=8，对齐 LocationMetaData / LocationMessageRecord）。</summary>
    Location = 8,
}

/// <summary>会话提醒（alarm）类型中的发送目标：好友 4，群 9（与 MobileTcpConst.AlarmType* 同值）。</summary>
public enum NoticeReceiverType
{
    /// <summary>
    /// Uses 4 and 9 rather than contiguous values, so default(NoticeReceiverType) is 0 and matches
    /// neither member.
    /// </summary>
    User = 4,
    Group = 9,
}
