/*
 * Creates group chats and stores them locally. CreateAsync builds a member list with duplicates
 * removed that also contains the creator, creates the group over HTTP, and then calls
 * PersistLocal. PersistLocal stores the group, a conversation entry and the group keys. A type 66
 * create notice follows the same PersistLocal path, builds a system hint message for the chat, and
 * returns it to the caller. Both paths raise GroupCreated with the stored group, so listeners see
 * groups created locally and remotely in the same way.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PigeonChat.Infrastructure;
using PigeonChat.LocalDb;
using PigeonChat.Localization;
using PigeonChat.MobileTcp.Models;

namespace PigeonChat.MobileTcp;

/// <summary>新建群聊 — HTTP 创建 + 本地同步。</summary>
public static class ImCreateGroupService
{
    public const int SortCreateGroup = 1;

    /// <summary>
    /// Raised after a group is stored locally, both for groups this client creates and for those
    /// announced by a type 66 notice.
    /// </summary>
    public static event Action<ImGroupInfo>? GroupCreated;

    public static string FormatCreatedHint(string? ownerNickName)
    {
        // A blank owner nickname falls back to a localized generic owner label before it is put
        // into the "created" text.
        var owner = string.IsNullOrWhiteSpace(ownerNickName) ? L10n.S("Tcp_CurrentOwner") : ownerNickName.Trim();
        return L10n.F("TcpSys_Created", owner);
    }

    public static async Task<ImGroupInfo?> CreateAsync(
        IReadOnlyList<ImGroupMemberDto> selectedFriends,
        string? ownerNickname,
        CancellationToken cancellationToken = default)
    {
        // An empty selection throws instead of returning null. Null is reserved for an HTTP call
        // that created no group.
        if (selectedFriends == null || selectedFriends.Count == 0)
        {
            throw new InvalidOperationException(L10n.S("TcpErr_SelectFriendsForGroup"));
        }

        var accountUid = MobileTcpDebugLoginSettings.LoginUserId;
        if (string.IsNullOrWhiteSpace(accountUid))
        {
            throw new InvalidOperationException(L10n.S("Common_NotLoggedIn"));
        }

        var members = BuildMembersIncludingSelf(accountUid, ownerNickname, selectedFriends);
        // A null owner nickname is sent as an empty string.
        var group = await ImHttpApi.CreateGroupAsync(accountUid, ownerNickname ?? string.Empty, members, cancellationToken)
            .ConfigureAwait(false);
        if (group == null)
        {
            return null;
        }

        // Local storage runs before the event, so a listener that reads the database finds the
        // group already there.
        PersistLocal(accountUid, group);
        GroupCreated?.Invoke(group);
        return group;
    }

    public static IReadOnlyList<ImGroupMemberDto> BuildMembersIncludingSelf(
        string accountUid,
        string? ownerNickname,
        IReadOnlyList<ImGroupMemberDto> selectedFriends)
    {
        var list = new List<ImGroupMemberDto>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var friend in selectedFriends)
        {
            var uid = friend.UserId?.Trim();
            // Ids are trimmed and compared ordinally. For example, [A, " A ", "", B] keeps A once
            // and B, skipping the blank entry and the repeat.
            if (string.IsNullOrEmpty(uid) || !seen.Add(uid))
            {
                continue;
            }

            list.Add(new ImGroupMemberDto
            {
                UserId = uid,
                Nickname = friend.Nickname,
                AvatarFileName = friend.AvatarFileName
            });
        }

        // This second empty check catches a selection whose entries all had blank ids, which the
        // caller's count check cannot see.
        if (list.Count == 0)
        {
            throw new InvalidOperationException(L10n.S("TcpErr_SelectFriendsForGroup"));
        }

        // The creator is appended last, unless they were already among the selected entries. In
        // that case the selected entry, with its nickname, is kept.
        if (seen.Add(accountUid))
        {
            list.Add(new ImGroupMemberDto
            {
                UserId = accountUid,
                Nickname = string.IsNullOrWhiteSpace(ownerNickname) ? accountUid : ownerNickname.Trim()
            });
        }

        return list;
    }

    public static void PersistLocal(string accountUid, ImGroupInfo group)
    {
        // The method silently stores nothing, and caches no keys, when the database key is not
        // ready, the account is blank, or the group or its id is missing.
        if (!DatabaseKeyManager.IsInitialized
            || string.IsNullOrWhiteSpace(accountUid)
            || group == null
            || string.IsNullOrWhiteSpace(group.GroupId))
        {
            return;
        }

        try
        {
            using var ctx = LocalDbContext.Open(accountUid);
            GroupRepository.UpsertOne(ctx.Connection, accountUid, group);
            // The new conversation starts with no preview, zero unread messages and the current
            // time, so it shows up as a fresh, empty chat.
            ConversationRepository.UpsertGroupChatAlarm(ctx.Connection, accountUid, new ConversationAlarmRecord
            {
                AlarmType = MobileTcpConst.AlarmTypeGroupChat,
                DataId = group.GroupId,
                Title = string.IsNullOrWhiteSpace(group.GroupName) ? group.GroupId : group.GroupName,
                PreviewContent = string.Empty,
                DateMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                UnreadCount = 0,
                FingerPrint = string.Empty,
                AvatarFileName = group.AvatarFileName
            });
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic($"create group local persist failed: {ex.Message}");
        }

        // Key caching sits outside the try, so the group keys are still cached when the database
        // write failed and was only logged.
        ImGroupChatService.CacheGroupKeys(group.GroupId, group.PublicKey, group.PrivateKey);
    }

    /// <summary>处理 MT66 q=12 创建群系统通知。</summary>
    public static bool TryApplyMt66CreateGroup(
        Protocal protocal,
        MsgBody4Group body,
        GroupSystemMessage systemMsg,
        out ImIncomingGroupMessage? systemMessage)
    {
        systemMessage = null;
        var groupId = body.ToGroupId?.Trim();
        if (string.IsNullOrEmpty(groupId))
        {
            // A notice without a group id is reported as handled, with no system message.
            return true;
        }

        var group = ResolveGroupFromCreateNotify(groupId, systemMsg);
        // Temporary live-location groups are ignored. They are not stored, no event is raised and
        // no hint is produced, but the notice still counts as handled.
        if (group.IsLiveLocationTempGroup())
        {
            MobileTcpDebugLoginService.LogStatic(
                $"MT66 create-group skip live-location temp gid={groupId}");
            return true;
        }

        var self = MobileTcpDebugLoginSettings.LoginUserId;
        PersistLocal(self, group);
        GroupCreated?.Invoke(group);

        var hint = FormatCreatedHint(systemMsg.OwnerNickName);
        var fp = protocal.FingerPrint ?? string.Empty;
        // When the body has no parent fingerprint, the protocol fingerprint is used. The other
        // fingerprint fields copy the protocol value, or an empty string.
        var parentFp = string.IsNullOrWhiteSpace(body.ParentFingerPrint) ? fp : body.ParentFingerPrint;
        // The sender is taken from the body, then from the protocol, then from the owner uid in
        // the notice, and is an empty string if all are missing.
        var fromUid = body.FromUserId ?? protocal.From ?? systemMsg.OwnerUid ?? string.Empty;

        systemMessage = new ImIncomingGroupMessage
        {
            FingerPrint = fp,
            ProtocolFingerPrint = fp,
            ParentFingerPrint = parentFp,
            FromUserId = fromUid,
            GroupId = groupId,
            SenderDisplayName = systemMsg.OwnerNickName?.Trim() ?? fromUid,
            PlainText = hint,
            MessageType = ImGroupChatService.MessageTypeSystemHint,
            ServerTimestamp = protocal.Sm > 0 ? protocal.Sm : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            IsSelfMultiDeviceSync = string.Equals(fromUid, self, StringComparison.Ordinal)
        };

        MobileTcpDebugLoginService.LogStatic(
            $"MT66 create-group applied gid={groupId}, nameLen={group.GroupName?.Length ?? 0}, hintLen={hint?.Length ?? 0}");
        return true;
    }

    private static ImGroupInfo ResolveGroupFromCreateNotify(string groupId, GroupSystemMessage systemMsg)
    {
        // When the notice carries a full group entity, that entity is used and only its blank
        // fields are filled in below.
        var parsed = systemMsg.TryParseGroupEntity();
        if (parsed != null)
        {
            if (string.IsNullOrWhiteSpace(parsed.GroupId))
            {
                parsed.GroupId = groupId;
            }

            if (string.IsNullOrWhiteSpace(parsed.IsInGroup))
            {
                // A group from a create notice is marked as one the user belongs to.
                parsed.IsInGroup = "1";
            }

            if (string.IsNullOrWhiteSpace(parsed.GroupName))
            {
                // The name falls back first to the notice's group name, then to the group id.
                parsed.GroupName = string.IsNullOrWhiteSpace(systemMsg.GroupName)
                    ? groupId
                    : systemMsg.GroupName.Trim();
            }

            if (string.IsNullOrWhiteSpace(parsed.OwnerUserId))
            {
                parsed.OwnerUserId = systemMsg.OwnerUid;
            }

            if (string.IsNullOrWhiteSpace(parsed.OwnerName))
            {
                parsed.OwnerName = systemMsg.OwnerNickName;
            }

            if (string.IsNullOrWhiteSpace(parsed.GroupType))
            {
                parsed.GroupType = ImGroupTypeService.PublicType;
            }

            return parsed;
        }

        // Without a parseable entity, a minimal group is built from the notice fields. It gets the
        // same name fallback, the public group type and membership set.
        var name = string.IsNullOrWhiteSpace(systemMsg.GroupName) ? groupId : systemMsg.GroupName.Trim();
        return new ImGroupInfo
        {
            GroupId = groupId,
            GroupName = name,
            OwnerUserId = systemMsg.OwnerUid,
            OwnerName = systemMsg.OwnerNickName,
            GroupType = ImGroupTypeService.PublicType,
            IsInGroup = "1"
        };
    }
}
