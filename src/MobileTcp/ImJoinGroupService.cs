/*
 * Looks up a group's profile in the local per-user database and joins a group from a shared
 * contact card. TryGetLocalGroupProfile needs the database key manager to be initialized and a
 * login user id. It first asks GroupRepository for a direct profile match, then scans all stored
 * groups using PeerSessionIdHelper.Equals and reports the id in its stored form.
 * JoinFromContactCardAsync calls the invite HTTP API. Only after the server accepts does it mark
 * groupInfo as joined, raise the member count and persist the record through ImCreateGroupService.
 */
using System.Text.Json;
using PigeonChat.Infrastructure;
using PigeonChat.LocalDb;
using PigeonChat.MobileTcp.Models;
using PigeonChat.Services;

namespace PigeonChat.MobileTcp;

public static class ImJoinGroupService
{
    /// <summary>
    /// Source codes passed as the first argument of ImHttpApi.InviteToGroupAsync to say how the
    /// join started; the contact-card flow below sends SrcFromContactCard.
    /// </summary>
    public const string SrcFromQrCode = "1";
    public const string SrcFromContactCard = "2";

    /// <summary>
    /// 本地查询群资料（不请求服务端）。
    /// </summary>
    public static bool TryGetLocalGroupProfile(
        string groupId,
        out string resolvedGroupId,
        out string displayName,
        out string? memberCount,
        out string? avatarFileName)
    {
        // Null or blank input becomes empty, and the outputs default to the trimmed id with no
        // count or avatar, so callers still get display text when the method returns false.
        resolvedGroupId = groupId?.Trim() ?? string.Empty;
        displayName = resolvedGroupId;
        memberCount = null;
        avatarFileName = null;

        if (string.IsNullOrWhiteSpace(resolvedGroupId) || !DatabaseKeyManager.IsInitialized)
        {
            return false;
        }

        var loginUserId = MobileTcpDebugLoginSettings.LoginUserId;
        if (string.IsNullOrWhiteSpace(loginUserId))
        {
            return false;
        }

        try
        {
            using var db = LocalDbContext.Open(loginUserId);
            if (GroupRepository.TryGetProfile(
                    db.Connection,
                    loginUserId,
                    resolvedGroupId,
                    out displayName,
                    out _,
                    out memberCount,
                    out avatarFileName,
                    out _))
            {
                return true;
            }

            // Fallback for when the direct lookup misses: PeerSessionIdHelper.Equals decides the
            // match, and resolvedGroupId is replaced by the id as stored in the row.
            foreach (var row in GroupRepository.LoadAll(db.Connection, loginUserId))
            {
                if (row is null || string.IsNullOrWhiteSpace(row.GroupId))
                {
                    continue;
                }

                if (!PeerSessionIdHelper.Equals(row.GroupId, resolvedGroupId))
                {
                    continue;
                }

                resolvedGroupId = row.GroupId;
                // A blank stored group name falls back to the group id as the display name.
                displayName = string.IsNullOrWhiteSpace(row.GroupName) ? resolvedGroupId : row.GroupName;
                memberCount = row.MemberCount;
                avatarFileName = row.AvatarFileName;
                return true;
            }
        }
        catch (Exception ex)
        {
            // Any failure while opening or reading the database is only logged, and the method
            // returns false.
            MobileTcpDebugLoginService.LogStatic($"join group local profile failed: {ex.Message}");
        }

        return false;
    }

    /// <summary>
    /// 名片入群。
    /// </summary>
    public static async Task<bool> JoinFromContactCardAsync(
        string groupId,
        string sharedByUid,
        string sharedByNickname,
        string myUid,
        string myNickname,
        ImGroupInfo groupInfo,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(groupId)
            || string.IsNullOrWhiteSpace(sharedByUid)
            || string.IsNullOrWhiteSpace(myUid)
            || groupInfo is null)
        {
            return false;
        }

        var gid = groupId.Trim();
        // One invitee row of group id, own uid and display name, where a blank nickname falls back
        // to the uid.
        var nameList = new List<IReadOnlyList<string>>
        {
            new[]
            {
                gid,
                myUid.Trim(),
                string.IsNullOrWhiteSpace(myNickname) ? myUid.Trim() : myNickname.Trim()
            }
        };

        // The sharer of the card is passed as the inviter, again with the nickname falling back to
        // the uid; if the server rejects the invite, nothing local is changed.
        if (!await ImHttpApi.InviteToGroupAsync(
                SrcFromContactCard,
                sharedByUid.Trim(),
                string.IsNullOrWhiteSpace(sharedByNickname) ? sharedByUid.Trim() : sharedByNickname.Trim(),
                gid,
                nameList,
                cancellationToken))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(groupInfo.GroupId))
        {
            groupInfo.GroupId = gid;
        }

        groupInfo.IsInGroup = "1";
        // Only a count that parses as a non-negative integer is bumped, for example "12" becomes
        // "13"; other text is kept unchanged.
        if (int.TryParse(groupInfo.MemberCount, out var memberCount) && memberCount >= 0)
        {
            groupInfo.MemberCount = (memberCount + 1).ToString();
        }

        ImCreateGroupService.PersistLocal(myUid.Trim(), groupInfo);
        MobileTcpDebugLoginService.LogStatic($"join group from contact card ok gid={gid}");
        return true;
    }
}
