namespace PigeonChat.LocalDb;

/// <summary>已读回执负载里的 chatType（与 ImGroupChatService / ImGuestChatService 发出的一致）。</summary>
public static class ChatReceiptScopes
{
    public const int Friend = BusinessType.ChatLineFriend;
    public const int Group = BusinessType.ChatLineGroup;
}
