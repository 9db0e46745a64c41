/*
 * Marks each chat message's place in a run of bubbles (Single, First, Middle or Last) and whether
 * it starts a new local day, writing both back through SetBubbleLayout and SetDayDivider. A
 * message's group depends only on itself and its immediate neighbours. For that reason the entry
 * points recompute the whole list, a chunk, the boundary after a prepend, or the tail after an
 * append. The list is expected to be in time order.
 */
using System.Collections.Generic;
using PigeonChat.Models;

namespace PigeonChat.Utils;

/// <summary>聊天气泡合并圆角：相邻同类型消息在连续编号范围内组成一簇。</summary>
public static class ChatBubbleLayoutHelper
{
    public const int DefaultGroupingChunkSize = 100;

    public static void ApplyGrouping(
        IList<Message> messages,
        bool isGroupChat,
        bool notify = true)
    {
        if (messages.Count == 0)
            return;

        ApplyGroupingRange(messages, isGroupChat, 0, messages.Count, notify, finalizeDayDividers: true);
    }

    /// <summary>分批处理，降低一次性刷新导致的卡顿；返回已处理条数。</summary>
    public static int ApplyGroupingRange(
        IList<Message> messages,
        bool isGroupChat,
        int start,
        int count,
        bool notify = true,
        bool finalizeDayDividers = false)
    {
        // Returns the index to resume from. On empty input or a start past the end it returns
        // Count, so a chunked caller stops. For 250 messages in chunks of 100, calls return 100,
        // 200, then 250.
        if (messages.Count == 0 || count <= 0 || start >= messages.Count)
            return messages.Count;

        var end = System.Math.Min(messages.Count, start + count);
        for (var i = start; i < end; i++)
            ApplyGroupingAt(messages, i, isGroupChat, notify);

        // Finalizing the dividers covers the whole list, not only this chunk.
        if (finalizeDayDividers)
            ApplyDayDividers(messages, notify);

        return end;
    }

    /// <summary>前插消息后，处理首尾相邻边界（要求已按时间排序）。</summary>
    public static void ApplyGroupingAfterPrepend(
        IList<Message> messages,
        bool isGroupChat,
        int prependedCount,
        bool notify = true)
    {
        if (messages.Count == 0 || prependedCount <= 0)
            return;

        // The first old message sits at index prependedCount and has gained a new predecessor. For
        // example, prepending 20 recomputes grouping for indices 0 to 21 and dividers for 0 to 20.
        var clusterEnd = System.Math.Min(messages.Count - 1, prependedCount + 1);
        for (var i = 0; i <= clusterEnd; i++)
            ApplyGroupingAt(messages, i, isGroupChat, notify);

        ApplyDayDividersRange(messages, 0, prependedCount + 1, notify);
    }

    public static void ApplyGroupingTail(
        IList<Message> messages,
        bool isGroupChat,
        int tailCount = 3,
        bool notify = true)
    {
        if (messages.Count == 0)
            return;

        // One message before the tail is included because its next neighbour may be new. With 10
        // messages and tailCount 3, indices 6 to 9 are recomputed.
        var start = System.Math.Max(0, messages.Count - tailCount - 1);
        for (var i = start; i < messages.Count; i++)
            ApplyGroupingAt(messages, i, isGroupChat, notify);

        ApplyDayDividersRange(messages, start, messages.Count, notify);
    }

    /// <summary>仅在每日首条消息上间隔时间戳（与 Web ChatWindow 一致）。</summary>
    public static void ApplyDayDividers(IList<Message> messages, bool notify = true)
    {
        ApplyDayDividersRange(messages, 0, messages.Count, notify);
    }

    private static void ApplyDayDividersRange(
        IList<Message> messages,
        int start,
        int endExclusive,
        bool notify)
    {
        if (messages.Count == 0 || start >= messages.Count)
            return;

        // An end below start gives an empty range.
        var end = System.Math.Min(messages.Count, System.Math.Max(start, endExclusive));
        for (var i = start; i < end; i++)
        {
            var showDivider = false;
            string? text = null;
            // Index 0 never shows a divider. A divider needs both timestamps to be positive and on
            // different local days.
            if (i > 0)
            {
                var prevMs = messages[i - 1].DateMs;
                var curMs = messages[i].DateMs;
                if (prevMs > 0 && curMs > 0 && ChatTimeDividerHelper.IsDifferentLocalDay(prevMs, curMs))
                {
                    showDivider = true;
                    text = ChatTimeDividerHelper.Format(curMs);
                }
            }

            messages[i].SetDayDivider(showDivider, text, notify);
        }
    }

    /// <summary>
    /// Only reformats the text of messages already showing a divider. It never changes which
    /// messages show one.
    /// </summary>
    public static void RefreshDayDividerTexts(IList<Message> messages)
    {
        for (var i = 0; i < messages.Count; i++)
        {
            var m = messages[i];
            if (m.ShowDayDivider && m.DateMs > 0)
                m.DayDividerText = ChatTimeDividerHelper.Format(m.DateMs);
        }
    }

    private static void ApplyGroupingAt(
        IList<Message> messages,
        int index,
        bool isGroupChat,
        bool notify)
    {
        var current = messages[index];
        var hasPrev = index > 0 && BelongsToSameBlock(messages[index - 1], current, isGroupChat);
        var hasNext = index < messages.Count - 1 && BelongsToSameBlock(current, messages[index + 1], isGroupChat);

        // A bubble joined only to its predecessor falls to the default arm and becomes Last.
        var group = (hasPrev, hasNext) switch
        {
            (false, false) => BubbleGroup.Single,
            (false, true) => BubbleGroup.First,
            (true, true) => BubbleGroup.Middle,
            _ => BubbleGroup.Last,
        };

        // 簇首气泡带昵称
        var showNickname = isGroupChat
            && current.Type == 1
            && current.UsesGroupLayout
            && group is BubbleGroup.Single or BubbleGroup.First;

        current.SetBubbleLayout(group, showNickname, notify);
    }

    private static bool BelongsToSameBlock(Message previous, Message current, bool isGroupChat)
    {
        // A day change splits a block only when both timestamps are known. For Type 1 in a group
        // chat, the Username must also match, ignoring case.
        if (previous.DateMs > 0 && current.DateMs > 0
            && ChatTimeDividerHelper.IsDifferentLocalDay(previous.DateMs, current.DateMs))
            return false;

        if (previous.Type != current.Type)
            return false;

        if (isGroupChat && current.Type == 1)
            return string.Equals(previous.Username, current.Username, System.StringComparison.OrdinalIgnoreCase);

        return true;
    }
}
