/*
 * Rewrites each conversation-list row's id into one stored form and folds rows that then name the
 * same conversation into a single row. NormalizeRecords walks the rows once, gets each id from
 * NormalizeId according to the row's business type, and keys a dictionary on the type plus the
 * canonical id. Copy builds every changed or merged row as a new record, so the records passed in
 * are never modified, and the output keeps the order in which each conversation first appears.
 */
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using PigeonChat.LocalDb;

namespace PigeonChat.Services;

/// <summary>
/// 会话列表 id 归一：单聊 id 按 PeerSessionIdHelper 规范化，群 id 取群表中保存的写法；
/// 「123」与「0123」两行属于同一会话时合并为一行（保留最新一条的预览，未读相加）。
/// </summary>
public static class ConversationIdNormalizer
{
    public static IReadOnlyList<ConversationListRecord> NormalizeRecords(
        IReadOnlyList<ConversationListRecord> records,
        string accountUid,
        SqliteConnection connection)
    {
        // result holds one row per conversation in first-seen order; indexByKey maps a key to that
        // row's slot, so a later duplicate updates the slot instead of appending.
        var result = new List<ConversationListRecord>(records.Count);
        var indexByKey = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var record in records)
        {
            var id = NormalizeId(record, accountUid, connection);
            // When the id did not change, the original record instance goes into the result;
            // otherwise a copy carries the new id with the same flags and count.
            var normalized = id == record.DataId ? record : Copy(record, id, record.UnreadCount, record.IsAlwaysTop, record.IsAtMe);
            // The key includes AlarmType, so a group and a one-to-one chat whose ids canonicalize
            // alike stay as separate rows. Group ids from the table are canonicalized here too
            // before they are compared.
            var key = record.AlarmType + "|" + PeerSessionIdHelper.Canonicalize(id);
            if (!indexByKey.TryGetValue(key, out var index))
            {
                indexByKey[key] = result.Count;
                result.Add(normalized);
                continue;
            }

            var kept = result[index];
            // On equal DateMs the row already kept wins. For example, kept (DateMs 100, unread 2)
            // and a new row (DateMs 200, unread 3, at-me) give the new row's preview and id with
            // unread 5 and at-me true.
            var newer = normalized.DateMs > kept.DateMs ? normalized : kept;
            result[index] = Copy(
                newer,
                newer.DataId,
                kept.UnreadCount + normalized.UnreadCount,
                kept.IsAlwaysTop || normalized.IsAlwaysTop,
                kept.IsAtMe || normalized.IsAtMe);
        }

        return result;
    }

    private static string NormalizeId(ConversationListRecord record, string accountUid, SqliteConnection connection)
    {
        // Blank or whitespace ids come back unchanged and never reach the database lookup.
        if (string.IsNullOrWhiteSpace(record.DataId))
            return record.DataId;

        if (record.AlarmType == BusinessType.Group)
            return GroupRepository.ResolveStoredGroupId(connection, accountUid, record.DataId) ?? record.DataId.Trim();

        if (record.AlarmType == BusinessType.ChatMsg || record.AlarmType == BusinessType.ChatStranger)
            return PeerSessionIdHelper.Canonicalize(record.DataId);

        // Every other business type keeps its id exactly as given.
        return record.DataId;
    }

    /// <summary>
    /// Every field except the three passed in comes from source, so a field added to
    /// ConversationListRecord must also be copied here or it is lost on renamed or merged rows.
    /// </summary>
    private static ConversationListRecord Copy(
        ConversationListRecord source,
        string dataId,
        int unreadCount,
        bool isAlwaysTop,
        bool isAtMe) =>
        new()
        {
            AlarmType = source.AlarmType,
            DataId = dataId,
            Title = source.Title,
            PreviewContent = source.PreviewContent,
            DateMs = source.DateMs,
            UnreadCount = unreadCount,
            FingerPrint = source.FingerPrint,
            AvatarFileName = source.AvatarFileName,
            IsAlwaysTop = isAlwaysTop,
            IsAtMe = isAtMe,
            ComposeDraftContent = source.ComposeDraftContent,
            ComposeDraftImages = source.ComposeDraftImages
        };
}
