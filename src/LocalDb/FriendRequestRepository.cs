/*
 * Stores the friend requests received by each local account in a SQLite table and reads them back.
 * UpsertPending writes one incoming request as pending, keyed by the account and requester uids,
 * and UpsertAllPending repeats it for a batch. CountPending and LoadAll read the same rows, and
 * UpdateStatus changes a row's status once the request is handled. Each method takes a connection
 * the caller has already opened, and each query filters by the account uid, so rows of different
 * accounts in one database stay apart.
 */
using Microsoft.Data.Sqlite;
using PigeonChat.MobileTcp.Models;

namespace PigeonChat.LocalDb;

/// <summary>
/// 用户好友请求本地表的数据访问对象。
/// </summary>
public sealed class FriendRequestRecord
{
    /// <summary>拥有该好友请求的本地账号 UID。</summary>
    public string AccountUid { get; init; } = string.Empty;

    /// <summary>发起好友请求的账号 UID。</summary>
    public string RequesterUid { get; init; } = string.Empty;

    /// <summary>请求时服务端提供的昵称。</summary>
    public string Nickname { get; init; } = string.Empty;

    /// <summary>请求时服务端提供的头像文件名。</summary>
    public string? AvatarFileName { get; init; }

    /// <summary>好友请求附带的验证消息。</summary>
    public string? RequestMessage { get; init; }

    /// <summary>本地记录的请求时间，使用毫秒级 UNIX 时间戳。</summary>
    public long RequestTimeMs { get; init; }

    /// <summary>请求状态：0 待处理，1 已同意，2 已拒绝。</summary>
    public int Status { get; init; }
}

/// <summary>
/// 用户好友请求插入、状态更新、计数和读取方法集合。
/// </summary>
public static class FriendRequestRepository
{
    /// <summary>未处理的好友请求。</summary>
    public const int StatusPending = 0;

    /// <summary>已同意的好友请求。</summary>
    public const int StatusAccepted = 1;

    /// <summary>已拒绝的好友请求。</summary>
    public const int StatusRejected = 2;

    /// <summary>
    /// 新增或更新一条待处理好友请求。
    /// </summary>
    /// <param name="connection">已打开的 SQLite 连接。</param>
    /// <param name="accountUid">当前账号 UID。</param>
    /// <param name="request">新收到的好友请求数据。</param>
    public static void UpsertPending(
        SqliteConnection connection,
        string accountUid,
        ImRosterElement request)
    {
        // A blank account or requester uid makes the call return without writing and without
        // raising an error, so a batch may contain such entries without stopping.
        if (string.IsNullOrWhiteSpace(accountUid) ||
            string.IsNullOrWhiteSpace(request.UserId))
        {
            return;
        }

        using var command = connection.CreateCommand();
        // The ON CONFLICT target needs a unique constraint on the account and requester pair. An
        // existing row is overwritten in place, status included, so a request that was accepted or
        // rejected becomes pending again when the same requester is received once more. This
        // statement sets _update_time only on the update path.
        command.CommandText = """
            INSERT INTO user_friend_request (
                _acount_uid, requester_uid, nickname, avatar_file_name,
                request_message, request_time_ms, status
            ) VALUES (
                $accountUid, $requesterUid, $nickname, $avatar,
                $message, $requestTimeMs, $pending
            )
            ON CONFLICT(_acount_uid, requester_uid) DO UPDATE SET
                nickname = excluded.nickname,
                avatar_file_name = excluded.avatar_file_name,
                request_message = excluded.request_message,
                request_time_ms = excluded.request_time_ms,
                status = excluded.status,
                _update_time = (datetime('now', 'localtime'))
            """;
        command.Parameters.AddWithValue("$accountUid", accountUid);
        command.Parameters.AddWithValue("$requesterUid", request.UserId);
        command.Parameters.AddWithValue("$nickname", request.DisplayName);
        // A missing avatar or message is stored as an empty string rather than NULL, so LoadAll
        // gives it back as an empty string, not null.
        command.Parameters.AddWithValue("$avatar", request.AvatarFileName ?? string.Empty);
        command.Parameters.AddWithValue("$message", request.RequestMessage ?? string.Empty);
        // A zero or negative server timestamp is replaced by the current UTC time in milliseconds.
        // For example, RequestTimestampMs 0 stores the moment of the call, while a positive value
        // such as 5000 is kept as given.
        command.Parameters.AddWithValue(
            "$requestTimeMs",
            request.RequestTimestampMs > 0
                ? request.RequestTimestampMs
                : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        command.Parameters.AddWithValue("$pending", StatusPending);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// 批量保存待处理好友请求列表。
    /// </summary>
    /// <param name="connection">已打开的 SQLite 连接。</param>
    /// <param name="accountUid">当前账号 UID。</param>
    /// <param name="requests">服务端返回的好友请求列表。</param>
    public static void UpsertAllPending(
        SqliteConnection connection,
        string accountUid,
        IEnumerable<ImRosterElement> requests)
    {
        // Requests are written one at a time in enumeration order, so a later entry for the same
        // requester overwrites an earlier one.
        foreach (var request in requests)
        {
            UpsertPending(connection, accountUid, request);
        }
    }

    /// <summary>
    /// 统计本地待处理好友请求数量。
    /// </summary>
    /// <param name="connection">已打开的 SQLite 连接。</param>
    /// <param name="accountUid">当前账号 UID。</param>
    /// <returns>待处理请求数量。</returns>
    public static int CountPending(SqliteConnection connection, string accountUid)
    {
        using var command = connection.CreateCommand();
        // Only rows of this account still at StatusPending are counted; accepted and rejected rows
        // stay in the table but are left out.
        command.CommandText = """
            SELECT COUNT(*)
            FROM user_friend_request
            WHERE _acount_uid = $accountUid AND status = $pending
            """;
        command.Parameters.AddWithValue("$accountUid", accountUid);
        command.Parameters.AddWithValue("$pending", StatusPending);
        // SQLite returns COUNT as a 64-bit integer, which Convert.ToInt32 narrows to the int
        // result.
        return Convert.ToInt32(command.ExecuteScalar());
    }

    /// <summary>
    /// 读取全部本地好友请求，按最新请求时间降序排序。
    /// </summary>
    /// <param name="connection">已打开的 SQLite 连接。</param>
    /// <param name="accountUid">当前账号 UID。</param>
    /// <returns>好友请求列表。</returns>
    public static List<FriendRequestRecord> LoadAll(
        SqliteConnection connection,
        string accountUid)
    {
        var records = new List<FriendRequestRecord>();
        using var command = connection.CreateCommand();
        // Rows with equal request_time_ms are ordered by _id descending, so the later inserted row
        // comes first. An upsert keeps the existing row, so a re-received request keeps its old
        // _id but moves according to its new time.
        command.CommandText = """
            SELECT requester_uid, nickname, avatar_file_name, request_message,
                   request_time_ms, status
            FROM user_friend_request
            WHERE _acount_uid = $accountUid
            ORDER BY request_time_ms DESC, _id DESC
            """;
        command.Parameters.AddWithValue("$accountUid", accountUid);

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // AccountUid comes from the argument, not from the row. NULL columns fall back to an
            // empty nickname, a null avatar and message, time 0 and StatusPending.
            records.Add(new FriendRequestRecord
            {
                AccountUid = accountUid,
                RequesterUid = reader.GetString(0),
                Nickname = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                AvatarFileName = reader.IsDBNull(2) ? null : reader.GetString(2),
                RequestMessage = reader.IsDBNull(3) ? null : reader.GetString(3),
                RequestTimeMs = reader.IsDBNull(4) ? 0 : reader.GetInt64(4),
                Status = reader.IsDBNull(5) ? StatusPending : reader.GetInt32(5)
            });
        }

        return records;
    }

    /// <summary>
    /// 更新本地好友请求处理状态。
    /// </summary>
    /// <param name="connection">已打开的 SQLite 连接。</param>
    /// <param name="accountUid">当前账号 UID。</param>
    /// <param name="requesterUid">请求方账号 UID。</param>
    /// <param name="status">新状态。</param>
    /// <param name="nickname">同意申请时由服务端返回的新好友昵称。</param>
    public static void UpdateStatus(
        SqliteConnection connection,
        string accountUid,
        string requesterUid,
        int status,
        string? nickname = null)
    {
        using var command = connection.CreateCommand();
        // A null or empty nickname keeps the stored one, and any other value replaces it. For
        // example, passing StatusAccepted with nickname "Bo" sets status 1 and nickname Bo, while
        // omitting the nickname changes only the status. The status is written as given, without
        // checking it against the three constants. An unknown requester matches no row, so nothing
        // changes and no error is raised.
        command.CommandText = """
            UPDATE user_friend_request
            SET status = $status,
                nickname = CASE WHEN $nickname = '' THEN nickname ELSE $nickname END,
                _update_time = (datetime('now', 'localtime'))
            WHERE _acount_uid = $accountUid AND requester_uid = $requesterUid
            """;
        command.Parameters.AddWithValue("$accountUid", accountUid);
        command.Parameters.AddWithValue("$requesterUid", requesterUid);
        command.Parameters.AddWithValue("$status", status);
        command.Parameters.AddWithValue("$nickname", nickname ?? string.Empty);
        command.ExecuteNonQuery();
    }
}
