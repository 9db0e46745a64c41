/*
 * Keeps each account's group roster in the SQLite table user_group, with every query scoped by
 * _acount_uid and run on a connection the caller has already opened. A whole roster is written by
 * UpsertAll, which empties the account's rows and reinserts them in one transaction; a single
 * group is replaced by delete-then-insert in UpsertOne, and the Update methods change one column
 * of an existing row. Most reads match g_id exactly, but Exists, TryGetDisplayInfo and TryGetKeys
 * go through ResolveStoredGroupId or a digit comparison, so an id that PeerSessionIdHelper matches
 * to a stored one also succeeds. Member counts are stored as text and parsed only by
 * TryGetMemberGridMeta, which AdjustMemberCount reuses as its read step.
 */
using Microsoft.Data.Sqlite;
using PigeonChat.MobileTcp;
using PigeonChat.MobileTcp.Models;
using PigeonChat.Services;

namespace PigeonChat.LocalDb;

/// <summary>
/// Stateless static helpers with no caching, so every call reads or writes the database directly
/// and sees the effect of earlier calls on the same connection at once.
/// </summary>
public static class GroupRepository
{
    /// <summary>
    /// Replaces the account's whole roster: rows for groups absent from groups, or filtered out
    /// below, are gone afterwards. If any insert throws, the transaction is disposed without Commit
    /// and the delete is rolled back with it, leaving the old roster in place.
    /// </summary>
    public static void UpsertAll(SqliteConnection connection, string accountUid, IEnumerable<ImGroupInfo> groups)
    {
        using var tx = connection.BeginTransaction();
        using (var clearCommand = connection.CreateCommand())
        {
            // Microsoft.Data.Sqlite requires a command to be bound to the connection's open
            // transaction, so both the delete and each insert set Transaction.
            clearCommand.Transaction = tx;
            clearCommand.CommandText = """
                DELETE FROM user_group WHERE _acount_uid = $accountUid
                """;
            clearCommand.Parameters.AddWithValue("$accountUid", accountUid);
            clearCommand.ExecuteNonQuery();
        }

        foreach (var group in groups)
        {
            // Groups that fail ShouldIncludeInRoster or have a blank GroupId are skipped, so they
            // disappear from the table rather than keeping an older row.
            if (!group.ShouldIncludeInRoster() || string.IsNullOrWhiteSpace(group.GroupId))
            {
                continue;
            }

            // ApplyWireKeyAliases runs before any property is read for the insert, so the values
            // bound below are the ones it leaves on the object.
            group.ApplyWireKeyAliases();
            using var command = connection.CreateCommand();
            command.Transaction = tx;
            // mute is always written as 0 and create_time as an empty string, so a reinsert does
            // not carry over earlier values of those columns.
            command.CommandText = """
                INSERT INTO user_group (
                    _acount_uid, g_id, g_status, g_name, g_owner_user_uid, g_owner_name,
                    nickname_ingroup, mute, g_notice, g_member_count, create_time,
                    public_key, private_key, g_type, g_avatar_file_name
                ) VALUES (
                    $accountUid, $gid, $status, $name, $ownerUid, $ownerName,
                    $nickInGroup, 0, $notice, $memberCount, '',
                    $publicKey, $privateKey, $gType, $avatar
                )
                """;
            command.Parameters.AddWithValue("$accountUid", accountUid);
            // Only the id is trimmed; the other text fields are stored as given, with null turned
            // into an empty string.
            command.Parameters.AddWithValue("$gid", group.GroupId.Trim());
            command.Parameters.AddWithValue("$status", group.Status ?? string.Empty);
            command.Parameters.AddWithValue("$name", group.GroupName ?? string.Empty);
            command.Parameters.AddWithValue("$ownerUid", group.OwnerUserId ?? string.Empty);
            command.Parameters.AddWithValue("$ownerName", group.OwnerName ?? string.Empty);
            command.Parameters.AddWithValue("$nickInGroup", group.NicknameInGroup ?? string.Empty);
            command.Parameters.AddWithValue("$notice", group.Notice ?? string.Empty);
            command.Parameters.AddWithValue("$memberCount", group.MemberCount ?? string.Empty);
            command.Parameters.AddWithValue("$publicKey", group.PublicKey ?? string.Empty);
            command.Parameters.AddWithValue("$privateKey", group.PrivateKey ?? string.Empty);
            // A blank group type is stored as ImGroupTypeService.PublicType, the same default
            // UpdateGroupType and TryGetGroupType apply.
            command.Parameters.AddWithValue("$gType", string.IsNullOrWhiteSpace(group.GroupType) ? ImGroupTypeService.PublicType : group.GroupType);
            command.Parameters.AddWithValue("$avatar", group.AvatarFileName ?? string.Empty);
            command.ExecuteNonQuery();
        }

        tx.Commit();
    }

    /// <summary>
    /// Replaces one group's row without a transaction: the delete and the insert are separate
    /// statements, so a failure of the insert leaves the group with no row. Nothing is written when
    /// the account or id is blank, the group is null, or ShouldIncludeInRoster rejects it.
    /// </summary>
    public static void UpsertOne(SqliteConnection connection, string accountUid, ImGroupInfo group)
    {
        if (string.IsNullOrWhiteSpace(accountUid) || group == null || string.IsNullOrWhiteSpace(group.GroupId)
            || !group.ShouldIncludeInRoster())
        {
            return;
        }

        group.ApplyWireKeyAliases();
        var groupId = group.GroupId.Trim();
        // The delete matches both the trimmed id and its canonical form, so an existing row stored
        // under either spelling is removed; the new row is then stored under the trimmed id, not
        // the canonical one.
        var canonical = PeerSessionIdHelper.Canonicalize(groupId);
        using var delete = connection.CreateCommand();
        delete.CommandText = """
            DELETE FROM user_group
            WHERE _acount_uid = $accountUid AND (g_id = $gid OR g_id = $canonical)
            """;
        delete.Parameters.AddWithValue("$accountUid", accountUid);
        delete.Parameters.AddWithValue("$gid", groupId);
        delete.Parameters.AddWithValue("$canonical", canonical);
        delete.ExecuteNonQuery();

        using var insert = connection.CreateCommand();
        insert.CommandText = """
            INSERT INTO user_group (
                _acount_uid, g_id, g_status, g_name, g_owner_user_uid, g_owner_name,
                nickname_ingroup, mute, g_notice, g_member_count, create_time,
                public_key, private_key, g_type, g_avatar_file_name
            ) VALUES (
                $accountUid, $gid, $status, $name, $ownerUid, $ownerName,
                $nickInGroup, 0, $notice, $memberCount, '',
                $publicKey, $privateKey, $gType, $avatar
            )
            """;
        insert.Parameters.AddWithValue("$accountUid", accountUid);
        insert.Parameters.AddWithValue("$gid", groupId);
        insert.Parameters.AddWithValue("$status", group.Status ?? string.Empty);
        insert.Parameters.AddWithValue("$name", group.GroupName ?? string.Empty);
        insert.Parameters.AddWithValue("$ownerUid", group.OwnerUserId ?? string.Empty);
        insert.Parameters.AddWithValue("$ownerName", group.OwnerName ?? string.Empty);
        insert.Parameters.AddWithValue("$nickInGroup", group.NicknameInGroup ?? string.Empty);
        insert.Parameters.AddWithValue("$notice", group.Notice ?? string.Empty);
        insert.Parameters.AddWithValue("$memberCount", group.MemberCount ?? string.Empty);
        insert.Parameters.AddWithValue("$publicKey", group.PublicKey ?? string.Empty);
        insert.Parameters.AddWithValue("$privateKey", group.PrivateKey ?? string.Empty);
        // Same type default as UpsertAll, so both write paths store identical values for the same
        // group.
        insert.Parameters.AddWithValue(
            "$gType",
            string.IsNullOrWhiteSpace(group.GroupType) ? ImGroupTypeService.PublicType : group.GroupType);
        insert.Parameters.AddWithValue("$avatar", group.AvatarFileName ?? string.Empty);
        insert.ExecuteNonQuery();
    }

    /// <summary>
    /// Removes a row only when g_id equals groupId exactly; no trimming or canonical lookup is
    /// done, so an id in another form deletes nothing. Blank arguments return without touching the
    /// table.
    /// </summary>
    public static void DeleteOne(SqliteConnection connection, string accountUid, string groupId)
    {
        if (string.IsNullOrWhiteSpace(accountUid) || string.IsNullOrWhiteSpace(groupId))
        {
            return;
        }

        using var command = connection.CreateCommand();
        command.CommandText = """
            DELETE FROM user_group
            WHERE _acount_uid = $accountUid AND g_id = $gid
            """;
        command.Parameters.AddWithValue("$accountUid", accountUid);
        command.Parameters.AddWithValue("$gid", groupId);
        command.ExecuteNonQuery();
    }

    public static int CountGroups(SqliteConnection connection, string accountUid)
    {
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT COUNT(*) FROM user_group WHERE _acount_uid = $accountUid
            """;
        command.Parameters.AddWithValue("$accountUid", accountUid);
        // SQLite returns COUNT(*) as a 64-bit integer, which Convert.ToInt32 narrows; an account
        // with no rows gives 0.
        return Convert.ToInt32(command.ExecuteScalar());
    }

    /// <summary>
    /// Tries an exact g_id match first and only on a miss falls back to
    /// PeerSessionIdHelper.AnyDigitIdEquals over all of the account's stored ids, so the cheap
    /// indexed lookup handles the common case.
    /// </summary>
    public static bool Exists(SqliteConnection connection, string accountUid, string groupId)
    {
        if (string.IsNullOrWhiteSpace(groupId))
        {
            return false;
        }

        // The first command is disposed before the fallback starts, so only one reader is open on
        // the connection at a time.
        using (var command = connection.CreateCommand())
        {
            command.CommandText = """
                SELECT 1
                FROM user_group
                WHERE _acount_uid = $accountUid
                  AND g_id = $gid
                LIMIT 1
                """;
            command.Parameters.AddWithValue("$accountUid", accountUid);
            command.Parameters.AddWithValue("$gid", groupId);
            if (command.ExecuteScalar() != null)
            {
                return true;
            }
        }

        return PeerSessionIdHelper.AnyDigitIdEquals(
            groupId,
            EnumerateGroupIds(connection, accountUid));
    }

    /// <summary>
    /// Lazy iterator: the query runs on the first MoveNext, and the command and reader stay open
    /// until enumeration ends or the enumerator is disposed. A NULL g_id is yielded as an empty
    /// string so callers never see null.
    /// </summary>
    private static IEnumerable<string> EnumerateGroupIds(SqliteConnection connection, string accountUid)
    {
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT g_id
            FROM user_group
            WHERE _acount_uid = $accountUid
            """;
        command.Parameters.AddWithValue("$accountUid", accountUid);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            yield return reader.IsDBNull(0) ? string.Empty : reader.GetString(0);
        }
    }

    /// <summary>
    /// Compares the stored type, trimmed and ignoring case, with
    /// ImGroupInfo.LiveLocationTempGroupType; a missing row gives a null type and so false. The id
    /// must match g_id exactly, as in TryGetGroupType.
    /// </summary>
    public static bool IsLiveLocationTempGroup(SqliteConnection connection, string accountUid, string groupId)
    {
        var groupType = TryGetGroupType(connection, accountUid, groupId);
        return string.Equals(groupType?.Trim(), ImGroupInfo.LiveLocationTempGroupType, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns every row of the account, ordered by name and then by id so groups with equal names
    /// keep a stable order. mute and create_time are not read, NULL columns become empty strings,
    /// and IsInGroup is set to "1" on each item because a stored row means membership here.
    /// </summary>
    public static List<ImGroupInfo> LoadAll(SqliteConnection connection, string accountUid)
    {
        var result = new List<ImGroupInfo>();
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT g_id, g_status, g_name, g_owner_user_uid, g_owner_name,
                   nickname_ingroup, g_notice, g_member_count, public_key,
                   private_key, g_type, g_avatar_file_name
            FROM user_group
            WHERE _acount_uid = $accountUid
            ORDER BY g_name, g_id
            """;
        command.Parameters.AddWithValue("$accountUid", accountUid);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            result.Add(new ImGroupInfo
            {
                GroupId = reader.IsDBNull(0) ? string.Empty : reader.GetString(0),
                Status = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                GroupName = reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                OwnerUserId = reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
                OwnerName = reader.IsDBNull(4) ? string.Empty : reader.GetString(4),
                NicknameInGroup = reader.IsDBNull(5) ? string.Empty : reader.GetString(5),
                Notice = reader.IsDBNull(6) ? string.Empty : reader.GetString(6),
                MemberCount = reader.IsDBNull(7) ? string.Empty : reader.GetString(7),
                PublicKey = reader.IsDBNull(8) ? string.Empty : reader.GetString(8),
                PrivateKey = reader.IsDBNull(9) ? string.Empty : reader.GetString(9),
                GroupType = reader.IsDBNull(10) ? string.Empty : reader.GetString(10),
                AvatarFileName = reader.IsDBNull(11) ? string.Empty : reader.GetString(11),
                IsInGroup = "1"
            });
        }

        return result;
    }

    /// <summary>
    /// displayName starts as the given id and is replaced only by a non-blank stored name;
    /// privateKey stays null unless a non-blank key is stored. The result is true whenever a row is
    /// found, even if both columns are blank.
    /// </summary>
    public static bool TryGetDisplayInfo(
        SqliteConnection connection,
        string accountUid,
        string groupId,
        out string displayName,
        out string? privateKey)
    {
        displayName = groupId;
        privateKey = null;
        if (string.IsNullOrWhiteSpace(groupId))
        {
            return false;
        }

        // The second query uses the id as stored, so an incoming id in another form still finds
        // the row.
        var resolvedGroupId = ResolveStoredGroupId(connection, accountUid, groupId);
        if (string.IsNullOrWhiteSpace(resolvedGroupId))
        {
            return false;
        }

        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT g_name, private_key
            FROM user_group
            WHERE _acount_uid = $accountUid
              AND g_id = $groupId
            LIMIT 1
            """;
        command.Parameters.AddWithValue("$accountUid", accountUid);
        command.Parameters.AddWithValue("$groupId", resolvedGroupId);
        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            return false;
        }

        if (!reader.IsDBNull(0) && !string.IsNullOrWhiteSpace(reader.GetString(0)))
        {
            displayName = reader.GetString(0);
        }

        if (!reader.IsDBNull(1) && !string.IsNullOrWhiteSpace(reader.GetString(1)))
        {
            privateKey = reader.GetString(1);
        }

        return true;
    }

    /// <summary>本地存储的群键（可能为创建时原始格式，与事件内 GroupId 仅数字不同）。</summary>
    public static string? ResolveStoredGroupId(SqliteConnection connection, string accountUid, string groupId)
    {
        // Returns the g_id exactly as stored for an id that matches in raw or canonical form, or
        // null for a blank id or no match. A blank stored value counts as no match and falls
        // through to the scan.
        if (string.IsNullOrWhiteSpace(groupId))
        {
            return null;
        }

        var canonical = PeerSessionIdHelper.Canonicalize(groupId);
        using (var command = connection.CreateCommand())
        {
            command.CommandText = """
                SELECT g_id
                FROM user_group
                WHERE _acount_uid = $accountUid
                  AND (g_id = $gid OR g_id = $canonical)
                LIMIT 1
                """;
            command.Parameters.AddWithValue("$accountUid", accountUid);
            command.Parameters.AddWithValue("$gid", groupId);
            command.Parameters.AddWithValue("$canonical", canonical);
            var value = command.ExecuteScalar();
            if (value != null && value is not DBNull)
            {
                var stored = Convert.ToString(value);
                if (!string.IsNullOrWhiteSpace(stored))
                {
                    return stored;
                }
            }
        }

        // The full scan of the account's ids runs only when the canonical form is all digits; any
        // other id that failed the direct lookup returns null without reading every row.
        if (!PeerSessionIdHelper.IsAllDigits(canonical))
        {
            return null;
        }

        // Returns the first stored id that matches, in the order SQLite returns rows, so with two
        // matching rows the choice depends on that order.
        foreach (var storedId in EnumerateGroupIds(connection, accountUid))
        {
            if (PeerSessionIdHelper.Equals(storedId, canonical))
            {
                return storedId;
            }
        }

        return null;
    }

    /// <summary>
    /// Reads profile fields by exact g_id match. Each text output keeps its default (the id for
    /// displayName, null otherwise) when the column is NULL or blank, and the result is true
    /// whenever the row exists.
    /// </summary>
    public static bool TryGetProfile(
        SqliteConnection connection,
        string accountUid,
        string groupId,
        out string displayName,
        out string? notice,
        out string? memberCount,
        out string? avatarFileName,
        out bool isOwner)
    {
        displayName = groupId;
        notice = null;
        memberCount = null;
        avatarFileName = null;
        isOwner = false;

        if (string.IsNullOrWhiteSpace(groupId))
        {
            return false;
        }

        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT g_name, g_notice, g_member_count, g_avatar_file_name, g_owner_user_uid
            FROM user_group
            WHERE _acount_uid = $accountUid
              AND g_id = $groupId
            LIMIT 1
            """;
        command.Parameters.AddWithValue("$accountUid", accountUid);
        command.Parameters.AddWithValue("$groupId", groupId);
        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            return false;
        }

        if (!reader.IsDBNull(0) && !string.IsNullOrWhiteSpace(reader.GetString(0)))
        {
            displayName = reader.GetString(0);
        }

        if (!reader.IsDBNull(1) && !string.IsNullOrWhiteSpace(reader.GetString(1)))
        {
            notice = reader.GetString(1);
        }

        if (!reader.IsDBNull(2) && !string.IsNullOrWhiteSpace(reader.GetString(2)))
        {
            memberCount = reader.GetString(2);
        }

        if (!reader.IsDBNull(3) && !string.IsNullOrWhiteSpace(reader.GetString(3)))
        {
            avatarFileName = reader.GetString(3);
        }

        // isOwner compares the owner uid with the account uid ignoring case; a NULL owner leaves
        // it false.
        if (!reader.IsDBNull(4))
        {
            var ownerUid = reader.GetString(4);
            isOwner = string.Equals(ownerUid, accountUid, StringComparison.OrdinalIgnoreCase);
        }

        return true;
    }

    /// <summary>
    /// Returns false when the row is missing, the column is NULL, or the stored name is blank. In
    /// the blank case the out value holds the stored whitespace text rather than an empty string.
    /// </summary>
    public static bool TryGetAvatarFileName(
        SqliteConnection connection,
        string accountUid,
        string groupId,
        out string avatarFileName)
    {
        avatarFileName = string.Empty;
        if (string.IsNullOrWhiteSpace(groupId))
        {
            return false;
        }

        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT g_avatar_file_name
            FROM user_group
            WHERE _acount_uid = $accountUid
              AND g_id = $groupId
            LIMIT 1
            """;
        command.Parameters.AddWithValue("$accountUid", accountUid);
        command.Parameters.AddWithValue("$groupId", groupId);
        var value = command.ExecuteScalar();
        if (value == null || value == DBNull.Value)
        {
            return false;
        }

        avatarFileName = Convert.ToString(value) ?? string.Empty;
        return !string.IsNullOrWhiteSpace(avatarFileName);
    }

    /// <summary>
    /// A blank groupId needs no check here because ResolveStoredGroupId returns null for it. The
    /// result is true when at least one of the two keys is non-blank, so a row with only a public
    /// key still counts as found.
    /// </summary>
    public static bool TryGetKeys(
        SqliteConnection connection,
        string accountUid,
        string groupId,
        out string? publicKey,
        out string? privateKey)
    {
        publicKey = null;
        privateKey = null;

        var resolvedGroupId = ResolveStoredGroupId(connection, accountUid, groupId);
        if (string.IsNullOrWhiteSpace(resolvedGroupId))
        {
            return false;
        }

        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT public_key, private_key
            FROM user_group
            WHERE _acount_uid = $accountUid
              AND g_id = $groupId
            LIMIT 1
            """;
        command.Parameters.AddWithValue("$accountUid", accountUid);
        command.Parameters.AddWithValue("$groupId", resolvedGroupId);
        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            return false;
        }

        if (!reader.IsDBNull(0) && !string.IsNullOrWhiteSpace(reader.GetString(0)))
        {
            publicKey = reader.GetString(0);
        }

        if (!reader.IsDBNull(1) && !string.IsNullOrWhiteSpace(reader.GetString(1)))
        {
            privateKey = reader.GetString(1);
        }

        return !string.IsNullOrWhiteSpace(publicKey) || !string.IsNullOrWhiteSpace(privateKey);
    }

    /// <summary>本地数据库标记当前账号为群主。</summary>
    public static bool IsGroupOwner(SqliteConnection connection, string accountUid, string? groupId)
    {
        // A missing row or NULL owner becomes an empty string, which cannot equal the non-blank
        // account uid, so the answer is false. Matching ignores case.
        if (string.IsNullOrWhiteSpace(accountUid) || string.IsNullOrWhiteSpace(groupId))
        {
            return false;
        }

        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT g_owner_user_uid
            FROM user_group
            WHERE _acount_uid = $accountUid
              AND g_id = $groupId
            LIMIT 1
            """;
        command.Parameters.AddWithValue("$accountUid", accountUid);
        command.Parameters.AddWithValue("$groupId", groupId);
        var value = command.ExecuteScalar();
        var ownerUid = value == null || value == DBNull.Value
            ? string.Empty
            : Convert.ToString(value) ?? string.Empty;
        return string.Equals(ownerUid, accountUid, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Supplies ownership, privacy and member count for one group by exact id. A NULL g_type counts
    /// as public, and any other value counts as private only when it equals
    /// ImGroupTypeService.PrivateType ignoring case.
    /// </summary>
    public static bool TryGetMemberGridMeta(
        SqliteConnection connection,
        string accountUid,
        string groupId,
        out bool isOwner,
        out bool isPrivateGroup,
        out int memberCount)
    {
        isOwner = false;
        isPrivateGroup = false;
        memberCount = 0;
        if (string.IsNullOrWhiteSpace(accountUid) || string.IsNullOrWhiteSpace(groupId))
        {
            return false;
        }

        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT g_owner_user_uid, g_type, g_member_count
            FROM user_group
            WHERE _acount_uid = $accountUid
              AND g_id = $groupId
            LIMIT 1
            """;
        command.Parameters.AddWithValue("$accountUid", accountUid);
        command.Parameters.AddWithValue("$groupId", groupId);
        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            return false;
        }

        var ownerUid = reader.IsDBNull(0) ? string.Empty : reader.GetString(0);
        isOwner = string.Equals(ownerUid, accountUid, StringComparison.OrdinalIgnoreCase);
        var groupType = reader.IsDBNull(1) ? ImGroupTypeService.PublicType : reader.GetString(1);
        isPrivateGroup = string.Equals(groupType, ImGroupTypeService.PrivateType, StringComparison.OrdinalIgnoreCase);
        // memberCount stays 0 unless the stored text parses as a positive integer; for example
        // "12" gives 12, while "0", "-3", "" or "abc" all give 0.
        if (!reader.IsDBNull(2)
            && int.TryParse(reader.GetString(2), out var parsedCount)
            && parsedCount > 0)
        {
            memberCount = parsedCount;
        }

        return true;
    }

    /// <summary>
    /// Changes the stored count by delta in two steps: it reads the current value through
    /// TryGetMemberGridMeta, then writes the new one. A zero delta, blank ids or a missing row
    /// leave the table unchanged.
    /// </summary>
    public static void AdjustMemberCount(SqliteConnection connection, string accountUid, string groupId, int delta)
    {
        if (string.IsNullOrWhiteSpace(accountUid) || string.IsNullOrWhiteSpace(groupId) || delta == 0)
        {
            return;
        }

        if (!TryGetMemberGridMeta(
            connection,
            accountUid,
            groupId,
            out _,
            out _,
            out var current))
        {
            return;
        }

        // Clamped at zero: a current count of 3 with delta -5 gives Math.Max(0, -2) = 0, stored as
        // "0". An unparsable stored count reads as 0, so delta +1 then writes "1".
        var next = Math.Max(0, current + delta);
        using var command = connection.CreateCommand();
        command.CommandText = """
            UPDATE user_group
            SET g_member_count = $count
            WHERE _acount_uid = $accountUid
              AND g_id = $groupId
            """;
        command.Parameters.AddWithValue("$count", next.ToString());
        command.Parameters.AddWithValue("$accountUid", accountUid);
        command.Parameters.AddWithValue("$groupId", groupId);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Overwrites the count without reading it first; negative input is clamped, so -4 is stored as
    /// "0". The number is stored as text, matching how the other write paths store g_member_count.
    /// </summary>
    public static void SetMemberCount(SqliteConnection connection, string accountUid, string groupId, int memberCount)
    {
        if (string.IsNullOrWhiteSpace(accountUid) || string.IsNullOrWhiteSpace(groupId))
        {
            return;
        }

        var count = Math.Max(0, memberCount);
        using var command = connection.CreateCommand();
        command.CommandText = """
            UPDATE user_group
            SET g_member_count = $count
            WHERE _acount_uid = $accountUid
              AND g_id = $groupId
            """;
        command.Parameters.AddWithValue("$count", count.ToString());
        command.Parameters.AddWithValue("$accountUid", accountUid);
        command.Parameters.AddWithValue("$groupId", groupId);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns the trimmed nickname, or null when the row is missing, the column is NULL, or the
    /// text is blank, so callers need only a null check.
    /// </summary>
    public static string? TryGetNicknameInGroup(
        SqliteConnection connection,
        string accountUid,
        string groupId)
    {
        if (string.IsNullOrWhiteSpace(accountUid) || string.IsNullOrWhiteSpace(groupId))
        {
            return null;
        }

        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT nickname_ingroup
            FROM user_group
            WHERE _acount_uid = $accountUid
              AND g_id = $groupId
            LIMIT 1
            """;
        command.Parameters.AddWithValue("$accountUid", accountUid);
        command.Parameters.AddWithValue("$groupId", groupId);
        var value = command.ExecuteScalar();
        if (value == null || value is DBNull)
        {
            return null;
        }

        var text = Convert.ToString(value);
        return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
    }

    /// <summary>
    /// Same null-or-trimmed contract as TryGetNicknameInGroup, applied to the owner uid column.
    /// </summary>
    public static string? TryGetOwnerUid(SqliteConnection connection, string accountUid, string groupId)
    {
        if (string.IsNullOrWhiteSpace(accountUid) || string.IsNullOrWhiteSpace(groupId))
        {
            return null;
        }

        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT g_owner_user_uid
            FROM user_group
            WHERE _acount_uid = $accountUid
              AND g_id = $groupId
            LIMIT 1
            """;
        command.Parameters.AddWithValue("$accountUid", accountUid);
        command.Parameters.AddWithValue("$groupId", groupId);
        var value = command.ExecuteScalar();
        if (value == null || value is DBNull)
        {
            return null;
        }

        var text = Convert.ToString(value);
        return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
    }

    /// <summary>
    /// A blank new owner uid makes the call a no-op, so ownership cannot be cleared through here; a
    /// null owner name is stored as an empty string. Both values are trimmed, and no row is written
    /// when the id does not match exactly.
    /// </summary>
    public static void UpdateOwner(
        SqliteConnection connection,
        string accountUid,
        string groupId,
        string ownerUid,
        string ownerName)
    {
        if (string.IsNullOrWhiteSpace(accountUid) || string.IsNullOrWhiteSpace(groupId)
            || string.IsNullOrWhiteSpace(ownerUid))
        {
            return;
        }

        using var command = connection.CreateCommand();
        command.CommandText = """
            UPDATE user_group
            SET g_owner_user_uid = $ownerUid,
                g_owner_name = $ownerName
            WHERE _acount_uid = $accountUid
              AND g_id = $groupId
            """;
        command.Parameters.AddWithValue("$ownerUid", ownerUid.Trim());
        command.Parameters.AddWithValue("$ownerName", ownerName?.Trim() ?? string.Empty);
        command.Parameters.AddWithValue("$accountUid", accountUid);
        command.Parameters.AddWithValue("$groupId", groupId);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// A blank name is ignored rather than stored, so the current name is kept; a valid name is
    /// trimmed before the update.
    /// </summary>
    public static void UpdateGroupName(SqliteConnection connection, string accountUid, string groupId, string? groupName)
    {
        if (string.IsNullOrWhiteSpace(accountUid) || string.IsNullOrWhiteSpace(groupId)
            || string.IsNullOrWhiteSpace(groupName))
        {
            return;
        }

        using var command = connection.CreateCommand();
        command.CommandText = """
            UPDATE user_group
            SET g_name = $name
            WHERE _acount_uid = $accountUid
              AND g_id = $groupId
            """;
        command.Parameters.AddWithValue("$name", groupName.Trim());
        command.Parameters.AddWithValue("$accountUid", accountUid);
        command.Parameters.AddWithValue("$groupId", groupId);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Like UpdateGroupName, a blank file name leaves the stored one unchanged, and only an exact
    /// g_id match is updated.
    /// </summary>
    public static void UpdateAvatarFileName(
        SqliteConnection connection,
        string accountUid,
        string groupId,
        string? avatarFileName)
    {
        if (string.IsNullOrWhiteSpace(accountUid) || string.IsNullOrWhiteSpace(groupId)
            || string.IsNullOrWhiteSpace(avatarFileName))
        {
            return;
        }

        using var command = connection.CreateCommand();
        command.CommandText = """
            UPDATE user_group
            SET g_avatar_file_name = $avatar
            WHERE _acount_uid = $accountUid
              AND g_id = $groupId
            """;
        command.Parameters.AddWithValue("$avatar", avatarFileName.Trim());
        command.Parameters.AddWithValue("$accountUid", accountUid);
        command.Parameters.AddWithValue("$groupId", groupId);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// null means the row is missing or g_type is NULL; a stored blank string is reported as
    /// ImGroupTypeService.PublicType, and other values come back trimmed.
    /// </summary>
    public static string? TryGetGroupType(SqliteConnection connection, string accountUid, string groupId)
    {
        if (string.IsNullOrWhiteSpace(accountUid) || string.IsNullOrWhiteSpace(groupId))
        {
            return null;
        }

        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT g_type
            FROM user_group
            WHERE _acount_uid = $accountUid
              AND g_id = $groupId
            LIMIT 1
            """;
        command.Parameters.AddWithValue("$accountUid", accountUid);
        command.Parameters.AddWithValue("$groupId", groupId);
        var value = command.ExecuteScalar();
        if (value == null || value == DBNull.Value)
        {
            return null;
        }

        var text = Convert.ToString(value);
        return string.IsNullOrWhiteSpace(text) ? ImGroupTypeService.PublicType : text.Trim();
    }

    /// <summary>
    /// A blank type is stored as ImGroupTypeService.PublicType, so the column never holds a blank
    /// value written from here.
    /// </summary>
    public static void UpdateGroupType(SqliteConnection connection, string accountUid, string groupId, string? groupType)
    {
        if (string.IsNullOrWhiteSpace(accountUid) || string.IsNullOrWhiteSpace(groupId))
        {
            return;
        }

        var nextType = string.IsNullOrWhiteSpace(groupType) ? ImGroupTypeService.PublicType : groupType.Trim();
        using var command = connection.CreateCommand();
        command.CommandText = """
            UPDATE user_group
            SET g_type = $gType
            WHERE _acount_uid = $accountUid
              AND g_id = $groupId
            """;
        command.Parameters.AddWithValue("$gType", nextType);
        command.Parameters.AddWithValue("$accountUid", accountUid);
        command.Parameters.AddWithValue("$groupId", groupId);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Unlike the other getters, the notice is returned untrimmed and may be an empty string; null
    /// only means a missing row or a NULL column.
    /// </summary>
    public static string? TryGetNotice(SqliteConnection connection, string accountUid, string groupId)
    {
        if (string.IsNullOrWhiteSpace(accountUid) || string.IsNullOrWhiteSpace(groupId))
        {
            return null;
        }

        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT g_notice
            FROM user_group
            WHERE _acount_uid = $accountUid
              AND g_id = $groupId
            LIMIT 1
            """;
        command.Parameters.AddWithValue("$accountUid", accountUid);
        command.Parameters.AddWithValue("$groupId", groupId);
        var value = command.ExecuteScalar();
        if (value == null || value == DBNull.Value)
        {
            return null;
        }

        return Convert.ToString(value) ?? string.Empty;
    }

    /// <summary>
    /// Null becomes an empty string, so unlike name and avatar the notice can be cleared; the text
    /// is stored without trimming.
    /// </summary>
    public static void UpdateNotice(SqliteConnection connection, string accountUid, string groupId, string? notice)
    {
        if (string.IsNullOrWhiteSpace(accountUid) || string.IsNullOrWhiteSpace(groupId))
        {
            return;
        }

        using var command = connection.CreateCommand();
        command.CommandText = """
            UPDATE user_group
            SET g_notice = $notice
            WHERE _acount_uid = $accountUid
              AND g_id = $groupId
            """;
        command.Parameters.AddWithValue("$notice", notice ?? string.Empty);
        command.Parameters.AddWithValue("$accountUid", accountUid);
        command.Parameters.AddWithValue("$groupId", groupId);
        command.ExecuteNonQuery();
    }
}
