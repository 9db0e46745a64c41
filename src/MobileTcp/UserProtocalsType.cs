/*
 * Sub-command codes covering presence notifications, one-to-one, temporary and group chat
 * messages, friend request handling and group or user system command info. No two constants share
 * a value.
 */
namespace PigeonChat.MobileTcp;

/// <summary>对齐 cl.action.ProtocalFactory.UserProtocalsType。CommonData 子命令。</summary>
public static class UserProtocalsType
{
    public const int Mt01OfOnlineNotification = 1;
    public const int Mt02OfOfflineNotification = 2;
    public const int Mt03OfChattingMessage = 3;
    public const int Mt05OfAddFriendRequestAToServer = 5;
    public const int Mt06OfAddFriendRequestResponseForErrorServerToA = 6;
    public const int Mt42OfTempChatMsgAToServer = 42;
    public const int Mt43OfTempChatMsgServerToB = 43;
    public const int Mt44OfGroupChatMsgAToServer = 44;
    public const int Mt45OfGroupChatMsgServerToB = 45;
    public const int Mt66OfGroupSyscmdCommonInfoFromServer = 66;
    /// <summary>
    /// Declaration order is not numeric: codes 7–10 follow 66, so look constants up by value rather
    /// than by position.
    /// </summary>
    public const int Mt07OfAddFriendRequestInfoServerToB = 7;
    public const int Mt08OfProcessAddFriendReqBToServerAgree = 8;
    public const int Mt09OfProcessAddFriendReqBToServerReject = 9;
    public const int Mt10OfProcessAddFriendReqFriendInfoServerToClient = 10;
    public const int Mt67OfUserSyscmdCommonInfoFromServer = 67;
}
