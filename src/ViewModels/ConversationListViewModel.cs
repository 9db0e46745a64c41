using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using PigeonChat.LocalDb;
using PigeonChat.MobileTcp;
using PigeonChat.Models;
using PigeonChat.Services;

namespace PigeonChat.ViewModels;

/// <summary>
/// 主窗口「消息」页的会话列表（对齐 Android ConversationFragment）：置顶在前，再按时间倒序。
/// Rows are updated in place and moved with ObservableCollection.Move rather than rebuilt, so the
/// list's selection and loaded avatars survive a refresh. Persistence goes through LocalDbService,
/// ImConversationActionService and ImChatMuteService for the logged-in account.
/// </summary>
public sealed class ConversationListViewModel : ViewModelBase
{
    public ObservableCollection<ConversationItem> Items { get; } = new();

    /// <summary>
    /// Reloads the rows from the local store. runBootstrap first fills rows missing for stored
    /// messages and repairs stale previews (LocalDbService.LoadConversations).
    /// </summary>
    public void Reload(bool runBootstrap = false) =>
        ApplyRecords(LocalDbService.LoadConversations(MobileTcpDebugLoginSettings.LoginUserId, runBootstrap));

    /// <summary>Reload with the store read off the UI thread; the rows are applied on the caller's context.</summary>
    public async Task ReloadAsync(bool runBootstrap = false)
    {
        var accountUid = MobileTcpDebugLoginSettings.LoginUserId;
        var records = await Task.Run(() => LocalDbService.LoadConversations(accountUid, runBootstrap))
            .ConfigureAwait(true);
        ApplyRecords(records);
    }

    /// <summary>Ids compare as the same number ("123" = "0123"); the first matching row wins.</summary>
    public ConversationItem? GetByDataId(string? dataId) =>
        Items.FirstOrDefault(item => PeerSessionIdHelper.Equals(item.DataId, dataId));

    /// <summary>
    /// Repaints the presence dot (ImPresenceService) of the rows of uid, or of every row when uid
    /// is null, as after a roster seed, which raises no LiveStatusChanged.
    /// </summary>
    public void RefreshPresence(string? uid = null)
    {
        foreach (var item in Items.Where(item => uid == null || PeerSessionIdHelper.Equals(item.DataId, uid)))
        {
            item.StatusColor = ImPresenceService.GetStatusBrush(item.DataId, item.IsFriendChat);
        }
    }

    /// <summary>
    /// 入站消息（实时或历史批次）：该会话行已在列表时原地更新标题、预览、时间、未读与「@我」，再移到按序位置。
    /// A dateMs older than the row's keeps the row's newer preview and time (a history batch may
    /// carry earlier messages than the one shown); the title and the stored unread count still
    /// apply. isAtMe marks a new mention; an earlier one stays until the unread is cleared (for an
    /// open chat the caller clears it with ClearUnreadInPlace). Returns false when no row of this
    /// alarm type and id is in the list.
    /// </summary>
    public bool ApplyInboundBump(
        string dataId,
        int alarmType,
        string title,
        string previewContent,
        long dateMs,
        int unreadCount,
        bool isAtMe = false)
    {
        var item = Find(alarmType, dataId);
        if (item == null)
        {
            return false;
        }

        ApplyLatest(item, title, previewContent, dateMs);
        item.MsgNum = Math.Max(0, unreadCount);
        // 「有人@我」在未读清零前保持：a later message that does not mention me keeps the flag.
        item.IsAtMe = item.MsgNum > 0 && (isAtMe || item.IsAtMe);
        PlaceInOrder(item);
        return true;
    }

    /// <summary>
    /// 不改未读的置顶刷新（本端发出消息后，或 ApplyInboundBump 按类型找不到行时）：更新标题、预览、时间并移到按序位置。
    /// Single chats 4 and 8 are the same peer: when only the other single-chat row is listed (a
    /// stranger chat that became a friend chat, or back), that row takes the new alarm type.
    /// Returns false when the conversation is not in the list.
    /// </summary>
    public bool EnsureBumpToTop(string dataId, int alarmType, string title, string previewContent, long dateMs)
    {
        var item = Find(alarmType, dataId);
        if (item == null && alarmType is BusinessType.ChatMsg or BusinessType.ChatStranger)
        {
            item = Find(alarmType == BusinessType.ChatMsg ? BusinessType.ChatStranger : BusinessType.ChatMsg, dataId);
            if (item != null)
            {
                item.AlarmType = alarmType;
            }
        }

        if (item == null)
        {
            return false;
        }

        ApplyLatest(item, title, previewContent, dateMs);
        PlaceInOrder(item);
        return true;
    }

    /// <summary>
    /// 标为已读（会话正在查看，或列表菜单「标为已读」）：清掉该行未读与「@我」并写入本地库，不重排。
    /// A row without unread touches nothing; rows that are not chats (the new-friends reminder)
    /// are cleared on screen only.
    /// </summary>
    public void ClearUnreadInPlace(ConversationItem item)
    {
        if (item.MsgNum <= 0 && !item.IsAtMe)
        {
            return;
        }

        item.MsgNum = 0;
        item.IsAtMe = false;
        ImConversationActionService.SetReadOrUnread(item.AlarmType, item.DataId, true);
    }

    /// <summary>置顶 / 取消置顶（存库后行移到按序位置）。Returns false for rows that cannot be pinned (not a chat).</summary>
    public bool SetPinned(ConversationItem item, bool pinned)
    {
        if (!ImConversationActionService.SetAlwaysTop(item.AlarmType, item.DataId, pinned))
        {
            return false;
        }

        item.IsPinned = pinned;
        PlaceInOrder(item);
        return true;
    }

    /// <summary>
    /// 免打扰 / 取消免打扰：本地偏好立即生效，群聊另同步到服务器（ImChatMuteService）。Non-chat rows are
    /// left as they are.
    /// </summary>
    public async Task SetMutedAsync(ConversationItem item, bool muted)
    {
        if (!ImConversationActionService.IsChatAlarmType(item.AlarmType))
        {
            return;
        }

        await ImChatMuteService.SetMutedAsync(item.DataId, muted, item.AlarmType == BusinessType.Group)
            .ConfigureAwait(true);
        item.RefreshMuteState();
    }

    /// <summary>
    /// 删除会话：本地会话行、消息与草稿（ImConversationActionService.DeleteConversationAsync），
    /// includeOtherSide 时另通知对方（单聊）。The row leaves the list once the local delete is done,
    /// even when the notice to the other side failed (Ok with an error message).
    /// </summary>
    public async Task<(bool Ok, string? ErrorMessage)> DeleteAsync(
        ConversationItem item,
        bool includeOtherSide = false,
        string? senderNickName = null)
    {
        var result = await ImConversationActionService.DeleteConversationAsync(
                item.AlarmType,
                item.DataId,
                includeOtherSide ? 1 : 0,
                senderNickName)
            .ConfigureAwait(true);
        if (result.Ok)
        {
            Items.Remove(item);
        }

        return result;
    }

    /// <summary>
    /// 保存会话输入框草稿（文本 + 图片）并更新该行的草稿预览。A non-empty draft for a conversation not
    /// in the list makes a row in the store, so the list is reloaded to show it.
    /// </summary>
    public void SaveDraft(int alarmType, string dataId, string? draftContent, IReadOnlyList<string>? imagePaths)
    {
        LocalDbService.TrySaveComposeDraft(alarmType, dataId, draftContent, imagePaths);
        var preview = ChatComposeDraftRecord.FormatListPreview(draftContent, imagePaths?.Count ?? 0);
        var item = Find(alarmType, dataId);
        if (item != null)
        {
            item.ComposeDraft = preview;
        }
        else if (preview != null)
        {
            Reload();
        }
    }

    private ConversationItem? Find(int alarmType, string? dataId) =>
        Items.FirstOrDefault(item => item.AlarmType == alarmType && PeerSessionIdHelper.Equals(item.DataId, dataId));

    private static void ApplyLatest(ConversationItem item, string? title, string? previewContent, long dateMs)
    {
        if (!string.IsNullOrWhiteSpace(title))
        {
            item.Name = title;
        }

        if (dateMs >= item.DateMs)
        {
            item.Sign = previewContent ?? string.Empty;
            item.DateMs = dateMs;
        }
    }

    /// <summary>
    /// Moves the row to the first slot it ranks ahead of or level with, so a bumped row goes above
    /// rows of the same time; the other rows keep their order.
    /// </summary>
    private void PlaceInOrder(ConversationItem item)
    {
        var from = Items.IndexOf(item);
        if (from < 0)
        {
            return;
        }

        var to = 0;
        for (var i = 0; i < Items.Count; i++)
        {
            var other = Items[i];
            if (ReferenceEquals(other, item))
            {
                continue;
            }

            if (!RanksBefore(other, item))
            {
                break;
            }

            to++;
        }

        if (to != from)
        {
            Items.Move(from, to);
        }
    }

    /// <summary>排序规则：置顶在前，再按时间倒序。</summary>
    private static bool RanksBefore(ConversationItem a, ConversationItem b) =>
        a.IsPinned != b.IsPinned ? a.IsPinned : a.DateMs > b.DateMs;

    /// <summary>
    /// Makes Items match the records in order: rows of the same alarm type and id are reused and
    /// updated, new ones are created, the rest removed.
    /// </summary>
    private void ApplyRecords(IReadOnlyList<ConversationListRecord> records)
    {
        var existing = new Dictionary<string, ConversationItem>(StringComparer.Ordinal);
        foreach (var item in Items)
        {
            existing.TryAdd(Key(item.AlarmType, item.DataId), item);
        }

        // The store orders by pin and time already; the stable sort only fixes rows that id
        // normalization merged out of place.
        var ordered = records
            .Where(record => !string.IsNullOrWhiteSpace(record.DataId))
            .OrderByDescending(record => record.IsAlwaysTop)
            .ThenByDescending(record => record.DateMs)
            .ToList();
        var wanted = new List<ConversationItem>(ordered.Count);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var record in ordered)
        {
            var key = Key(record.AlarmType, record.DataId);
            if (!seen.Add(key))
            {
                continue;
            }

            if (!existing.TryGetValue(key, out var item))
            {
                item = new ConversationItem { AlarmType = record.AlarmType, DataId = record.DataId };
            }
            else
            {
                item.RefreshMuteState();
                item.RefreshAutoClearLabel();
            }

            Fill(item, record);
            wanted.Add(item);
        }

        var keep = new HashSet<ConversationItem>(wanted);
        for (var i = Items.Count - 1; i >= 0; i--)
        {
            if (!keep.Contains(Items[i]))
            {
                Items.RemoveAt(i);
            }
        }

        for (var i = 0; i < wanted.Count; i++)
        {
            if (i < Items.Count && ReferenceEquals(Items[i], wanted[i]))
            {
                continue;
            }

            // Rows before i are in place already, so a listed row is found after i.
            var at = Items.IndexOf(wanted[i]);
            if (at < 0)
            {
                Items.Insert(i, wanted[i]);
            }
            else
            {
                Items.Move(at, i);
            }
        }
    }

    private static string Key(int alarmType, string? dataId) =>
        alarmType + "|" + PeerSessionIdHelper.Canonicalize(dataId);

    private static void Fill(ConversationItem item, ConversationListRecord record)
    {
        item.DataId = record.DataId;
        item.Name = string.IsNullOrWhiteSpace(record.Title) ? record.DataId : record.Title;
        item.Sign = record.PreviewContent;
        item.DateMs = record.DateMs;
        item.MsgNum = record.UnreadCount;
        item.IsPinned = record.IsAlwaysTop;
        item.IsAtMe = record.IsAtMe;
        item.StatusColor = ImPresenceService.GetStatusBrush(item.DataId, item.IsFriendChat);
        item.ComposeDraft = ChatComposeDraftRecord.FormatListPreview(
            record.ComposeDraftContent,
            ChatComposeDraftRecord.CountImagePathsRaw(record.ComposeDraftImages));

        // The avatar is (re)loaded for a new row or a changed file name; a loaded one is kept.
        if (item.Avatar != null && string.Equals(item.AvatarFileName, record.AvatarFileName, StringComparison.Ordinal))
        {
            return;
        }

        item.AvatarFileName = record.AvatarFileName;
        LoadAvatar(item);
    }

    private static void LoadAvatar(ConversationItem item)
    {
        // Without a running WPF Application there is no dispatcher, so no avatar is loaded.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null)
        {
            return;
        }

        if (item.AlarmType == BusinessType.Group)
        {
            ImAvatarUiHelper.AssignGroupAvatar(item, item.DataId, item.AvatarFileName ?? string.Empty, item.Name, dispatcher);
        }
        else
        {
            ImAvatarUiHelper.AssignUserAvatar(item, item.DataId, item.AvatarFileName ?? string.Empty, item.Name, dispatcher);
        }
    }
}
