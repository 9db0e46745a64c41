/*
 * Names the two one-to-one conversation alarm types and the two history-sync chat types by
 * aliasing BusinessType constants, with a friend and a stranger value in each pair.
 */
namespace PigeonChat.LocalDb;

/// <summary>单聊会话行的 alarmType：好友会话与陌生人（客服 / 临时）会话。</summary>
public static class ConversationKind
{
    public const int FriendChat = BusinessType.ChatMsg;
    public const int Service = BusinessType.ChatStranger;
}

/// <summary>历史同步的单聊 chatType：好友与陌生人（客服 / 临时）。</summary>
public static class HistorySyncSessionKind
{
    public const int Friend = BusinessType.ChatLineFriend;
    public const int Service = BusinessType.ChatLineStranger;
}
