/*
 * Read-only result shapes for local chat-history search. One type holds a single matching message
 * and its sender; the other holds a per-conversation summary, with ResultCount and one
 * representative message's text, time and fingerprint.
 */
namespace PigeonChat.LocalDb
{
    /// <summary>本地聊天记录搜索单条命中（与 Android SearchFriendChatMsg 映射）。</summary>
    public sealed class ChatHistorySearchHit
    {
        public string SessionId { get; init; } = string.Empty;

        /// <summary>是否群聊。</summary>
        public bool IsGroup { get; init; }

        public string SenderId { get; init; } = string.Empty;

        public string SenderDisplayName { get; init; } = string.Empty;

        public string Text { get; init; } = string.Empty;

        public long DateMs { get; init; }

        public string FingerPrint { get; init; } = string.Empty;
    }

    /// <summary>按会话聚合的搜索结果（与 Android SearchGroupChatRecord / SearchFriendChatRecord 一致）。</summary>
    public sealed class ChatHistorySummaryHit
    {
        public string SessionId { get; init; } = string.Empty;

        /// <summary>是否群聊。</summary>
        public bool IsGroup { get; init; }

        /// <summary>
        /// Number of matching messages aggregated into this conversation's entry.
        /// </summary>
        public int ResultCount { get; init; }

        public string Text { get; init; } = string.Empty;

        public long DateMs { get; init; }

        public string FingerPrint { get; init; } = string.Empty;
    }
}
