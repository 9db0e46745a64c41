/*
 * Supplies the SQLite DDL text for a per-account local chat database, as constants and small
 * builders, and runs no SQL itself. The auxiliary tables have fixed names and are returned
 * together by GetCreateAllStaticTablesSql. The message table instead gets its name from the
 * account UID, and GetCreateUnifiedChatTableSql and GetCreateUnifiedChatIndexSql both derive it
 * through GetUnifiedChatTableName. That keeps a table and its indexes pointing at the same name.
 * Every statement uses IF NOT EXISTS, so callers can re-run them on each open without first
 * checking what already exists.
 */
using System.Collections.Generic;

namespace PigeonChat.LocalDb
{
    /// <summary>
    /// 与 Android <c>pf_im.db</c> 保持一致的辅助表 DDL（不含 WAL/PRAGMA、群缓存二期表）。
    /// 消息表改为按账号分表：<c>unified_chat_msg_{账号UID}</c>。
    /// </summary>
    public static class AndroidDbSchema
    {
        /// <summary>与 Android <c>DatabaseManager.DB_VERSION</c> 对齐。</summary>
        public const int DbVersion = 43;

        /// <summary>基础表名（兼容常量，实际表名由 <see cref="GetUnifiedChatTableName"/> 动态生成）。</summary>
        public const string UnifiedChatTableBase = "unified_chat_msg";

        /// <summary>
        /// Table names are kept as separate constants because the CREATE statements below splice
        /// them in, so a rename here changes the DDL too.
        /// </summary>
        public const string TableAutoClearSettings = "auto_clear_settings";
        public const string TableGroupMemberReadCursor = "group_member_read_cursor";
        public const string TableAlarmsHistory = "alarms_history";
        public const string TableUserFriend = "user_friend";
        public const string TableUserGroup = "user_group";
        public const string TableUserFriendRequest = "user_friend_request";

        /// <summary>与 Android <c>_update_time</c> 列默认值一致。</summary>
        public const string DefaultUpdateTimeFunction =
            "(datetime('now', 'localtime'))";

        /// <summary>自动清理配置（与 Android CREATE_AUTO_CLEAR_SETTINGS 对齐）。</summary>
        public const string CreateAutoClearSettings =
            "CREATE TABLE IF NOT EXISTS "
            + TableAutoClearSettings
            + " (\n"
            + "    _id INTEGER PRIMARY KEY AUTOINCREMENT,\n"
            + "    _acount_uid TEXT,\n"
            + "    _uid TEXT,\n"
            + "    conversation_type INTEGER,\n"
            + "    start_time INTEGER,\n"
            + "    last_time INTEGER,\n"
            + "    time_range INTEGER,\n"
            + "    _update_time TIMESTAMP DEFAULT (datetime('now', 'localtime'))\n"
            + ")";

        /// <summary>
        /// Each row holds one member's read timestamp within one group for one account. All three
        /// identifying columns are NOT NULL, and the timestamp starts at 0 when an insert omits it.
        /// </summary>
        public const string CreateGroupMemberReadCursor =
            "CREATE TABLE IF NOT EXISTS "
            + TableGroupMemberReadCursor
            + " (\n"
            + "    _id INTEGER PRIMARY KEY AUTOINCREMENT,\n"
            + "    _acount_uid TEXT NOT NULL,\n"
            + "    _gid TEXT NOT NULL,\n"
            + "    _member_uid TEXT NOT NULL,\n"
            + "    _read_time_stamp INTEGER DEFAULT 0\n"
            + ")";

        /// <summary>
        /// Keyed per account by _acount_uid, like the other tables. Apart from _id and
        /// _update_time, every column is nullable with no default, so readers must accept NULL in
        /// any of them.
        /// </summary>
        public const string CreateAlarmsHistory =
            "CREATE TABLE IF NOT EXISTS "
            + TableAlarmsHistory
            + " (\n"
            + "    _id INTEGER PRIMARY KEY AUTOINCREMENT,\n"
            + "    _acount_uid TEXT,\n"
            + "    alarmType TEXT,\n"
            + "    dataId TEXT,\n"
            + "    title TEXT,\n"
            + "    alarm_content TEXT,\n"
            + "    date INTEGER,\n"
            + "    flag_num TEXT,\n"
            + "    extra_string1 TEXT,\n"
            + "    is_always_top TEXT,\n"
            + "    is_at_me TEXT,\n"
            + "    alarms_protocal TEXT,\n"
            + "    avatar_file_name TEXT,\n"
            + "    edit_draft_fingerprint TEXT,\n"
            + "    edit_draft_content TEXT,\n"
            + "    edit_draft_origin_content TEXT,\n"
            + "    compose_draft_content TEXT,\n"
            + "    compose_draft_images TEXT,\n"
            + "    _update_time TIMESTAMP default (datetime('now', 'localtime'))\n"
            + ")";

        /// <summary>
        /// 好友表（与 Android <c>user_friend</c> 一致）。
        /// @see vchart DatabaseManager.CREATE_USER_FRIEND
        /// </summary>
        public const string CreateUserFriend =
            "CREATE TABLE IF NOT EXISTS "
            + TableUserFriend
            + " (\n"
            + "    _id INTEGER PRIMARY KEY AUTOINCREMENT,\n"
            + "    _acount_uid TEXT NOT NULL,\n"
            + "    _avatar_name TEXT,\n"
            + "    whatsup TEXT,\n"
            + "    user_uid TEXT NOT NULL,\n"
            + "    nickname TEXT,\n"
            + "    user_sex TEXT,\n"
            + "    friendremark TEXT,\n"
            + "    friendmute INTEGER DEFAULT 0,\n"
            + "    is_friend INTEGER DEFAULT 0,\n"
            + "    block INTEGER DEFAULT 0,\n"
            + "    live_status INTEGER DEFAULT 0,\n"
            + "    public_key TEXT,\n"
            + "    _update_time TIMESTAMP default (datetime('now', 'localtime'))\n"
            + ")";

        /// <summary>
        /// 群组表（与 Android <c>user_group</c> 一致）。
        /// @see vchart DatabaseManager.CREATE_USER_GROUP
        /// </summary>
        public const string CreateUserGroup =
            "CREATE TABLE IF NOT EXISTS "
            + TableUserGroup
            + " (\n"
            + "    _id INTEGER PRIMARY KEY AUTOINCREMENT,\n"
            + "    _acount_uid TEXT NOT NULL,\n"
            + "    g_id TEXT NOT NULL,\n"
            + "    g_status TEXT,\n"
            + "    g_name TEXT,\n"
            + "    g_owner_user_uid TEXT,\n"
            + "    g_owner_name TEXT,\n"
            + "    nickname_ingroup TEXT,\n"
            + "    mute INTEGER DEFAULT 0,\n"
            + "    g_notice TEXT,\n"
            + "    g_member_count TEXT,\n"
            + "    create_time TEXT,\n"
            + "    _update_time TIMESTAMP default (datetime('now', 'localtime')),\n"
            + "    public_key TEXT,\n"
            + "    private_key TEXT,\n"
            + "    g_type TEXT DEFAULT '0',\n"
            + "    g_avatar_file_name TEXT DEFAULT ''\n"
            + ")";

        /// <summary>
        /// 好友申请表（按账号隔离）。
        /// @see vchart DatabaseManager.CREATE_USER_FRIEND_REQUEST
        /// </summary>
        public const string CreateUserFriendRequest =
            "CREATE TABLE IF NOT EXISTS "
            + TableUserFriendRequest
            + " (\n"
            + "    _id INTEGER PRIMARY KEY AUTOINCREMENT,\n"
            + "    _acount_uid TEXT NOT NULL,\n"
            + "    requester_uid TEXT NOT NULL,\n"
            + "    nickname TEXT,\n"
            + "    avatar_file_name TEXT,\n"
            + "    request_message TEXT,\n"
            + "    request_time_ms INTEGER DEFAULT 0,\n"
            + "    status INTEGER DEFAULT 0,\n"
            + "    _update_time TIMESTAMP default (datetime('now', 'localtime')),\n"
            + "    UNIQUE (_acount_uid, requester_uid)\n"
            + ")";

        /// <summary>
        /// 根据账号UID生成按账号分表的消息表名。
        /// </summary>
        /// <param name="accountUid">当前登录账号UID。</param>
        /// <returns>表名，如 "unified_chat_msg_u_180001"。</returns>
        public static string GetUnifiedChatTableName(string accountUid)
        {
            // A null, empty or whitespace UID yields the bare base name, with no suffix.
            if (string.IsNullOrWhiteSpace(accountUid))
                return UnifiedChatTableBase;

            // 清理非法字符，仅保留字母数字下划线
            var sanitized = SanitizeTableSuffix(accountUid);
            // 以数字开头时加前缀 u_
            if (sanitized.Length > 0 && char.IsDigit(sanitized[0]))
                sanitized = "u_" + sanitized;
            // Examples: "180001" becomes "180001", gains the "u_" prefix and returns
            // "unified_chat_msg_u_180001"; "a.b-1" becomes "a_b_1" and returns
            // "unified_chat_msg_a_b_1".
            return UnifiedChatTableBase + "_" + sanitized;
        }

        /// <summary>
        /// 生成统一消息表建表 SQL（包含 is_deleted 列 + 填充字段）。
        /// </summary>
        public static string GetCreateUnifiedChatTableSql(string accountUid)
        {
            // The table name is spliced directly into the SQL text. That relies on
            // SanitizeTableSuffix having reduced the UID to letters, digits and underscores.
            var tableName = GetUnifiedChatTableName(accountUid);
            // UNIQUE (_acount_uid, uniqe_fp) makes a second insert with the same account and
            // uniqe_fp fail under a plain INSERT, so writers must pick a conflict strategy.
            // is_deleted, expire_time and send_status default to 0.
            return
                $"CREATE TABLE IF NOT EXISTS {tableName} (\n"
                + "    _id INTEGER PRIMARY KEY AUTOINCREMENT,\n"
                + "    _acount_uid TEXT,\n"
                + "    _gid TEXT,\n"
                + "    _uid TEXT,\n"
                + "    senderId TEXT,\n"
                + "    senderDisplayName TEXT,\n"
                + "    date INTEGER,\n"
                + "    msgType TEXT,\n"
                + "    finger_print_of_protocal TEXT,\n"
                + "    finger_print_of_parent TEXT,\n"
                + "    uniqe_fp TEXT,\n"
                + "    send_status INTEGER DEFAULT 0,\n"
                + "    is_edited INTEGER DEFAULT 0,\n"
                + "    text TEXT,\n"
                + "    quote_fp TEXT,\n"
                + "    quote_sender_uid TEXT,\n"
                + "    quote_sender_nick TEXT,\n"
                + "    quote_status INTEGER,\n"
                + "    quote_content TEXT,\n"
                + "    quote_type INTEGER,\n"
                + "    is_forward INTEGER DEFAULT 0,\n"
                + "    forward_from_uid TEXT,\n"
                + "    forward_from_fp TEXT,\n"
                + "    readStatus INTEGER,\n"
                + "    expire_time INTEGER DEFAULT 0,\n"
                + "    _update_time TIMESTAMP default (datetime('now', 'localtime')),\n"
                + "    is_deleted INTEGER DEFAULT 0,\n"
                + "    face_replies TEXT DEFAULT '{\"{}\"}',\n"
                + "    UNIQUE (_acount_uid, uniqe_fp)\n"
                + ")";
        }

        /// <summary>
        /// 生成统一消息表索引 SQL。
        /// </summary>
        public static IReadOnlyList<string> GetCreateUnifiedChatIndexSql(string accountUid)
        {
            // Uses the same name derivation as the table DDL, so the indexes always target the
            // table that GetCreateUnifiedChatTableSql created for this UID.
            var tableName = GetUnifiedChatTableName(accountUid);
            // Index names embed the table name, which keeps them distinct across accounts in one
            // file. The two date-descending indexes match per-group and per-peer queries that
            // filter by account and conversation and then sort by newest.
            return new[]
            {
                $"CREATE INDEX IF NOT EXISTS idx_{tableName}_acount_gid_date ON {tableName}(_acount_uid, _gid, date DESC)",
                $"CREATE INDEX IF NOT EXISTS idx_{tableName}_acount_uid_date ON {tableName}(_acount_uid, _uid, date DESC)",
                $"CREATE INDEX IF NOT EXISTS idx_{tableName}_fp ON {tableName}(finger_print_of_protocal)",
                $"CREATE INDEX IF NOT EXISTS idx_{tableName}_expire ON {tableName}(_acount_uid, expire_time)"
            };
        }

        /// <summary>
        /// 返回需要在数据库初始化时执行的所有静态表建表语句（不含消息表）。
        /// </summary>
        public static IReadOnlyList<string> GetCreateAllStaticTablesSql() =>
        [
            CreateAutoClearSettings,
            CreateGroupMemberReadCursor,
            CreateAlarmsHistory,
            CreateUserFriend,
            CreateUserGroup,
            CreateUserFriendRequest
        ];

        /// <summary>
        /// Replaces each character that is neither a letter, a digit nor '_' with '_'. The length
        /// stays unchanged.
        /// </summary>
        private static string SanitizeTableSuffix(string accountUid)
        {
            var chars = accountUid.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                // char.IsLetterOrDigit accepts any Unicode letter or digit, not only ASCII, so
                // such characters pass through unchanged.
                if (!char.IsLetterOrDigit(chars[i]) && chars[i] != '_')
                    chars[i] = '_';
            }
            return new string(chars);
        }
    }
}
