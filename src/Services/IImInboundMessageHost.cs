/*
 * Contract a host fulfils for inbound IM traffic. It resolves friends and avatars, reports whether
 * a peer or group chat is currently shown, and loads message lists. It appends messages and
 * refreshes grouping, the conversation list and scrolling. It also applies incoming edits, face
 * replies, multi-deletions, conversation clears, deletions, read receipts and typing state, and
 * formats server timestamps.
 */
using System.Windows.Media;
using System.Windows.Threading;
using PigeonChat.Models;
using PigeonChat.MobileTcp;

namespace PigeonChat.Services;

/// <summary>
/// MainWindow 暴露给 <see cref="ImMessageCoordinator"/> 用于消息分发的最小契约。
/// </summary>
public interface IImInboundMessageHost
{
    string SelfDisplayName { get; }
    ImageSource SelfAvatar { get; }
    Dispatcher UiDispatcher { get; }

    ChatMessageMapContext CreateMapContext();

    /// <summary>
    /// Lookup takes both a cache key and a peer id, and the nullable return means callers must
    /// handle no match.
    /// </summary>
    Friend? ResolveFriend(int cacheKey, string peerId);
    string? ResolveFriendAvatarFileName(string uid);

    bool IsCurrentSingleChat(string peerId);
    bool IsCurrentGroupChat(string groupId);

    /// <summary>
    /// The friend and group loaders return the list through an out parameter rather than a return
    /// value.
    /// </summary>
    void EnsureFriendMessagesLoaded(string peerId, out System.Collections.Generic.IList<Message> messages);
    void EnsureGroupMessagesLoaded(string groupId, out System.Collections.Generic.IList<Message> messages);

    void AppendIncomingMessage(System.Collections.Generic.IList<Message> list, Message message);
    void RefreshBubbleGrouping();
    void RefreshConversationList(string preserveDataId);
    /// <summary>
    /// Carries the entry's data id, alarm type, title, preview, millisecond time, unread count and
    /// current-chat flag. isAtMe defaults to false when a caller omits it.
    /// </summary>
    void BumpInboundConversationList(
        string dataId,
        int alarmType,
        string title,
        string previewContent,
        long dateMs,
        int unreadCount,
        bool isCurrentChat,
        bool isAtMe = false);

    void ScrollToEnd();

    /// <summary>对齐 UpdateUnReadMsgState：会话可见即已读，发送 Mt16/Mt48 回执给对端。</summary>
    void SendReadReceipt(string sessionId, bool isSingleChat, System.Collections.Generic.IList<Message> messages);

    /// <summary>对齐安卓 tryToApplyIncomingEditData(…, senderName?)。</summary>
    void ProcessIncomingEdit(string sessionId, bool isGroup, string plainText, string? senderName);

    /// <summary>表态气泡补同步，对齐 tryToSaveFaceReplayDataMap。</summary>
    void ProcessIncomingFaceReply(
        string sessionId,
        bool isGroup,
        string plainText,
        string? senderUid,
        long timestampMs);

    /// <summary>表态数据变更后刷新气泡面板同步态。</summary>
    void RefreshFaceRepliesUi(string sessionId, bool isGroup, string? targetFingerPrint);

    /// <summary>对齐安卓 tryToApplyIncomingMultiDeletionsData。</summary>
    void ProcessIncomingMultiDeletions(string sessionId, bool isGroup, string plainText);

    /// <summary>对齐安卓 clearFriendConversationAndPostOfActivityResult。</summary>
    void ProcessIncomingClearFriendConversation(string peerId, long serverTimestampMs = 0L);

    /// <summary>对齐安卓 clearGroupConversationAndPostOfActivityResult。</summary>
    void ProcessIncomingClearGroupConversation(string groupId, long serverTimestampMs);
    void ProcessIncomingDeletedConversation(string sessionId, int alarmType);
    void ProcessIncomingFriendDeleted(string peerUid);
    void ProcessIncomingFriendReadReceipt(ImIncomingFriendMessage incoming);
    void ProcessIncomingGroupReadReceipt(ImIncomingGroupMessage incoming);
    /// <summary>
    /// Typing state is keyed by session id, group flag and sender uid. The clear call takes that
    /// same key without a display name.
    /// </summary>
    void ProcessIncomingTyping(string sessionId, bool isGroup, string senderUid, string senderDisplayName);
    void ClearIncomingTypingIfMatch(string sessionId, bool isGroup, string senderUid);

    /// <summary>
    /// Turns a long server timestamp into display text.
    /// </summary>
    string FormatImMessageTime(long serverTimestamp);
}
