/*
 * Builds the ContactProfileDisplay for a profile card: for the signed-in user, for a peer, or for
 * a friend in the legacy MySQL tables. LoadByPeerUid first tries the local im.db through
 * TryLoadFriendFromImDb and otherwise builds a card from what the caller passed. Both routes end
 * in LoadFriend, which sets the fields that depend on friendship: remark, add source and
 * permission text. Avatars from im.db arrive later, through a callback that sets Avatar on the
 * returned object.
 */
using System.Data.Common;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using MySqlConnector;
using PigeonChat.LocalDb;
using PigeonChat.Localization;
using PigeonChat.Models;
using PigeonChat.MobileTcp;

namespace PigeonChat.Utils;

/// <summary>个人资料数据加载。</summary>
public static class ContactProfileLoader
{
    public static ContactProfileDisplay LoadSelf(User user, ImageSource? avatar, string? userId = null)
    {
        // The id is taken from the explicit argument, else from user.Id when it is positive, else
        // from the login settings.
        var uid = userId ?? (user.Id > 0 ? user.Id.ToString() : MobileTcpDebugLoginSettings.LoginUserId);
        return new ContactProfileDisplay
        {
            UserId = uid,
            DisplayName = string.IsNullOrWhiteSpace(user.Name) ? uid : user.Name,
            Sign = user.Sign,
            Avatar = avatar,
            IsSelf = true,
            IsFriend = false,
            ShowChatActions = false,
            AddSource = L10n.S("Profile_SourceSelf"),
            FriendPermission = "—"
        };
    }

    public static ContactProfileDisplay LoadFriend(
        string peerUid,
        string? displayName,
        ImageSource? avatar,
        string? remark = null,
        string? sign = null,
        bool? isFriend = null,
        bool? isBlocked = null)
    {
        var name = !string.IsNullOrWhiteSpace(displayName) ? displayName! : peerUid;
        // Without relation data the peer is treated as a friend; the blocked state is looked up
        // only when the caller did not supply it.
        var friend = isFriend ?? true;
        var blocked = isBlocked ?? BlockListHelper.IsBlocked(peerUid);
        return new ContactProfileDisplay
        {
            UserId = peerUid,
            DisplayName = name,
            Remark = friend ? remark : null,
            Sign = sign,
            Avatar = avatar,
            IsFriend = friend,
            IsBlocked = blocked,
            // 拉黑后隐藏「发送消息」
            ShowChatActions = !blocked,
            AddSource = friend ? L10n.S("Profile_SourceContacts") : L10n.S("Profile_SourceStranger"),
            FriendPermission = friend ? L10n.S("Profile_PermissionChatOnly") : "—"
        };
    }

    /// <summary>本地 im.db 好友资料（含昵称、备注、个性签名）。</summary>
    public static ContactProfileDisplay? TryLoadFriendFromImDb(string peerUid)
    {
        // Returns null when DatabaseKeyManager is not initialized or there is no id, which sends
        // LoadByPeerUid to its fallback.
        if (!DatabaseKeyManager.IsInitialized || string.IsNullOrWhiteSpace(peerUid))
            return null;

        var ownerUid = MobileTcpDebugLoginSettings.LoginUserId;
        using var context = LocalDbContext.Open(ownerUid);
        if (!FriendRepository.TryGetProfile(
                context.Connection,
                ownerUid,
                peerUid,
                out var nickname,
                out var remark,
                out var sign,
                out var avatar,
                out var createTime))
        {
            return null;
        }

        var isFriend = FriendRepository.IsFriend(context.Connection, ownerUid, peerUid);
        var isBlocked = FriendRepository.IsBlocked(context.Connection, ownerUid, peerUid);
        // The display name is a non-blank remark for a friend, then the nickname, then the raw
        // uid.
        var displayName = isFriend && !string.IsNullOrWhiteSpace(remark)
            ? remark!
            : !string.IsNullOrWhiteSpace(nickname)
                ? nickname!
                : peerUid;

        var profile = LoadFriend(
            peerUid,
            displayName,
            avatar: null,
            remark: isFriend ? remark : null,
            sign: sign,
            isFriend: isFriend,
            isBlocked: isBlocked);
        profile.Nickname = nickname;
        // The profile is returned before the avatar is loaded, and the callback sets Avatar
        // afterwards; the dispatcher passed in is the calling thread's.
        ImAvatarUiHelper.StartLoadUserAvatar(img => profile.Avatar = img,
            peerUid, avatar, displayName, Dispatcher.CurrentDispatcher);

        return profile;
    }

    /// <summary>按 Uid 加载资料（优先本地库，否则构造联系人卡片）。</summary>
    public static ContactProfileDisplay LoadByPeerUid(string peerUid, string? displayName = null,
        ImageSource? avatar = null)
    {
        var fromDb = TryLoadFriendFromImDb(peerUid);
        if (fromDb is not null)
        {
            // The caller's avatar fills in only when Avatar is still null at this point; the
            // callback started above can still overwrite it later.
            if (fromDb.Avatar is null && avatar is not null)
                fromDb.Avatar = avatar;
            return fromDb;
        }

        // With no local record, friendship comes from PeerRelationHelper, and LoadFriend takes the
        // block state from BlockListHelper.
        var isFriend = PeerRelationHelper.IsFriend(peerUid);
        return LoadFriend(peerUid, displayName, avatar, isFriend: isFriend);
    }

    /// <summary>遗留库：bg_user / bg_friend。</summary>
    public static ContactProfileDisplay? TryLoadFriendFromLegacyDb(MySqlConnection connection, int friendId, int selfId)
    {
        // The LEFT JOIN keeps a friend row even when no user matches, so every bu column may be
        // DBNull; only rows with status 1 are read.
        const string sql =
            """
            SELECT bu.id, bu.username, bu.sign, bu.avatar, bf.remark, bu.create_time
            FROM bg_friend bf
            LEFT JOIN bg_user bu ON bf.friend_id = bu.id
            WHERE bf.user_id = @selfId AND bf.friend_id = @friendId AND bf.status = 1
            LIMIT 1
            """;
        using var command = new MySqlCommand(sql, connection);
        command.Parameters.AddWithValue("@selfId", selfId);
        command.Parameters.AddWithValue("@friendId", friendId);
        using var reader = command.ExecuteReader();
        if (!reader.Read())
            return null;

        // A missing user id falls back to the requested friendId.
        var id = reader["id"] is System.DBNull ? friendId.ToString() : reader["id"].ToString()!;
        // DBNull converts to an empty string here, which the blank checks below treat as no
        // remark; Sign and AddTime also become empty rather than null.
        var remark = reader["remark"]?.ToString();
        var username = reader["username"] is System.DBNull ? null : reader["username"].ToString();
        var name = string.IsNullOrWhiteSpace(remark) ? username ?? id : remark!;
        var avatar = ImAvatarUiHelper.CreateLegacyUrlAvatar(reader["avatar"]?.ToString(), name, id);
        return new ContactProfileDisplay
        {
            UserId = id,
            DisplayName = name,
            Remark = remark,
            Sign = reader["sign"]?.ToString(),
            Avatar = avatar,
            IsFriend = true,
            ShowChatActions = true,
            AddSource = L10n.S("Profile_SourceSearch"),
            AddTime = reader["create_time"]?.ToString(),
            FriendPermission = L10n.S("Profile_PermissionChatOnly")
        };
    }
}
