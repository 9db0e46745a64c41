/*
 * Integer constants for the chat layer: ids for message actions, plus separate holders for read,
 * send and quote statuses. Values are distinct within each holder, but holders reuse the same
 * small numbers.
 */
namespace PigeonChat.MobileTcp;

/// <summary>对齐 IM.ChatInfoActivity.MessageItem 的决策与 id。</summary>
public static class ChatMessageActionId
{
    /* id */
    public const int Copy = 1,
        Revoke = 2,
        Delete = 3,
        Forward = 4,
        Quote = 5,
        Edit = 6,
        MultiSelect = 7,
        OpenFileFolder = 8,
        SaveFileAs = 9;
}

public static class ChatMessageReadStatus
{
    public const int NotRead = 0, ReadByPeer = 1;
}

public static class ChatMessageSendStatus
{
    public const int Sending = 0, BeReceived = 1, SendFailed = 2;
}

public static class ChatQuoteStatus
{
    public const int Normal = 0, Unavailable = 1;
}
