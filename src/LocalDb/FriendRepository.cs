/*
 * Keeps the local user_friend table for one signed-in account in step with the roster, with one
 * row per account uid and peer uid and is_friend set to 1 for friends and 0 for strangers.
 * UpsertAll replaces the whole friend set from a roster list. UpsertFriend, RemoveFriend,
 * UpsertStranger and the Update methods change single peers. These single-peer writers call each
 * other: UpsertStranger defers to IsFriend and UpdateBlock, UpdateBlock falls back to
 * UpsertStranger, and RemoveFriend re-creates a stranger row. Reads map NULL columns to empty
 * strings or 0, and the name lookups fall back to the peer uid when no name is stored.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using PigeonChat.MobileTcp;
using PigeonChat.MobileTcp.Models;
using PigeonChat.Services;

namespace PigeonChat.LocalDb;

/// <summary>
/// Every method works on the caller's open connection. Only UpsertAll opens a transaction; the
/// other methods issue separate statements with no transaction of their own.
/// </summary>
public static class FriendRepository
{
    /// <summary>
    /// Rebuilds the account's friend rows from the given list and merges any non-friend entries in
    /// as strangers. Friends missing from the list are removed. Existing stranger rows for peers
    /// not in the list are left alone.
    /// </summary>
    public static void UpsertAll(SqliteConnection connection, string accountUid, IEnumerable<ImRosterFriend> friends)
    {
        // Null entries and entries with a blank UserId are dropped before anything touches the
        // database.
        var list = new List<ImRosterFriend>();
        foreach (var f in friends)
        {
            if (f != null && !string.IsNullOrWhiteSpace(f.UserId))
                list.Add(f);
        }

        var friendEntries = new List<ImRosterFriend>();
        var strangers = new List<ImRosterFriend>();
        foreach (var f in list)
        {
            // Only IsFriend == 1 counts as a friend; 0 or any other value sends the entry down the
            // stranger path.
            if (f.IsFriend == 1)
                friendEntries.Add(f);
            else
                strangers.Add(f);
        }

        // The bulk delete and the re-inserts share one transaction, so readers never see the
        // friend set half rebuilt.
        using var tx = connection.BeginTransaction();
        using (var deleteAll = connection.CreateCommand())
        {
            // Microsoft.Data.Sqlite rejects a command on a connection with an active transaction
            // unless that transaction is assigned to the command, so every command inside this
            // block sets it.
            deleteAll.Transaction = tx;
            // Clears every friend row for the account, stranger rows excepted. Re-inserted rows
            // below always get friendmute 0, so a stored mute value does not survive a full sync.
            deleteAll.CommandText = @"DELETE FROM user_friend
WHERE _acount_uid = $accountUid AND is_friend = 1";
            deleteAll.Parameters.AddWithValue("$accountUid", accountUid);
            deleteAll.ExecuteNonQuery();
        }

        // A peer listed twice in the input is inserted twice, because no dedupe happens.
        foreach (var f in friendEntries)
        {
            using (var deletePeer = connection.CreateCommand())
            {
                deletePeer.Transaction = tx;
                // Drops any stranger row for this peer first, so the peer ends up with a single
                // row marked as a friend.
                deletePeer.CommandText = @"DELETE FROM user_friend
WHERE _acount_uid = $accountUid
  AND user_uid = $userUid
  AND is_friend = 0";
                deletePeer.Parameters.AddWithValue("$accountUid", accountUid);
                deletePeer.Parameters.AddWithValue("$userUid", f.UserId);
                deletePeer.ExecuteNonQuery();
            }

            using var insert = connection.CreateCommand();
            insert.Transaction = tx;
            insert.CommandText = @"INSERT INTO user_friend (
    _acount_uid, _avatar_name, whatsup, user_uid, nickname, user_sex,
    friendremark, friendmute, is_friend, block, live_status, public_key
) VALUES (
    $accountUid, $avatar, $whatsup, $userUid, $nickname, $userSex,
    $remark, 0, 1, $block, $liveStatus, $publicKey
)";
            insert.Parameters.AddWithValue("$accountUid", accountUid);
            insert.Parameters.AddWithValue("$avatar", f.AvatarFileName ?? string.Empty);
            insert.Parameters.AddWithValue("$whatsup", f.WhatsUp ?? string.Empty);
            insert.Parameters.AddWithValue("$userUid", f.UserId);
            insert.Parameters.AddWithValue("$nickname", f.Nickname ?? string.Empty);
            insert.Parameters.AddWithValue("$userSex", f.UserSex ?? string.Empty);
            insert.Parameters.AddWithValue("$remark", f.FriendRemark ?? string.Empty);
            insert.Parameters.AddWithValue("$block", f.Block);
            // Any value other than the online constant is stored as offline. For example, an
            // unknown value of 7 becomes the offline constant.
            insert.Parameters.AddWithValue("$liveStatus", f.LiveStatus == ImPresenceService.LiveStatusOnline ? ImPresenceService.LiveStatusOnline : ImPresenceService.LiveStatusOffline);
            insert.Parameters.AddWithValue("$publicKey", f.PublicKey ?? string.Empty);
            insert.ExecuteNonQuery();
        }

        // Friend rows are committed before strangers are processed. If a later stranger write
        // fails, the new friend set is still in place.
        tx.Commit();

        // Runs after Commit because UpsertStranger's commands set no Transaction and would be
        // rejected while the transaction is open. Running afterwards also means its IsFriend check
        // sees the friend rows that were just written.
        foreach (var s in strangers)
        {
            UpsertStranger(
                connection,
                accountUid,
                s.UserId,
                s.Nickname,
                s.AvatarFileName,
                s.PublicKey,
                s.WhatsUp,
                s.Block);
        }
    }

    public static int CountFriends(SqliteConnection connection, string accountUid)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = @"SELECT COUNT(*) FROM user_friend WHERE _acount_uid = $accountUid AND is_friend = 1";
        cmd.Parameters.AddWithValue("$accountUid", accountUid);
        // COUNT(*) comes back from SQLite as a 64-bit integer, so it is converted to int.
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>
    /// Returns only friend rows, each with IsFriend forced to 1. Text columns are never null.
    /// </summary>
    public static List<ImRosterFriend> LoadAll(SqliteConnection connection, string accountUid)
    {
        var list = new List<ImRosterFriend>();
        using var cmd = connection.CreateCommand();
        // Sorts by the remark, or by nickname when the remark is empty, or by uid when both are
        // NULL. NULLIF only blanks the remark, so an empty-string nickname sorts as '' and is not
        // replaced by the uid. Example: remark '' and nickname 'Bob' sorts as 'Bob'.
        cmd.CommandText = @"SELECT user_uid, nickname, friendremark, whatsup, user_sex, _avatar_name, public_key,
       COALESCE(block, 0), COALESCE(live_status, 0)
FROM user_friend
WHERE _acount_uid = $accountUid AND is_friend = 1
ORDER BY COALESCE(NULLIF(friendremark, ''), nickname, user_uid)";
        cmd.Parameters.AddWithValue("$accountUid", accountUid);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            list.Add(new ImRosterFriend
            {
                UserId = reader.IsDBNull(0) ? string.Empty : reader.GetString(0),
                Nickname = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                FriendRemark = reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                WhatsUp = reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
                UserSex = reader.IsDBNull(4) ? string.Empty : reader.GetString(4),
                AvatarFileName = reader.IsDBNull(5) ? string.Empty : reader.GetString(5),
                PublicKey = reader.IsDBNull(6) ? string.Empty : reader.GetString(6),
                Block = reader.IsDBNull(7) ? 0 : Convert.ToInt32(reader.GetValue(7)),
                LiveStatus = reader.IsDBNull(8) ? 0 : Convert.ToInt32(reader.GetValue(8)),
                IsFriend = 1
            });
        }

        return list;
    }

    /// <summary>
    /// Checks friend and stranger rows alike, matching the exact uid only. A blank uid or a missing
    /// row counts as not blocked.
    /// </summary>
    public static bool IsBlocked(SqliteConnection connection, string accountUid, string peerUid)
    {
        if (string.IsNullOrWhiteSpace(peerUid))
            return false;

        using var cmd = connection.CreateCommand();
        cmd.CommandText = @"SELECT COALESCE(block, 0)
FROM user_friend
WHERE _acount_uid = $accountUid
  AND user_uid = $peerUid
LIMIT 1";
        cmd.Parameters.AddWithValue("$accountUid", accountUid);
        cmd.Parameters.AddWithValue("$peerUid", peerUid);
        var v = cmd.ExecuteScalar();
        if (v == null || v == DBNull.Value)
            return false;

        // Only a stored value of exactly 1 means blocked; any other number reads as false.
        return Convert.ToInt32(v) == 1;
    }

    public static void UpdateLiveStatus(SqliteConnection connection, string accountUid, string peerUid, int liveStatus)
    {
        if (string.IsNullOrWhiteSpace(peerUid))
            return;

        // Any value other than the online constant is written as offline.
        var normalized = liveStatus == ImPresenceService.LiveStatusOnline ? ImPresenceService.LiveStatusOnline : ImPresenceService.LiveStatusOffline;
        using var cmd = connection.CreateCommand();
        // Only friend rows are updated. A stranger row or an unknown peer is silently left
        // unchanged.
        cmd.CommandText = @"UPDATE user_friend
SET live_status = $liveStatus,
    _update_time = (datetime('now', 'localtime'))
WHERE _acount_uid = $accountUid
  AND user_uid = $peerUid
  AND is_friend = 1";
        cmd.Parameters.AddWithValue("$accountUid", accountUid);
        cmd.Parameters.AddWithValue("$peerUid", peerUid);
        cmd.Parameters.AddWithValue("$liveStatus", normalized);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Sets the block flag on whatever row exists for the exact uid. If no row exists, it creates a
    /// stranger row first so the flag has somewhere to live.
    /// </summary>
    public static void UpdateBlock(SqliteConnection connection, string accountUid, string peerUid, int block)
    {
        if (string.IsNullOrWhiteSpace(peerUid))
            return;

        // Only 1 means blocked; 2, -1 and so on are stored as 0.
        var normalized = block == 1 ? 1 : 0;
        using (var cmd = connection.CreateCommand())
        {
            // No is_friend filter here, so friend and stranger rows are both updated, and
            // _update_time is refreshed.
            cmd.CommandText = @"UPDATE user_friend
SET block = $block,
    _update_time = (datetime('now', 'localtime'))
WHERE _acount_uid = $accountUid
  AND user_uid = $peerUid";
            cmd.Parameters.AddWithValue("$accountUid", accountUid);
            cmd.Parameters.AddWithValue("$peerUid", peerUid);
            cmd.Parameters.AddWithValue("$block", normalized);
            // A row was changed, so the stranger fallback below is not needed.
            if (cmd.ExecuteNonQuery() > 0)
                return;
        }

        // The uid doubles as the nickname of the new stranger row. Passing block as null stops
        // UpsertStranger from calling back into this method.
        UpsertStranger(connection, accountUid, peerUid, peerUid, null, null, null, null);
        // The second UPDATE applies the flag whether the row was inserted above or
        // UpsertStranger found a friend row through a digit-form match and left the exact uid
        // without a row.
        using var second = connection.CreateCommand();
        second.CommandText = @"UPDATE user_friend
SET block = $block
WHERE _acount_uid = $accountUid
  AND user_uid = $peerUid";
        second.Parameters.AddWithValue("$accountUid", accountUid);
        second.Parameters.AddWithValue("$peerUid", peerUid);
        second.Parameters.AddWithValue("$block", normalized);
        second.ExecuteNonQuery();
    }

    /// <summary>
    /// True for a friend row with the exact uid, otherwise for a friend whose uid matches in digit
    /// form.
    /// </summary>
    public static bool IsFriend(SqliteConnection connection, string accountUid, string peerUid)
    {
        if (string.IsNullOrWhiteSpace(peerUid))
            return false;

        using (var cmd = connection.CreateCommand())
        {
            cmd.CommandText = @"SELECT 1
FROM user_friend
WHERE _acount_uid = $accountUid
  AND user_uid = $peerUid
  AND is_friend = 1
LIMIT 1";
            cmd.Parameters.AddWithValue("$accountUid", accountUid);
            cmd.Parameters.AddWithValue("$peerUid", peerUid);
            if (cmd.ExecuteScalar() != null)
                return true;
        }

        // The fallback streams every friend uid of the account through the helper, so its cost
        // grows with the roster size.
        return PeerSessionIdHelper.AnyDigitIdEquals(peerUid, EnumerateFriendUids(connection, accountUid));
    }

    /// <summary>
    /// This is a lazy iterator: the query runs on first enumeration, and the reader stays open
    /// until enumeration ends or the enumerator is disposed.
    /// </summary>
    private static IEnumerable<string> EnumerateFriendUids(SqliteConnection connection, string accountUid)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = @"SELECT user_uid
FROM user_friend
WHERE _acount_uid = $accountUid
  AND is_friend = 1";
        cmd.Parameters.AddWithValue("$accountUid", accountUid);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            yield return reader.IsDBNull(0) ? string.Empty : reader.GetString(0);
        }
    }

    /// <summary>
    /// Looks up a name and avatar for any row of the peer, friend or stranger. It tries the exact
    /// uid first and then, for all-digit uids only, a digit-form SQL match.
    /// </summary>
    public static bool TryGetDisplayInfo(
        SqliteConnection connection,
        string accountUid,
        string peerUid,
        out string displayName,
        out string avatarFileName)
    {
        // On a false return, callers still get the peer uid as the name and an empty avatar.
        displayName = peerUid;
        avatarFileName = string.Empty;
        using var cmd = connection.CreateCommand();
        cmd.CommandText = @"SELECT nickname, friendremark, _avatar_name
FROM user_friend
WHERE _acount_uid = $accountUid
  AND user_uid = $peerUid
LIMIT 1";
        cmd.Parameters.AddWithValue("$accountUid", accountUid);
        cmd.Parameters.AddWithValue("$peerUid", peerUid);
        using var reader = cmd.ExecuteReader();
        if (!reader.Read())
        {
            // A uid with non-digit characters gets no second lookup.
            if (!PeerSessionIdHelper.IsAllDigits(peerUid))
                return false;

            // The first reader is closed before the same command is run again with new text. Its
            // $accountUid and $peerUid parameters stay bound and are reused by the digit-form
            // query.
            reader.Dispose();
            cmd.CommandText = @"SELECT nickname, friendremark, _avatar_name
FROM user_friend
WHERE _acount_uid = $accountUid
  AND " + PeerSessionIdHelper.SqlDigitIdEquals("user_uid", "$peerUid") + @"
LIMIT 1";
            using var digitReader = cmd.ExecuteReader();
            if (!digitReader.Read())
                return false;

            var nickname = digitReader.IsDBNull(0) ? string.Empty : digitReader.GetString(0);
            var remark = digitReader.IsDBNull(1) ? string.Empty : digitReader.GetString(1);
            avatarFileName = digitReader.IsDBNull(2) ? string.Empty : digitReader.GetString(2);
            // A non-blank remark wins over the nickname, and the uid is used when both are blank.
            // Example: remark '  ' and nickname 'Ann' gives 'Ann'.
            displayName = !string.IsNullOrWhiteSpace(remark) ? remark : nickname;
            if (string.IsNullOrWhiteSpace(displayName))
                displayName = peerUid;
            return true;
        }

        var nickname2 = reader.IsDBNull(0) ? string.Empty : reader.GetString(0);
        var remark2 = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
        avatarFileName = reader.IsDBNull(2) ? string.Empty : reader.GetString(2);
        displayName = !string.IsNullOrWhiteSpace(remark2) ? remark2 : nickname2;
        if (string.IsNullOrWhiteSpace(displayName))
            displayName = peerUid;
        return true;
    }

    /// <summary>
    /// Sets the remark on a friend row and returns the name that display code would now show. A
    /// null or blank remark clears it, so the name falls back to the nickname.
    /// </summary>
    public static string? UpdateFriendRemark(SqliteConnection connection, string accountUid, string peerUid, string? remark)
    {
        // Whitespace is trimmed, so ' Mom ' is stored as 'Mom'.
        var normalized = remark?.Trim() ?? string.Empty;
        using (var cmd = connection.CreateCommand())
        {
            cmd.CommandText = @"UPDATE user_friend
SET friendremark = $remark,
    _update_time = (datetime('now', 'localtime'))
WHERE _acount_uid = $accountUid
  AND user_uid = $peerUid
  AND is_friend = 1";
            cmd.Parameters.AddWithValue("$accountUid", accountUid);
            cmd.Parameters.AddWithValue("$peerUid", peerUid);
            cmd.Parameters.AddWithValue("$remark", normalized);
            cmd.ExecuteNonQuery();
            // Stranger rows are not updated above. For them, or for unknown peers, the returned
            // name is read from whatever row exists, or is the uid itself.
            TryGetDisplayInfo(connection, accountUid, peerUid, out var displayName, out _);
            return displayName;
        }
    }

    /// <summary>
    /// Returns the stored mute value for any row of the peer, or 0 when there is no row or the
    /// value is NULL.
    /// </summary>
    public static int TryGetFriendMute(SqliteConnection connection, string accountUid, string peerUid)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = @"SELECT friendmute
FROM user_friend
WHERE _acount_uid = $accountUid
  AND user_uid = $peerUid
LIMIT 1";
        cmd.Parameters.AddWithValue("$accountUid", accountUid);
        cmd.Parameters.AddWithValue("$peerUid", peerUid);
        var v = cmd.ExecuteScalar();
        if (v == null || v == DBNull.Value)
            return 0;

        // The value is parsed from its string form, so a stored non-numeric value also yields 0.
        return int.TryParse(Convert.ToString(v), out var n) ? n : 0;
    }

    /// <summary>
    /// Reads profile fields for the exact uid only, from a friend or stranger row. Unlike
    /// TryGetDisplayInfo, it has no digit-form fallback. On false, every out value is an empty
    /// string.
    /// </summary>
    public static bool TryGetProfile(
        SqliteConnection connection,
        string accountUid,
        string peerUid,
        out string nickname,
        out string remark,
        out string sign,
        out string avatarFileName,
        out string userSex)
    {
        nickname = string.Empty;
        remark = string.Empty;
        sign = string.Empty;
        avatarFileName = string.Empty;
        userSex = string.Empty;
        using var cmd = connection.CreateCommand();
        cmd.CommandText = @"SELECT nickname, friendremark, whatsup, _avatar_name, user_sex
FROM user_friend
WHERE _acount_uid = $accountUid
  AND user_uid = $peerUid
LIMIT 1";
        cmd.Parameters.AddWithValue("$accountUid", accountUid);
        cmd.Parameters.AddWithValue("$peerUid", peerUid);
        using var reader = cmd.ExecuteReader();
        if (!reader.Read())
            return false;

        nickname = reader.IsDBNull(0) ? string.Empty : reader.GetString(0);
        remark = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
        sign = reader.IsDBNull(2) ? string.Empty : reader.GetString(2);
        avatarFileName = reader.IsDBNull(3) ? string.Empty : reader.GetString(3);
        userSex = reader.IsDBNull(4) ? string.Empty : reader.GetString(4);
        return true;
    }

    /// <summary>
    /// Records profile data for a peer who is not a friend. For a known friend, it only fills an
    /// empty nickname and applies the block flag.
    /// </summary>
    public static void UpsertStranger(
        SqliteConnection connection,
        string accountUid,
        string peerUid,
        string nickname,
        string? avatarFileName = null,
        string? publicKey = null,
        string? whatsUp = null,
        int? block = null)
    {
        if (string.IsNullOrWhiteSpace(peerUid))
            return;

        // IsFriend includes the digit-form match, so a peer known under another digit form of the
        // uid is treated as a friend here.
        if (IsFriend(connection, accountUid, peerUid))
        {
            TryFillFriendNicknameIfEmpty(connection, accountUid, peerUid, nickname);
            if (block.HasValue)
                UpdateBlock(connection, accountUid, peerUid, block.Value);
            return;
        }

        using (var checkCmd = connection.CreateCommand())
        {
            checkCmd.CommandText = @"SELECT 1
FROM user_friend
WHERE _acount_uid = $accountUid AND user_uid = $peerUid
LIMIT 1";
            checkCmd.Parameters.AddWithValue("$accountUid", accountUid);
            checkCmd.Parameters.AddWithValue("$peerUid", peerUid);
            // An existing row for the exact uid is merged, not duplicated.
            if (checkCmd.ExecuteScalar() != null)
            {
                using var upd = connection.CreateCommand();
                // Empty or null inputs keep the stored value, so a partial update never erases a
                // known nickname, avatar, key or status text. Only rows with is_friend = 0 are
                // touched.
                upd.CommandText = @"UPDATE user_friend
SET nickname = CASE
        WHEN $nickname != '' THEN $nickname
        ELSE nickname
    END,
    _avatar_name = CASE
        WHEN $avatar != '' THEN $avatar
        ELSE _avatar_name
    END,
    public_key = CASE
        WHEN $publicKey != '' THEN $publicKey
        ELSE public_key
    END,
    whatsup = CASE
        WHEN $whatsup != '' THEN $whatsup
        ELSE whatsup
    END,
    block = CASE
        WHEN $hasBlock = 1 THEN $block
        ELSE block
    END
WHERE _acount_uid = $accountUid
  AND user_uid = $peerUid
  AND is_friend = 0";
                upd.Parameters.AddWithValue("$accountUid", accountUid);
                upd.Parameters.AddWithValue("$peerUid", peerUid);
                upd.Parameters.AddWithValue("$nickname", nickname ?? string.Empty);
                upd.Parameters.AddWithValue("$avatar", avatarFileName ?? string.Empty);
                upd.Parameters.AddWithValue("$publicKey", publicKey ?? string.Empty);
                upd.Parameters.AddWithValue("$whatsup", whatsUp ?? string.Empty);
                // $hasBlock tells a null block, which leaves the flag unchanged, apart from an
                // explicit 0, which clears it.
                upd.Parameters.AddWithValue("$hasBlock", block.HasValue ? 1 : 0);
                upd.Parameters.AddWithValue("$block", block ?? 0);
                upd.ExecuteNonQuery();
                return;
            }
        }

        // A new stranger row starts with an empty sex and remark, mute 0, is_friend 0, and block 0
        // unless one was given. live_status is not set, so it takes the column default.
        using var insert = connection.CreateCommand();
        insert.CommandText = @"INSERT INTO user_friend (
    _acount_uid, _avatar_name, whatsup, user_uid, nickname, user_sex,
    friendremark, friendmute, is_friend, block, public_key
) VALUES (
    $accountUid, $avatar, $whatsup, $userUid, $nickname, '',
    '', 0, 0, $block, $publicKey
)";
        insert.Parameters.AddWithValue("$accountUid", accountUid);
        insert.Parameters.AddWithValue("$avatar", avatarFileName ?? string.Empty);
        insert.Parameters.AddWithValue("$whatsup", whatsUp ?? string.Empty);
        insert.Parameters.AddWithValue("$userUid", peerUid);
        insert.Parameters.AddWithValue("$nickname", nickname ?? string.Empty);
        insert.Parameters.AddWithValue("$block", block ?? 0);
        insert.Parameters.AddWithValue("$publicKey", publicKey ?? string.Empty);
        insert.ExecuteNonQuery();
    }

    /// <summary>
    /// Fills a friend's nickname only when the stored one is missing, empty or just the uid.
    /// Example: stored nickname '12345' for uid '12345' and input ' Ann ' becomes 'Ann'.
    /// </summary>
    public static void TryFillFriendNicknameIfEmpty(SqliteConnection connection, string accountUid, string peerUid, string nickname)
    {
        if (string.IsNullOrWhiteSpace(peerUid) || string.IsNullOrWhiteSpace(nickname))
            return;

        var n = nickname.Trim();
        // A nickname equal to the uid adds nothing, so it is ignored.
        if (string.Equals(n, peerUid, StringComparison.Ordinal))
            return;

        using var cmd = connection.CreateCommand();
        // Stranger rows are excluded, and an existing real nickname is never overwritten.
        cmd.CommandText = @"UPDATE user_friend
SET nickname = $nickname
WHERE _acount_uid = $accountUid
  AND user_uid = $peerUid
  AND is_friend = 1
  AND (
        nickname IS NULL
        OR nickname = ''
        OR nickname = user_uid
      )";
        cmd.Parameters.AddWithValue("$accountUid", accountUid);
        cmd.Parameters.AddWithValue("$peerUid", peerUid);
        cmd.Parameters.AddWithValue("$nickname", n);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Adds or refreshes one friend without touching other rows. Nothing happens for a null friend
    /// or a blank uid.
    /// </summary>
    public static void UpsertFriend(SqliteConnection connection, string accountUid, ImRosterFriend friend)
    {
        if (friend == null || string.IsNullOrWhiteSpace(friend.UserId))
            return;

        var peerUid = friend.UserId;

        // The stranger row is removed first, so the insert below does not leave two rows for the
        // same peer.
        using (var removeStranger = connection.CreateCommand())
        {
            removeStranger.CommandText = @"DELETE FROM user_friend
WHERE _acount_uid = $accountUid
  AND user_uid = $userUid
  AND is_friend = 0";
            removeStranger.Parameters.AddWithValue("$accountUid", accountUid);
            removeStranger.Parameters.AddWithValue("$userUid", peerUid);
            removeStranger.ExecuteNonQuery();
        }

        using (var check = connection.CreateCommand())
        {
            check.CommandText = @"SELECT 1
FROM user_friend
WHERE _acount_uid = $accountUid AND user_uid = $userUid AND is_friend = 1
LIMIT 1";
            check.Parameters.AddWithValue("$accountUid", accountUid);
            check.Parameters.AddWithValue("$userUid", peerUid);
            if (check.ExecuteScalar() != null)
            {
                using var upd = connection.CreateCommand();
                // Text fields are replaced only by non-empty inputs. Block and live status are
                // always overwritten, with live status reduced to online or offline.
                upd.CommandText = @"UPDATE user_friend
SET nickname = CASE WHEN $nickname != '' THEN $nickname ELSE nickname END,
    friendremark = CASE WHEN $remark != '' THEN $remark ELSE friendremark END,
    _avatar_name = CASE WHEN $avatar != '' THEN $avatar ELSE _avatar_name END,
    whatsup = CASE WHEN $whatsup != '' THEN $whatsup ELSE whatsup END,
    user_sex = CASE WHEN $userSex != '' THEN $userSex ELSE user_sex END,
    public_key = CASE WHEN $publicKey != '' THEN $publicKey ELSE public_key END,
    block = $block,
    live_status = $liveStatus,
    is_friend = 1
WHERE _acount_uid = $accountUid
  AND user_uid = $userUid
  AND is_friend = 1";
                upd.Parameters.AddWithValue("$accountUid", accountUid);
                upd.Parameters.AddWithValue("$userUid", peerUid);
                upd.Parameters.AddWithValue("$nickname", friend.Nickname ?? string.Empty);
                upd.Parameters.AddWithValue("$remark", friend.FriendRemark ?? string.Empty);
                upd.Parameters.AddWithValue("$avatar", friend.AvatarFileName ?? string.Empty);
                upd.Parameters.AddWithValue("$whatsup", friend.WhatsUp ?? string.Empty);
                upd.Parameters.AddWithValue("$userSex", friend.UserSex ?? string.Empty);
                upd.Parameters.AddWithValue("$publicKey", friend.PublicKey ?? string.Empty);
                upd.Parameters.AddWithValue("$block", friend.Block);
                upd.Parameters.AddWithValue("$liveStatus", friend.LiveStatus == ImPresenceService.LiveStatusOnline ? ImPresenceService.LiveStatusOnline : ImPresenceService.LiveStatusOffline);
                upd.ExecuteNonQuery();
                return;
            }
        }

        // Reached when no friend row exists for the exact uid. The new row gets mute 0.
        using var insert = connection.CreateCommand();
        insert.CommandText = @"INSERT INTO user_friend (
    _acount_uid, _avatar_name, whatsup, user_uid, nickname, user_sex,
    friendremark, friendmute, is_friend, block, live_status, public_key
) VALUES (
    $accountUid, $avatar, $whatsup, $userUid, $nickname, $userSex,
    $remark, 0, 1, $block, $liveStatus, $publicKey
)";
        insert.Parameters.AddWithValue("$accountUid", accountUid);
        insert.Parameters.AddWithValue("$avatar", friend.AvatarFileName ?? string.Empty);
        insert.Parameters.AddWithValue("$whatsup", friend.WhatsUp ?? string.Empty);
        insert.Parameters.AddWithValue("$userUid", peerUid);
        insert.Parameters.AddWithValue("$nickname", friend.Nickname ?? string.Empty);
        insert.Parameters.AddWithValue("$userSex", friend.UserSex ?? string.Empty);
        insert.Parameters.AddWithValue("$remark", friend.FriendRemark ?? string.Empty);
        insert.Parameters.AddWithValue("$block", friend.Block);
        insert.Parameters.AddWithValue("$liveStatus", friend.LiveStatus == ImPresenceService.LiveStatusOnline ? ImPresenceService.LiveStatusOnline : ImPresenceService.LiveStatusOffline);
        insert.Parameters.AddWithValue("$publicKey", friend.PublicKey ?? string.Empty);
        insert.ExecuteNonQuery();
    }

    /// <summary>
    /// Deletes every row for the peer. By default it re-adds the peer as a stranger, keeping the
    /// nickname, avatar, public key and status text.
    /// </summary>
    public static void RemoveFriend(SqliteConnection connection, string accountUid, string peerUid, bool keepAsStranger = true)
    {
        if (string.IsNullOrWhiteSpace(peerUid))
            return;

        string? nickname = null;
        string? avatarFileName = null;
        string? publicKey = null;
        string? whatsUp = null;
        // The profile is read before the delete because the delete removes the only copy.
        if (keepAsStranger)
        {
            using var read = connection.CreateCommand();
            read.CommandText = @"SELECT nickname, _avatar_name, public_key, whatsup
FROM user_friend
WHERE _acount_uid = $accountUid AND user_uid = $peerUid
LIMIT 1";
            read.Parameters.AddWithValue("$accountUid", accountUid);
            read.Parameters.AddWithValue("$peerUid", peerUid);
            using var reader = read.ExecuteReader();
            if (reader.Read())
            {
                nickname = reader.IsDBNull(0) ? null : reader.GetString(0);
                avatarFileName = reader.IsDBNull(1) ? null : reader.GetString(1);
                publicKey = reader.IsDBNull(2) ? null : reader.GetString(2);
                whatsUp = reader.IsDBNull(3) ? null : reader.GetString(3);
            }
        }

        using (var cmd = connection.CreateCommand())
        {
            // No is_friend filter: friend and stranger rows for the uid both go.
            cmd.CommandText = @"DELETE FROM user_friend
WHERE _acount_uid = $accountUid AND user_uid = $peerUid";
            cmd.Parameters.AddWithValue("$accountUid", accountUid);
            cmd.Parameters.AddWithValue("$peerUid", peerUid);
            cmd.ExecuteNonQuery();
        }

        if (keepAsStranger)
        {
            // Remark, sex, mute and block are not carried over, so the new stranger row has block
            // 0. When nothing was read, the row is created with empty fields.
            UpsertStranger(connection, accountUid, peerUid, nickname, avatarFileName, publicKey, whatsUp);
        }
    }

    /// <summary>
    /// Maps text typed by the user to a friend's uid by exact match against the uid, the remark or
    /// the nickname. Stranger rows are never matched.
    /// </summary>
    public static bool TryResolveUserUidByDisplayOrUid(SqliteConnection connection, string accountUid, string? displayOrUid, out string userUid)
    {
        userUid = string.Empty;
        if (string.IsNullOrWhiteSpace(displayOrUid))
            return false;

        using var cmd = connection.CreateCommand();
        // No ORDER BY, so when several friends match, such as two with the same nickname, which
        // uid is returned is up to SQLite.
        cmd.CommandText = @"SELECT user_uid
FROM user_friend
WHERE _acount_uid = $accountUid
  AND is_friend = 1
  AND (
        user_uid = $keyword
        OR friendremark = $keyword
        OR nickname = $keyword
      )
LIMIT 1";
        cmd.Parameters.AddWithValue("$accountUid", accountUid);
        cmd.Parameters.AddWithValue("$keyword", displayOrUid);
        var v = cmd.ExecuteScalar();
        if (v == null || v == DBNull.Value)
            return false;

        userUid = Convert.ToString(v) ?? string.Empty;
        // A matched row whose uid is NULL or blank still reports failure.
        return !string.IsNullOrWhiteSpace(userUid);
    }
}
