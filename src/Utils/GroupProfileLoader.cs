/*
 * Builds GroupProfileDisplay objects for a group, either from values the caller already has or
 * from the logged-in user's local database. TryLoadFromImDb reads the stored snapshot and passes
 * it through Load, so both paths apply the same display-name fallback.
 */
using System.Windows.Media;
using PigeonChat.LocalDb;
using PigeonChat.Models;
using PigeonChat.MobileTcp;

namespace PigeonChat.Utils;

/// <summary>
/// 群资料读取。
/// </summary>
public static class GroupProfileLoader
{
    public static GroupProfileDisplay Load(string groupId, string displayName, ImageSource? avatar, string? notice = null, string? memberCount = null, string? avatarFileName = null, bool isOwner = false)
    {
        // A blank display name falls back to the group id. For example, name "  " with id "g1"
        // shows "g1".
        var name = !string.IsNullOrWhiteSpace(displayName) ? displayName : groupId;
        return new GroupProfileDisplay
        {
            GroupId = groupId,
            DisplayName = name,
            Notice = notice,
            MemberCount = memberCount,
            AvatarFileName = avatarFileName,
            Avatar = avatar,
            IsOwner = isOwner
        };
    }

    /// <summary>从本地 im.db 读取群资料快照（不加载头像图像）。</summary>
    public static GroupProfileDisplay? TryLoadFromImDb(string groupId)
    {
        // Returns null before the database key manager is initialized and for blank ids. It also
        // returns null when no profile is stored for the group.
        if (!DatabaseKeyManager.IsInitialized || string.IsNullOrWhiteSpace(groupId))
        {
            return null;
        }

        var loginUserId = MobileTcpDebugLoginSettings.LoginUserId;
        using var db = LocalDbContext.Open(loginUserId);
        if (!GroupRepository.TryGetProfile(db.Connection, loginUserId, groupId, out var name, out var notice, out var members, out var avatarFile, out var isOwner))
        {
            return null;
        }

        return Load(groupId, name, avatar: null, notice, members, avatarFile, isOwner);
    }
}
