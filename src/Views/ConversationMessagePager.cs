/*
 * Holds one conversation's loaded messages as a window of at most 250, expected oldest first by
 * DateMs, together with flags saying whether older or newer pages are still unloaded. Page loads
 * replace the list, prepend to it or append to it; live messages go through PutMessageByDate,
 * which updates a copy with the same FingerPrint or inserts in date order. After each change the
 * window is trimmed on the side away from the change. The bubble-grouping and read-status markers
 * are then cleared so callers redo that work, and the oldest and newest cursors are re-read from
 * the list ends. Callers set the IsLoading flags themselves.
 */
using System.Collections.Generic;
using PigeonChat.Models;
using PigeonChat.MobileTcp;

namespace PigeonChat.Views;

/// <summary>
/// 单会话历史消息分页与内存窗口管理（对齐 Android <c>queryMsgInfoTableNew</c> + <c>putMsgByDate</c>）。
/// </summary>
public sealed class ConversationMessagePager
{
    public const int DefaultPageSize = 50;
    public const int InitialPageSize = 20;
    /// <summary>内存中最多保留的消息条数，避免无限增长。</summary>
    public const int MaxInMemoryMessages = 250;

    public string? SessionId { get; private set; }
    public bool IsSingleChat { get; private set; } = true;
    /// <summary>
    /// Get-only and only ever cleared, never replaced, so views bound to it keep the same
    /// reference.
    /// </summary>
    public ConversationMessageCollection Messages { get; } = new();
    /// <summary>
    /// Starts true so the first upward scroll queries for older pages until a page reports none.
    /// </summary>
    public bool HasMoreOlder { get; set; } = true;
    public bool HasMoreNewer { get; set; }
    public bool IsLoadingOlder { get; set; }
    public bool IsLoadingNewer { get; set; }
    public bool IsLoaded { get; private set; }

    /// <summary>
    /// UpdateCursors copies these from the first and last message, or sets them to null when the
    /// list is empty; AdvanceOlderCursor is the only other writer.
    /// </summary>
    public long? OldestDateMs { get; private set; }
    public long? OldestRowId { get; private set; }
    public long? NewestDateMs { get; private set; }
    public long? NewestRowId { get; private set; }
    public bool IsBubbleGroupingApplied { get; private set; }
    public int BubbleGroupingMessageCount { get; private set; }
    /// <summary>上次读状态规范化时消息条数；-1 表示列表已变更。</summary>
    public int ReadStatusNormalizedCount { get; private set; }

    /// <summary>
    /// A count mismatch also counts as stale: grouping applied at 120 messages is not current for
    /// 121.
    /// </summary>
    public bool IsBubbleGroupingCurrent(int messageCount) =>
        IsBubbleGroupingApplied && BubbleGroupingMessageCount == messageCount;

    /// <summary>
    /// -1 never matches because the count must be non-negative; the initial 0 matches an empty
    /// list.
    /// </summary>
    public bool IsReadStatusNormalized(int messageCount) =>
        ReadStatusNormalizedCount == messageCount && messageCount >= 0;

    public void MarkBubbleGroupingApplied(int messageCount)
    {
        IsBubbleGroupingApplied = true;
        BubbleGroupingMessageCount = messageCount;
    }

    public void MarkReadStatusNormalized(int messageCount)
    {
        ReadStatusNormalizedCount = messageCount;
    }

    public void InvalidateBubbleGrouping()
    {
        IsBubbleGroupingApplied = false;
        BubbleGroupingMessageCount = 0;
    }

    public void InvalidateReadStatusNormalization()
    {
        ReadStatusNormalizedCount = -1;
    }

    /// <summary>
    /// Does not clear the list; SessionId and IsSingleChat feed EnsureExpireTime.
    /// </summary>
    public void BindSession(string sessionId, bool isSingleChat)
    {
        SessionId = sessionId;
        IsSingleChat = isSingleChat;
    }

    /// <summary>
    /// 从当前会话列表移除已过 <c>expireTime</c> 的消息（显示层，不删本地 Messages 表）。
    /// </summary>
    public int RemoveExpiredMessages(long serverTimeMs)
    {
        // A server time of zero or less is treated as unknown, and nothing is removed.
        if (serverTimeMs <= 0 || Messages.Count == 0)
            return 0;

        var removed = 0;
        // Walking backwards keeps RemoveAt from shifting indexes that have not been visited yet.
        for (var i = Messages.Count - 1; i >= 0; i--)
        {
            var expire = Messages[i].ExpireTime;
            // ExpireTime 0 means the message never expires; an expiry equal to the server time
            // counts as expired (1000 with server time 1000 is removed).
            if (expire == 0 || expire > serverTimeMs)
                continue;
            Messages.RemoveAt(i);
            removed++;
        }

        if (removed > 0)
        {
            InvalidateBubbleGrouping();
            InvalidateReadStatusNormalization();
            // The HasMore flags are left as they are.
            UpdateCursors();
        }

        return removed;
    }

    /// <summary>首屏加载 — 清空并填入最新一页（最老在前）。</summary>
    public void ApplyLatestPage(IReadOnlyList<Message> batch, bool hasMoreOlder, bool hasMoreNewer = false)
    {
        Messages.Clear();
        foreach (var msg in batch)
            Messages.Add(msg);

        HasMoreOlder = hasMoreOlder;
        HasMoreNewer = hasMoreNewer;
        IsLoaded = true;
        // A batch over 250 loses its oldest entries here, and HasMoreOlder is set to true even if
        // the argument was false.
        TrimFromStart();
        InvalidateBubbleGrouping();
        InvalidateReadStatusNormalization();
        UpdateCursors();
    }

    /// <summary>仅推进顶部加载游标（用于已过期消息被过滤时继续下一页）。</summary>
    public void AdvanceOlderCursor(long dateMs, long rowId, bool hasMoreOlder)
    {
        // Moves the cursor past messages that never reached the list; the next UpdateCursors
        // overwrites it from the list head.
        OldestDateMs = dateMs;
        OldestRowId = rowId;
        HasMoreOlder = hasMoreOlder;
    }

    /// <summary>向上翻页 — 在列表头部插入更早消息。</summary>
    public void PrependOlderPage(IReadOnlyList<Message> batch, bool hasMoreOlder)
    {
        // An empty batch only updates the flag; markers and cursors are kept.
        if (batch.Count == 0)
        {
            HasMoreOlder = hasMoreOlder;
            return;
        }

        // A head insert trims from the tail, so dropped newest messages must be paged down again:
        // 240 loaded plus 50 older gives 290, the 40 newest go, and HasMoreNewer becomes true.
        var trimmed = Messages.InsertRangeAtStart(batch, MaxInMemoryMessages);
        HasMoreOlder = hasMoreOlder;
        if (trimmed > 0)
            HasMoreNewer = true;
        InvalidateBubbleGrouping();
        InvalidateReadStatusNormalization();
        UpdateCursors();
    }

    /// <summary>向下翻页 — 追加更晚的消息。</summary>
    public void AppendNewerPage(IReadOnlyList<Message> batch, bool hasMoreNewer)
    {
        if (batch.Count == 0)
        {
            HasMoreNewer = hasMoreNewer;
            return;
        }

        foreach (var msg in batch)
            Messages.Add(msg);

        HasMoreNewer = hasMoreNewer;
        // Appending pushes out the oldest messages, and HasMoreOlder becomes true if any are
        // dropped.
        TrimFromStart();
        InvalidateBubbleGrouping();
        InvalidateReadStatusNormalization();
        UpdateCursors();
    }

    /// <summary>
    /// Android <c>putMsgByDate</c> 式局部插入：有 FingerPrint 先替换，否则按 DateMs 插入有序位置。
    /// </summary>
    public void AppendLatestMessage(Message message, bool ensureExpireTime = true)
    {
        if (ensureExpireTime)
            EnsureExpireTime(message);
        PutMessageByDate(message);
    }

    private void EnsureExpireTime(Message message)
    {
        // Skipped when an expiry is already set, when no session is bound, or when the message has
        // no timestamp.
        if (message.ExpireTime != 0 || string.IsNullOrWhiteSpace(SessionId) || message.DateMs <= 0)
            return;

        message.ExpireTime = ImAutoClearService.ResolveExpireTime(
            validTime: null,
            SessionId,
            message.DateMs,
            isGroup: !IsSingleChat);
    }

    /// <summary>Android <c>GlobalParameters.putMsgByDate</c> — 在已加载窗口内按 <c>DateMs</c> 插入。</summary>
    public void PutMessageByDate(Message message)
    {
        // On a FingerPrint match the incoming object is not added: only SendStatus and an earlier
        // DateMs are copied (local 5000, incoming 4800 gives 4800; incoming 5200 keeps 5000), and
        // the entry keeps its position.
        if (!string.IsNullOrWhiteSpace(message.FingerPrint))
        {
            for (var i = 0; i < Messages.Count; i++)
            {
                var local = Messages[i];
                if (!string.Equals(local.FingerPrint, message.FingerPrint, System.StringComparison.Ordinal))
                    continue;

                local.SendStatus = message.SendStatus;
                if (message.DateMs > 0 && (local.DateMs <= 0 || message.DateMs < local.DateMs))
                    local.DateMs = message.DateMs;
                InvalidateBubbleGrouping();
                InvalidateReadStatusNormalization();
                UpdateCursors();
                return;
            }
        }

        // While newer messages are still unloaded, a message past the window end is left for
        // paging down, so the messages between stay reachable.
        if (HasMoreNewer && Messages.Count > 0 && message.DateMs >= Messages[^1].DateMs)
            return;

        // Equal dates go after existing ones, because the scan stops only on a strictly later
        // date: dates 10, 20, 20, 30 with a new 20 give insertAt 3. A date at or after the last
        // one is simply appended.
        var insertAt = Messages.Count;
        if (Messages.Count > 0 && message.DateMs < Messages[^1].DateMs)
        {
            insertAt = 0;
            for (; insertAt < Messages.Count; insertAt++)
            {
                if (Messages[insertAt].DateMs > message.DateMs)
                    break;
            }
        }

        if (insertAt >= Messages.Count)
            Messages.Add(message);
        else
            Messages.Insert(insertAt, message);

        // Any trim that follows removes only older items.
        TrimFromStart();
        InvalidateBubbleGrouping();
        InvalidateReadStatusNormalization();
        UpdateCursors();
    }

    /// <summary>
    /// Returns to the unloaded state with HasMoreOlder true so the next load queries again;
    /// SessionId and IsSingleChat are kept.
    /// </summary>
    public void Reset()
    {
        Messages.Clear();
        HasMoreOlder = true;
        HasMoreNewer = false;
        IsLoadingOlder = false;
        IsLoadingNewer = false;
        IsLoaded = false;
        OldestDateMs = null;
        OldestRowId = null;
        NewestDateMs = null;
        NewestRowId = null;
        InvalidateBubbleGrouping();
        InvalidateReadStatusNormalization();
    }

    /// <summary>
    /// 会话已加载但当前无有效消息（对齐 Android：空会话不应为清色而回源数据库）。
    /// </summary>
    public void ClearAsEmptyLoaded()
    {
        // Unlike Reset, the conversation counts as loaded and has no pages in either direction, so
        // callers need not query again.
        Messages.Clear();
        HasMoreOlder = false;
        HasMoreNewer = false;
        IsLoadingOlder = false;
        IsLoadingNewer = false;
        IsLoaded = true;
        OldestDateMs = null;
        OldestRowId = null;
        NewestDateMs = null;
        NewestRowId = null;
        InvalidateBubbleGrouping();
        InvalidateReadStatusNormalization();
    }

    private void TrimFromEnd()
    {
        var cutNewer = false;
        while (Messages.Count > MaxInMemoryMessages)
        {
            Messages.RemoveAt(Messages.Count - 1);
            cutNewer = true;
        }

        if (cutNewer)
            HasMoreNewer = true;
    }

    private void TrimFromStart()
    {
        var cutOlder = false;
        while (Messages.Count > MaxInMemoryMessages)
        {
            Messages.RemoveAt(0);
            cutOlder = true;
        }

        if (cutOlder)
            HasMoreOlder = true;
    }

    /// <summary>
    /// An empty list nulls all four cursors so no stale position survives a clear or removal.
    /// </summary>
    private void UpdateCursors()
    {
        if (Messages.Count == 0)
        {
            OldestDateMs = null;
            OldestRowId = null;
            NewestDateMs = null;
            NewestRowId = null;
            return;
        }

        OldestDateMs = Messages[0].DateMs;
        OldestRowId = Messages[0].RowId;
        NewestDateMs = Messages[^1].DateMs;
        NewestRowId = Messages[^1].RowId;
    }

    /// <summary>分页前调用，确保游标与当前列表一致。</summary>
    public void RefreshCursors() => UpdateCursors();
}
