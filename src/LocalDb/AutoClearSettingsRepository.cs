/*
 * Reads and writes per-conversation auto-clear settings in the auto_clear_settings table over a
 * connection the caller opens and owns. UpsertSetting first looks up an existing row through
 * TryGetRowId, then chooses between UPDATE and INSERT. GetTimeRange reads a single conversation's
 * setting, and QueryAllTimeRanges loads every conversation's setting for one account in one pass.
 * Blank account or conversation UIDs turn writes into no-ops and make reads return 0 or an empty
 * map.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Data;

namespace PigeonChat.LocalDb
{
    /// <summary>
    /// 消息自动清理配置仓储（表 auto_clear_settings）。
    /// 列与 Android <c>auto_clear_settings</c> v43 对齐。
    /// @see vchart DatabaseManager.CREATE_AUTO_CLEAR_SETTINGS
    /// </summary>
    public static class AutoClearSettingsRepository
    {
        /// <summary>
        /// 写入或覆盖会话的自动清理时间范围（UPSERT）。
        /// @see vchart DatabaseManager.updateAutoClearSettings
        /// timeRange 值范围：0=一直保留 1=1天 2=3天 3=7天
        /// </summary>
        public static void UpsertSetting(
            SqliteConnection connection,
            string accountUid,
            string conversationUid,
            int conversationType,
            int timeRange,
            long startTimeMs,
            long lastTimeMs)
        {
            // With a blank account or conversation UID the call returns silently, so nothing is
            // written and no error is raised.
            if (string.IsNullOrWhiteSpace(accountUid) || string.IsNullOrWhiteSpace(conversationUid))
                return;

            // The upsert works in two steps, a lookup and then a write, rather than one statement.
            // The table has no unique constraint on account plus conversation that an ON CONFLICT
            // clause could use.
            var existingId = TryGetRowId(connection, accountUid, conversationUid);
            if (existingId != null)
            {
                using var updateCmd = connection.CreateCommand();
                // _update_time is set explicitly here because the column DEFAULT only applies on
                // INSERT. Without it, an updated row would keep its creation time and rank wrongly
                // in GetTimeRange's ORDER BY.
                updateCmd.CommandText =
                    "UPDATE auto_clear_settings\r\n" +
                    "SET conversation_type = $convType,\r\n" +
                    "    start_time = $startTime,\r\n" +
                    "    last_time = $lastTime,\r\n" +
                    "    time_range = $timeRange,\r\n" +
                    "    _update_time = datetime('now', 'localtime')\r\n" +
                    "WHERE _id = $id";
                updateCmd.Parameters.AddWithValue("$convType", conversationType);
                updateCmd.Parameters.AddWithValue("$startTime", startTimeMs);
                updateCmd.Parameters.AddWithValue("$lastTime", lastTimeMs);
                updateCmd.Parameters.AddWithValue("$timeRange", timeRange);
                updateCmd.Parameters.AddWithValue("$id", existingId.Value);
                updateCmd.ExecuteNonQuery();
            }
            else
            {
                // The INSERT leaves out _id and _update_time, so AUTOINCREMENT and the localtime
                // DEFAULT fill them.
                using var insertCmd = connection.CreateCommand();
                insertCmd.CommandText =
                    "INSERT INTO auto_clear_settings (\r\n" +
                    "    _acount_uid, _uid, conversation_type, start_time, last_time, time_range\r\n" +
                    ") VALUES (\r\n" +
                    "    $accountUid, $uid, $convType, $startTime, $lastTime, $timeRange\r\n" +
                    ")";
                insertCmd.Parameters.AddWithValue("$accountUid", accountUid);
                insertCmd.Parameters.AddWithValue("$uid", conversationUid);
                insertCmd.Parameters.AddWithValue("$convType", conversationType);
                insertCmd.Parameters.AddWithValue("$startTime", startTimeMs);
                insertCmd.Parameters.AddWithValue("$lastTime", lastTimeMs);
                insertCmd.Parameters.AddWithValue("$timeRange", timeRange);
                insertCmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// 查询指定会话的自动清理范围值。
        /// @see vchart DatabaseManager.getAutoClearDateRange
        /// 返回 0=一直保留 1=1天 2=3天 3=7天；无记录返回 0。
        /// </summary>
        public static int GetTimeRange(SqliteConnection connection, string accountUid, string conversationUid)
        {
            if (string.IsNullOrWhiteSpace(accountUid) || string.IsNullOrWhiteSpace(conversationUid))
                return 0;

            using var cmd = connection.CreateCommand();
            // If several rows exist for the same account and conversation, the one updated most
            // recently wins.
            cmd.CommandText =
                "SELECT time_range FROM auto_clear_settings\r\n" +
                "WHERE _acount_uid = $accountUid AND _uid = $uid\r\n" +
                "ORDER BY _update_time DESC\r\n" +
                "LIMIT 1";
            cmd.Parameters.AddWithValue("$accountUid", accountUid);
            cmd.Parameters.AddWithValue("$uid", conversationUid);

            var scalar = cmd.ExecuteScalar();
            // "No row" and "NULL time_range" both map to 0, the same value a stored 0 gives, so
            // callers cannot tell them apart.
            if (scalar == null || scalar == DBNull.Value)
                return 0;

            // SQLite returns integers as Int64, so the value goes through Convert.ToInt32 instead
            // of a direct cast.
            return Convert.ToInt32(scalar);
        }

        /// <summary>
        /// 批量查询当前账号下所有已设置自动清理的会话 UID → time_range 映射，避免逐条查库。
        /// </summary>
        public static Dictionary<string, int> QueryAllTimeRanges(
            SqliteConnection connection, string accountUid)
        {
            // Keys compare ordinally, so UIDs that differ only in case stay separate entries.
            var result = new Dictionary<string, int>(StringComparer.Ordinal);
            if (string.IsNullOrWhiteSpace(accountUid))
                return result;

            using var cmd = connection.CreateCommand();
            cmd.CommandText =
                "SELECT _uid, time_range FROM auto_clear_settings\r\n" +
                "WHERE _acount_uid = $accountUid";
            cmd.Parameters.AddWithValue("$accountUid", accountUid);

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // Rows with a NULL or blank _uid are skipped, because they could not be matched to
                // a conversation anyway.
                if (reader.IsDBNull(0)) continue;
                var uid = reader.GetString(0);
                if (string.IsNullOrWhiteSpace(uid)) continue;
                // A NULL time_range is read as 0, matching GetTimeRange.
                var range = reader.IsDBNull(1) ? 0 : reader.GetInt32(1);
                // Assigning through the indexer instead of Add means a duplicate _uid overwrites
                // the earlier value instead of throwing. With no ORDER BY, which duplicate
                // survives depends on SQLite's row order.
                result[uid] = range;
            }
            return result;
        }

        // ──────────────────── 内部辅助 ────────────────────

        private static long? TryGetRowId(
            SqliteConnection connection, string accountUid, string conversationUid)
        {
            using var cmd = connection.CreateCommand();
            cmd.CommandText =
                "SELECT _id FROM auto_clear_settings\r\n" +
                "WHERE _acount_uid = $accountUid AND _uid = $uid\r\n" +
                "LIMIT 1";
            cmd.Parameters.AddWithValue("$accountUid", accountUid);
            cmd.Parameters.AddWithValue("$uid", conversationUid);
            var scalar = cmd.ExecuteScalar();
            if (scalar == null || scalar == DBNull.Value)
                return null;
            // Converted to long because _id is an INTEGER PRIMARY KEY, which SQLite stores as a
            // 64-bit rowid.
            return Convert.ToInt64(scalar);
        }
    }
}
