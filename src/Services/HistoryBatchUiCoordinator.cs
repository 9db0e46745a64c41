/*
 * Debounces the UI refresh after history batches are stored. OnBatchApplied drops batches when the
 * debug-login setting is off or nothing visible changed. It queues Merge on the host dispatcher,
 * which folds each batch into one pending stats object and restarts a 300 ms timer. When the timer
 * fires, or FlushImmediately is called, Flush takes the pending stats. If the list is already
 * loaded it bumps only the touched rows; otherwise it reloads the list and the open conversation.
 */
using System.Collections.Generic;
using System.Windows.Threading;
using PigeonChat.LocalDb;
using PigeonChat.Models;
using PigeonChat.MobileTcp;

namespace PigeonChat.Services;

/// <summary>合并短时间内的历史批量入库 UI 刷新，避免每条聚合消息都重绘会话列表与消息区。</summary>
public sealed class HistoryBatchUiCoordinator
{
    private readonly IHistoryBatchUiHost _host;
    private DispatcherTimer? _timer;
    /// <summary>
    /// The first merged batch object becomes the pending value, and later batches are added into
    /// that same object.
    /// </summary>
    private HistoryMessageBatchStats? _pending;

    public HistoryBatchUiCoordinator(IHistoryBatchUiHost host)
    {
        _host = host;
    }

    public void OnBatchApplied(HistoryMessageBatchStats stats)
    {
        if (!MobileTcpDebugLoginSettings.Enabled || !HasUiDelta(stats))
        {
            return;
        }

        // Merge runs through the host dispatcher, so the pending stats and the DispatcherTimer are
        // used from that dispatcher's thread.
        _host.Dispatcher.BeginInvoke(() => Merge(stats));
    }

    /// <summary>
    /// Passing false still lets an already loaded list get its bumps, but skips the full reload
    /// when it is not loaded.
    /// </summary>
    public void FlushImmediately(bool forceReloadEmpty = true) => Flush(forceReloadEmpty);

    /// <summary>
    /// A batch counts as a change if any counter is positive or either session list is non-empty.
    /// </summary>
    public static bool HasUiDelta(HistoryMessageBatchStats stats) =>
        stats.InsertedMessages > 0
        || stats.InsertedGroupMessages > 0
        || stats.UpsertedAlarms > 0
        || stats.UpsertedGroupAlarms > 0
        || stats.ClearedSessions.Count > 0
        || stats.TouchedSessions.Count > 0;

    private void Merge(HistoryMessageBatchStats stats)
    {
        if (_pending == null)
        {
            _pending = stats;
        }
        else
        {
            Accumulate(_pending, stats);
        }

        _timer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        // Removing the handler before adding it keeps exactly one subscription, however many
        // batches arrive.
        _timer.Tick -= OnTimerTick;
        _timer.Tick += OnTimerTick;
        // Stop then Start restarts the countdown. Batches arriving less than 300 ms apart keep
        // pushing the refresh back until a 300 ms quiet gap.
        _timer.Stop();
        _timer.Start();
    }

    private void OnTimerTick(object? sender, EventArgs e)
    {
        _timer?.Stop();
        Flush(true);
    }

    private void Flush(bool forceReloadEmpty)
    {
        _timer?.Stop();
        // Pending is detached first, so batches merged later start a fresh set instead of being
        // lost in this one.
        var pending = _pending;
        _pending = null;

        // When the database key is not initialized, the detached stats are dropped rather than
        // kept for later.
        if (pending == null || !HasUiDelta(pending) || !DatabaseKeyManager.IsInitialized)
        {
            return;
        }

        if (_host.IsActivePagerLoaded)
        {
            ApplyTouchedBumps(pending);
            return;
        }

        // 启动/切账号第一波入库往往尚未落券：此时不能因「当前会话无消息摘要」就删掉已绑定的会话列表，
        // 否则会话可能只剩一条（如「新的朋友」），100 条消息到位后也无法补满列表。
        if (!forceReloadEmpty)
        {
            return;
        }

        // The full path refreshes the list around the active id. It then reloads the selected
        // conversation's messages if it is active or the pending switch target; otherwise it opens
        // the selected or default conversation.
        var activeId = _host.Session.ActiveDataId;
        _host.RefreshMessageConversationList(activeId);

        var selected = _host.ResolveSelectedOrActiveConversation();
        if (selected != null
            && (_host.Session.IsActiveConversation(selected)
                || _host.Session.MatchesSwitchTarget(selected.DataId, selected.IsSingleChat)))
        {
            _host.ReloadOpenConversationMessages(selected, true);
        }
        else
        {
            _host.TryOpenSelectedOrDefaultConversationNow();
        }
    }

    /// <summary>已绑定会话列表：仅对 ConversationTouched 中的会话置顶/刷新，不整表重排。</summary>
    private void ApplyTouchedBumps(HistoryMessageBatchStats stats)
    {
        var activeId = _host.Session.ActiveDataId;

        // 搜索/筛选结果中不能 splice 主列表，只重排搜索集合，避免主列表被搜索词子集污染。
        if (stats.TouchedSessions.Count == 0 || _host.IsConversationSearchActive())
        {
            _host.RefreshConversationListOrderSilent(activeId);
            return;
        }

        // needsReorder wins over needsRebind. One row that could be neither bumped in place nor
        // moved to top forces a silent reorder of the whole list.
        var needsRebind = false;
        var needsReorder = false;
        foreach (var touched in stats.TouchedSessions)
        {
            if (string.IsNullOrWhiteSpace(touched.SessionId))
            {
                continue;
            }

            var isActiveSession = PeerSessionIdHelper.Equals(activeId, touched.SessionId);

            var inPlace = _host.Conversations.ApplyInboundBump(
                touched.SessionId,
                touched.AlarmType,
                touched.Title,
                touched.Preview,
                touched.DateMs,
                touched.UnreadCount,
                false);

            if (inPlace)
            {
                needsRebind = true;
            }
            else if (_host.Conversations.EnsureBumpToTop(
                         touched.SessionId,
                         touched.AlarmType,
                         touched.Title,
                         touched.Preview,
                         touched.DateMs))
            {
                needsRebind = true;
            }
            else
            {
                needsReorder = true;
                continue;
            }

            // Only a row that was bumped gets this. The active session's row has its unread count
            // cleared in place.
            if (isActiveSession)
            {
                var active = _host.Conversations.GetByDataId(touched.SessionId);
                if (active != null)
                {
                    _host.Conversations.ClearUnreadInPlace(active);
                }
            }
        }

        if (needsReorder)
        {
            _host.RefreshConversationListOrderSilent(activeId);
        }
        else if (needsRebind)
        {
            _host.EnsureMessageConversationListBound();
            _host.RestoreConversationSelectionSilent(activeId);
        }
        else
        {
            // Reached when every touched entry had a blank session id.
            _host.RefreshConversationListOrderSilent(activeId);
        }
    }

    private static void Accumulate(HistoryMessageBatchStats target, HistoryMessageBatchStats delta)
    {
        target.InsertedMessages += delta.InsertedMessages;
        target.InsertedGroupMessages += delta.InsertedGroupMessages;
        target.UpsertedAlarms += delta.UpsertedAlarms;
        target.UpsertedGroupAlarms += delta.UpsertedGroupAlarms;
        // Cleared sessions are appended as they come, without removing duplicates.
        target.ClearedSessions.AddRange(delta.ClearedSessions);
        MergeTouchedSessions(target.TouchedSessions, delta.TouchedSessions);
    }

    private static void MergeTouchedSessions(List<HistoryTouchedSession> target, List<HistoryTouchedSession> delta)
    {
        if (delta.Count == 0)
        {
            return;
        }

        // Entries are keyed by alarm type plus session id. Example: target holds "1|a" dated 100.
        // A delta "1|a" dated 90 is ignored, one dated 100 or 120 replaces it at the same index,
        // and "2|a" is appended.
        var keyOrder = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var i = 0; i < target.Count; i++)
        {
            keyOrder[$"{target[i].AlarmType}|{target[i].SessionId}"] = i;
        }

        foreach (var item in delta)
        {
            var key = $"{item.AlarmType}|{item.SessionId}";
            if (keyOrder.TryGetValue(key, out var index))
            {
                if (item.DateMs >= target[index].DateMs)
                {
                    target[index] = item;
                }
            }
            else
            {
                keyOrder[key] = target.Count;
                target.Add(item);
            }
        }
    }
}
