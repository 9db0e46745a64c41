/*
 * Tracks which chat session is open and keeps, per integer cache key, a message pager and the
 * message list shown for it. Friend and group sessions get their keys from separate resolvers, and
 * both dictionaries use the same keys. A load-generation counter is bumped on every switch, load
 * start or invalidation. Async page loads compare their captured generation after the database
 * call and return null when superseded. Read receipts are sent in the background and deduplicated
 * per session by the last timestamp sent successfully.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PigeonChat.LocalDb;
using PigeonChat.Models;
using PigeonChat.MobileTcp;
using PigeonChat.MobileTcp.Models;
using PigeonChat.Services;
using PigeonChat.Utils;
using PigeonChat.Views;

namespace PigeonChat.ViewModels;

/// <summary>ChatPage 当前打开会话与每会话消息缓存。</summary>
public sealed class ChatSessionViewModel : ViewModelBase
{
    /// <summary>
    /// Pagers and message lists share cache keys; a list in _messagesMap is usually the owning
    /// pager's Messages, but SetMessages and TryAddMessages can store any list.
    /// </summary>
    private readonly Dictionary<int, ConversationMessagePager> _pagers = new();
    private readonly Dictionary<int, IList<Message>> _messagesMap = new();
    /// <summary>
    /// Last read timestamp sent successfully, per session key; it is concurrent because the
    /// background send task writes to it.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _lastReadReceiptTimestampBySession = new();

    public string? ActiveDataId { get; set; }

    public bool ActiveIsSingleChat { get; set; }

    public int? ActiveAlarmType { get; set; }

    /// <summary>
    /// Incremented by BeginSwitch, BeginLoad and every invalidation; a load that captured an older
    /// value is treated as stale.
    /// </summary>
    public int LoadGeneration { get; private set; }

    public string? SwitchDataId { get; private set; }

    public bool SwitchIsSingleChat { get; private set; }

    public ConversationMessagePager? ActivePager { get; set; }

    public int? ActiveCacheKey { get; set; }

    /// <summary>
    /// True for a friend chat, false for a group chat; only the IM-mode session checks below read
    /// it.
    /// </summary>
    public bool WithFriend { get; set; } = true;

    public IReadOnlyDictionary<int, IList<Message>> MessagesMap => _messagesMap;

    /// <summary>是否通过移动端 TCP 模拟器加载会话（忽略 KindId）。</summary>
    public static bool UseImMode => MobileTcpDebugLoginSettings.Enabled;

    /// <summary>
    /// Numeric uids are used directly as the key, so "10086" gives 10086; other ids fall back to an
    /// ordinal string hash, which in .NET is stable only within one process.
    /// </summary>
    public static int ResolveMessageCacheKey(string? peerUid)
    {
        if (!int.TryParse(peerUid, out var numericKey))
        {
            return peerUid!.GetHashCode(StringComparison.Ordinal);
        }

        return numericKey;
    }

    public static int ResolveGroupMessageCacheKey(string? groupId)
    {
        // The "g:" prefix makes a group key hash a different string than the same id would as a
        // friend key.
        return ("g:" + PeerSessionIdHelper.Canonicalize(groupId)).GetHashCode(StringComparison.Ordinal);
    }

    /// <summary>
    /// Binds the pager to the session before publishing it, then stores the pager's own list under
    /// the key so TryGetMessages returns the live list.
    /// </summary>
    public void ActivateSession(string? dataId, bool isSingleChat, ConversationMessagePager pager, int cacheKey)
    {
        ActiveDataId = dataId;
        ActiveIsSingleChat = isSingleChat;
        pager.BindSession(dataId, isSingleChat);
        ActivePager = pager;
        ActiveCacheKey = cacheKey;
        _messagesMap[cacheKey] = pager.Messages;
    }

    public void SetActiveAlarmType(int alarmType)
    {
        ActiveAlarmType = alarmType;
    }

    public bool IsActiveConversation(ConversationItem conversation)
    {
        return PeerSessionIdHelper.Equals(conversation.DataId, ActiveDataId)
            && conversation.IsSingleChat == ActiveIsSingleChat;
    }

    public static bool SessionIdsEqual(string? left, string? right)
    {
        return PeerSessionIdHelper.Equals(left, right);
    }

    /// <summary>当前单聊会话是否与 IM 推送中的好友 uid 一致（不依赖 KindId）。</summary>
    public bool IsCurrentSingleChatSession(string? peerId)
    {
        // Both IM-mode checks also require the matching chat-kind flag, so a friend and a group
        // with equal ids never both match.
        return UseImMode
            && WithFriend
            && PeerSessionIdHelper.Equals(ActiveDataId, peerId);
    }

    /// <summary>当前群聊会话是否与 IM 推送中的 groupId 一致（不依赖 KindId）。</summary>
    public bool IsCurrentGroupChatSession(string? groupId)
    {
        return UseImMode
            && !WithFriend
            && PeerSessionIdHelper.Equals(ActiveDataId, groupId);
    }

    public int InvalidateInFlightLoads()
    {
        return ++LoadGeneration;
    }

    /// <summary>
    /// Stores the target so callers can require both a current generation and a matching session:
    /// BeginSwitch returns 5, a second switch makes it 6, and IsSwitchCurrent(5, ...) for the first
    /// load then fails.
    /// </summary>
    public int BeginSwitch(string? dataId, bool isSingleChat)
    {
        SwitchDataId = dataId;
        SwitchIsSingleChat = isSingleChat;
        return ++LoadGeneration;
    }

    public int BeginLoad()
    {
        return ++LoadGeneration;
    }

    public bool IsLoadGenerationCurrent(int generation)
    {
        return generation == LoadGeneration;
    }

    public bool MatchesSwitchTarget(string? dataId, bool isSingleChat)
    {
        return SwitchIsSingleChat == isSingleChat
            && PeerSessionIdHelper.Equals(SwitchDataId, dataId);
    }

    public bool IsSwitchCurrent(int generation, string? dataId, bool isSingleChat)
    {
        return IsLoadGenerationCurrent(generation)
            && MatchesSwitchTarget(dataId, isSingleChat);
    }

    public ConversationMessagePager GetOrCreatePager(int cacheKey)
    {
        // Pagers are created lazily and kept until RemoveSessionCache or ClearAllSessionCaches
        // removes them.
        if (!_pagers.TryGetValue(cacheKey, out var pager))
        {
            pager = new ConversationMessagePager();
            _pagers[cacheKey] = pager;
        }

        return pager;
    }

    /// <summary>登录用户本地每秒清理：从各会话内存消息列表移除已过期消息。</summary>
    public int CleanExpiredMessagesInMemory(long serverTimeMs)
    {
        // Returns the total removed across every pager, including pagers of inactive sessions.
        var removed = 0;
        foreach (var pager in _pagers.Values)
        {
            removed += pager.RemoveExpiredMessages(serverTimeMs);
        }

        return removed;
    }

    public bool TryGetMessages(int cacheKey, out IList<Message>? messages)
    {
        return _messagesMap.TryGetValue(cacheKey, out messages);
    }

    public void SetMessages(int cacheKey, IList<Message> messages)
    {
        _messagesMap[cacheKey] = messages;
    }

    /// <summary>
    /// Never overwrites: returns false and keeps the existing list when the key is already cached.
    /// </summary>
    public bool TryAddMessages(int cacheKey, IList<Message> messages)
    {
        if (_messagesMap.ContainsKey(cacheKey))
        {
            return false;
        }

        _messagesMap[cacheKey] = messages;
        return true;
    }

    public void RemoveSessionCache(int cacheKey)
    {
        _messagesMap.Remove(cacheKey);
        _pagers.Remove(cacheKey);
    }

    /// <summary>
    /// Resets pagers in place rather than removing them, drops every cached list and bumps the
    /// generation so in-flight loads discard their results.
    /// </summary>
    public void InvalidateAllMessagePagers()
    {
        foreach (var pager in _pagers.Values)
        {
            pager.Reset();
        }

        _messagesMap.Clear();
        InvalidateInFlightLoads();
    }

    public void InvalidateInactiveMessagePagers()
    {
        // The active session's pager and list are left intact, and with no active key every pager
        // is reset; the generation is not bumped here.
        var activeCacheKey = ActiveCacheKey;
        foreach (var cacheKey in _pagers.Keys.ToList())
        {
            if (activeCacheKey.HasValue && cacheKey == activeCacheKey.Value)
            {
                continue;
            }

            if (_pagers.TryGetValue(cacheKey, out var pager))
            {
                pager.Reset();
            }

            _messagesMap.Remove(cacheKey);
        }
    }

    public void ClearAllSessionCaches()
    {
        // Unlike InvalidateAllMessagePagers, this discards the pager objects and the read-receipt
        // history, so later receipts are no longer deduplicated against earlier ones.
        _messagesMap.Clear();
        _pagers.Clear();
        _lastReadReceiptTimestampBySession.Clear();
        ActiveDataId = null;
        ActiveAlarmType = null;
        ActivePager = null;
        ActiveCacheKey = null;
        InvalidateInFlightLoads();
    }

    public bool TryGetPager(int cacheKey, out ConversationMessagePager? pager)
    {
        return _pagers.TryGetValue(cacheKey, out pager);
    }

    public IList<Message> GetOrLoadMessages(
        int cacheKey,
        Func<ConversationMessagePager, IList<Message>> loadPage)
    {
        // On a cache hit loadPage is not called at all; on a miss its result becomes the cached
        // list even if it is not the pager's own list.
        if (_messagesMap.TryGetValue(cacheKey, out var cachedMessages))
        {
            return cachedMessages;
        }

        var pager = GetOrCreatePager(cacheKey);
        var messages = loadPage(pager);
        _messagesMap[cacheKey] = messages;
        return messages;
    }

    public void ReloadOpenConversation(ConversationItem conversation, Action<ConversationMessagePager, string?> loadLatest)
    {
        // Does nothing until the local database key is initialized.
        if (!DatabaseKeyManager.IsInitialized)
        {
            return;
        }

        // Bumping first makes any async load already running discard its result instead of
        // overwriting the reloaded list.
        InvalidateInFlightLoads();
        var cacheKey = conversation.IsSingleChat
            ? ResolveMessageCacheKey(conversation.DataId)
            : ResolveGroupMessageCacheKey(conversation.DataId);
        var pager = GetOrCreatePager(cacheKey);
        pager.Reset();
        loadLatest(pager, conversation.DataId);
        _messagesMap[cacheKey] = pager.Messages;
    }

    public async Task<ChatSessionLoadResult?> LoadFriendPageAsync(
        int generation,
        string peerUid,
        int pageSize = 50,
        bool preferReadOnly = true)
    {
        // Checked before and after the database call: a switch before the query skips it, and one
        // during the query discards the page and returns null.
        if (!IsLoadGenerationCurrent(generation))
        {
            return null;
        }

        var accountUid = MobileTcpDebugLoginSettings.LoginUserId;
        // The query runs on the thread pool; the page defaults to 50 rows, and read-only access is
        // preferred unless the caller says otherwise.
        var page = await Task.Run(() => LocalDbService.LoadFriendMessagesPage(
            accountUid,
            peerUid,
            pageSize,
            preferReadOnly: preferReadOnly));
        if (!IsLoadGenerationCurrent(generation))
        {
            return null;
        }

        return new ChatSessionLoadResult(peerUid, page);
    }

    public async Task<ChatSessionGroupLoadResult?> LoadGroupPageAsync(
        int generation,
        string groupId,
        int pageSize = 50,
        bool preferReadOnly = true)
    {
        if (!IsLoadGenerationCurrent(generation))
        {
            return null;
        }

        var accountUid = MobileTcpDebugLoginSettings.LoginUserId;
        var page = await Task.Run(() => LocalDbService.LoadGroupMessagesPage(
            accountUid,
            groupId,
            pageSize,
            preferReadOnly: preferReadOnly));
        if (!IsLoadGenerationCurrent(generation))
        {
            return null;
        }

        return new ChatSessionGroupLoadResult(groupId, page);
    }

    /// <summary>
    /// Unlike LoadFriendPageAsync, this has no generation check, never returns null and defaults to
    /// 20 rows.
    /// </summary>
    public async Task<ChatMessagePageResult<FriendChatMessageRecord>> LoadLatestFriendPageAsync(
        string peerUid,
        bool preferReadOnly = true,
        int pageSize = 20)
    {
        var accountUid = MobileTcpDebugLoginSettings.LoginUserId;
        return await Task.Run(() => LocalDbService.LoadFriendMessagesPage(
            accountUid,
            peerUid,
            pageSize,
            preferReadOnly: preferReadOnly)).ConfigureAwait(false);
    }

    public async Task<ChatMessagePageResult<GroupChatMessageRecord>> LoadLatestGroupPageAsync(
        string groupId,
        bool preferReadOnly = true,
        int pageSize = 20)
    {
        var accountUid = MobileTcpDebugLoginSettings.LoginUserId;
        return await Task.Run(() => LocalDbService.LoadGroupMessagesPage(
            accountUid,
            groupId,
            pageSize,
            preferReadOnly: preferReadOnly)).ConfigureAwait(false);
    }

    /// <summary>
    /// Synchronous counterpart that runs on the caller's thread: it binds the pager, reads the
    /// newest 20 rows without preferring read-only access, applies them, then logs row counts and
    /// the older-page cursor.
    /// </summary>
    public void LoadLatestFriendPage(
        ConversationMessagePager pager,
        string peerUid,
        ChatMessageMapContext mapContext)
    {
        pager.BindSession(peerUid, true);
        var page = LocalDbService.LoadFriendMessagesPage(
            MobileTcpDebugLoginSettings.LoginUserId,
            peerUid,
            20,
            preferReadOnly: false);
        ChatMessagePageApplier.ApplyFriendPage(pager, peerUid, page, mapContext, true);
        MobileTcpDebugLoginService.LogStatic(
            $"[histLoad] latestFriend peer={peerUid} dbRows={page.Items.Count} " +
            $"ui={pager.Messages.Count} hasMoreOlder={pager.HasMoreOlder} " +
            $"cursor=({pager.OldestDateMs},{pager.OldestRowId})");
    }

    public void LoadLatestGroupPage(
        ConversationMessagePager pager,
        string groupId,
        ChatMessageMapContext mapContext)
    {
        // Same as the friend version, with group binding and group rows, but without the log line.
        pager.BindSession(groupId, false);
        var page = LocalDbService.LoadGroupMessagesPage(
            MobileTcpDebugLoginSettings.LoginUserId,
            groupId,
            20,
            preferReadOnly: false);
        ChatMessagePageApplier.ApplyGroupPage(pager, groupId, page, mapContext, true);
    }

    public void ApplyReadReceiptToMessages(string? sessionId, bool isGroup, long readTimestampMs)
    {
        var cacheKey = isGroup
            ? ResolveGroupMessageCacheKey(sessionId)
            : ResolveMessageCacheKey(sessionId);
        // Only a session whose message list is cached is updated; others are left alone.
        if (!_messagesMap.TryGetValue(cacheKey, out var messages) || messages is null)
        {
            return;
        }

        ChatReadReceiptService.ApplyOutgoingReadReceipt(messages, readTimestampMs);
    }

    public void TrySendReadReceiptForSession(
        string? sessionId,
        bool isSingleChat,
        IList<Message> messages,
        string? senderDisplayName)
    {
        if (!MobileTcpDebugLoginService.Instance.IsLoggedIn || string.IsNullOrWhiteSpace(sessionId))
        {
            return;
        }

        // A timestamp of zero or less means there is nothing to acknowledge.
        var readTs = ChatReadReceiptService.ResolveReadTimestamp(messages);
        if (readTs <= 0)
        {
            return;
        }

        var sessionKey = ChatReadReceiptService.BuildSessionKey(sessionId, isSingleChat);
        // Sends only when newer than the last successful send: with 1000 recorded, a read
        // timestamp of 1000 is skipped and 1200 is sent.
        if (_lastReadReceiptTimestampBySession.TryGetValue(sessionKey, out var lastTs) && readTs <= lastTs)
        {
            return;
        }

        var capturedSessionId = sessionId;
        var capturedIsSingle = isSingleChat;
        var capturedTs = readTs;
        // Fire-and-forget: any failure while sending or persisting is only logged and the
        // timestamp is not recorded, so a later call may retry.
        _ = Task.Run(async () =>
        {
            try
            {
                string? messageId;
                if (capturedIsSingle)
                {
                    // Single chats send the guest receipt for strangers and the friend receipt
                    // otherwise; groups always send the group receipt with the display name.
                    messageId = ShouldSendGuestReadReceipt(capturedSessionId)
                        ? await ImGuestChatService.SendReadReceiptAsync(
                            capturedSessionId,
                            capturedTs,
                            senderDisplayName).ConfigureAwait(false)
                        : await ImFriendChatService.SendReadReceiptAsync(
                            capturedSessionId,
                            capturedTs).ConfigureAwait(false);
                }
                else
                {
                    messageId = await ImGroupChatService.SendReadReceiptAsync(
                        capturedSessionId,
                        senderDisplayName,
                        capturedTs).ConfigureAwait(false);
                }

                LocalDbService.TryPersistOutgoingReadReceipt(
                    capturedSessionId,
                    capturedIsSingle,
                    capturedTs,
                    messageId,
                    senderDisplayName);
                // Recorded only after both the send and the local persist return without throwing.
                _lastReadReceiptTimestampBySession[sessionKey] = capturedTs;
                MobileTcpDebugLoginService.LogStatic(
                    $"read receipt sent session={capturedSessionId}, single={capturedIsSingle}, ts={capturedTs}");
            }
            catch (Exception ex)
            {
                MobileTcpDebugLoginService.LogStatic($"send read receipt failed: {ex.Message}");
            }
        });
    }

    /// <summary>非好友陌生人会话仍走匿名 SESSION_READ；好友/已转系统/保存管理员均走 SESSION_READ_FRIEND。</summary>
    private static bool ShouldSendGuestReadReceipt(string? sessionId)
    {
        // Checks run in order: missing database key or id, then friend relation, then the
        // in-memory guest tracker, then the stored alarm type.
        if (!DatabaseKeyManager.IsInitialized || string.IsNullOrWhiteSpace(sessionId))
        {
            return false;
        }

        if (PeerRelationHelper.IsFriend(sessionId))
        {
            return false;
        }

        if (GuestChatSessionTracker.Contains(sessionId))
        {
            return true;
        }

        try
        {
            var uid = MobileTcpDebugLoginSettings.LoginUserId;
            using var ctx = LocalDbContext.Open(uid);
            var effectiveAlarmType = ConversationRepository.ResolveOpenSingleChatAlarmType(
                ctx.Connection,
                uid,
                sessionId);
            // Only the stranger alarm type selects the guest receipt.
            return effectiveAlarmType == BusinessType.ChatStranger;
        }
        catch
        {
            // Any database error falls back to the friend receipt.
            return false;
        }
    }
}

/// <summary>
/// Pairs a loaded page with the peer uid it was loaded for.
/// </summary>
public sealed class ChatSessionLoadResult
{
    public ChatSessionLoadResult(
        string peerUid,
        ChatMessagePageResult<FriendChatMessageRecord> page)
    {
        PeerUid = peerUid;
        Page = page;
    }

    public string PeerUid { get; }

    public ChatMessagePageResult<FriendChatMessageRecord> Page { get; }
}

/// <summary>
/// Group counterpart that pairs the page with its group id.
/// </summary>
public sealed class ChatSessionGroupLoadResult
{
    public ChatSessionGroupLoadResult(
        string groupId,
        ChatMessagePageResult<GroupChatMessageRecord> page)
    {
        GroupId = groupId;
        Page = page;
    }

    public string GroupId { get; }

    public ChatMessagePageResult<GroupChatMessageRecord> Page { get; }
}
