/*
 * Handles inviting and kicking members, and MT66 "members invited" notices. InviteAsync and
 * KickAsync build deduplicated rows, call the server, and on success shift the local member count
 * by the row count and raise GroupMembersChanged. TryApplyMt66InviteMembers skips live-location
 * temporary groups. Otherwise it updates the local group record or count, raises
 * GroupMembersChanged, and returns a system message for the chat. ApplyMemberCountFromInvite picks
 * between storing the server's group entity and adjusting the local count, depending on what the
 * notice carries.
 */
using PigeonChat.LocalDb;
using PigeonChat.Localization;
using PigeonChat.MobileTcp.Models;

namespace PigeonChat.MobileTcp;

/// <summary>
/// MT65 群内拉人 / 踢人：HTTP 成功后本地计数刷新 + 群成员 MT66 系统提示。
/// </summary>
public static class ImGroupMemberManageService
{
    /// <summary>MT66 invite-members（group-members 带 invited）。</summary>
    public const int SortInviteMembers = 2;

    /// <summary>群成员增减变化（成员页可刷新）。</summary>
    public static event Action<string>? GroupMembersChanged;

    /// <summary>
    /// Blank inviter or invitee names fall back to localized generic labels; other values are
    /// trimmed.
    /// </summary>
    public static string FormatInviteHint(string? invitedNickName, string? beInvitedNames)
    {
        var invited = string.IsNullOrWhiteSpace(invitedNickName)
            ? L10n.S("Tcp_Someone")
            : invitedNickName.Trim();
        var targets = string.IsNullOrWhiteSpace(beInvitedNames)
            ? L10n.S("Tcp_Member")
            : beInvitedNames.Trim();
        return L10n.F("TcpSys_Invited", invited, targets);
    }

    /// <summary>
    /// Returns false for a blank group or inviter, an empty list, or no usable rows. The local
    /// count is changed in the inviter's own database.
    /// </summary>
    public static async Task<bool> InviteAsync(
        string groupId,
        string inviteUid,
        string inviteNickname,
        IReadOnlyList<ImGroupMemberDto> invitees,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(groupId) || string.IsNullOrWhiteSpace(inviteUid) || invitees == null || invitees.Count == 0)
            return false;

        var rows = BuildMemberRows(groupId, invitees);
        if (rows.Count == 0)
            return false;

        var ok = await ImHttpApi.InviteToGroupAsync(
            "0",
            inviteUid,
            inviteNickname ?? string.Empty,
            groupId,
            rows,
            cancellationToken).ConfigureAwait(false);

        if (ok)
        {
            // The delta is the deduplicated row count, e.g. three invitees with one repeated user
            // id add 2.
            AdjustLocalMemberCount(inviteUid, groupId, rows.Count);
            GroupMembersChanged?.Invoke(groupId);
        }

        return ok;
    }

    /// <summary>
    /// Mirrors InviteAsync but posts to the delete-or-quit endpoint and lowers the count by the
    /// number of distinct targets.
    /// </summary>
    public static async Task<bool> KickAsync(
        string groupId,
        string operatorUid,
        string operatorNickname,
        IReadOnlyList<ImGroupMemberDto> targets,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(groupId) || string.IsNullOrWhiteSpace(operatorUid) || targets == null || targets.Count == 0)
            return false;

        var rows = BuildMemberRows(groupId, targets);
        if (rows.Count == 0)
            return false;

        var ok = await ImHttpApi.DeleteOrQuitGroupMembersAsync(
            operatorUid,
            operatorNickname ?? string.Empty,
            groupId,
            rows,
            cancellationToken).ConfigureAwait(false);

        if (ok)
        {
            AdjustLocalMemberCount(operatorUid, groupId, -rows.Count);
            GroupMembersChanged?.Invoke(groupId);
        }

        return ok;
    }

    /// <summary>
    /// Always returns true. systemMessage stays null on a missing group id, missing inviter or
    /// invitee fields, or a live-location temporary group.
    /// </summary>
    public static bool TryApplyMt66InviteMembers(
        Protocal protocal,
        MsgBody4Group body,
        GroupSystemMessage systemMsg,
        out ImIncomingGroupMessage? systemMessage)
    {
        systemMessage = null;

        var gid = body.ToGroupId?.Trim();
        if (string.IsNullOrEmpty(gid))
            return true;

        var invited = systemMsg.Invited?.Trim();
        var beInvited = systemMsg.BeInvited?.Trim();
        if (string.IsNullOrEmpty(invited) || string.IsNullOrEmpty(beInvited))
        {
            MobileTcpDebugLoginService.LogStatic("MT66 invite-members fields invalid");
            return true;
        }

        var accountUid = MobileTcpDebugLoginSettings.LoginUserId;
        // A parsed entity gets the notice's group id and an in-group value of "1" when those
        // fields are blank, so it can be persisted as a roster entry.
        var serverEntity = systemMsg.TryParseGroupEntity();
        if (serverEntity != null)
        {
            if (string.IsNullOrWhiteSpace(serverEntity.GroupId))
                serverEntity.GroupId = gid;
            if (string.IsNullOrWhiteSpace(serverEntity.IsInGroup))
                serverEntity.IsInGroup = "1";
        }

        // The group is skipped if either the server entity or the local record marks it as a
        // live-location temporary group; then no count change, event or message happens.
        if ((serverEntity?.IsLiveLocationTempGroup() == true)
            || IsLocalLiveLocationTempGroup(accountUid, gid))
        {
            MobileTcpDebugLoginService.LogStatic($"MT66 invite-members skip live-location temp gid={gid}");
            return true;
        }

        // The count is updated before the event, so listeners that refresh read the new value.
        ApplyMemberCountFromInvite(accountUid, gid, serverEntity, beInvited);
        GroupMembersChanged?.Invoke(gid);

        var hint = FormatInviteHint(invited, beInvited);
        var fp = protocal.FingerPrint ?? string.Empty;
        var parentFp = string.IsNullOrWhiteSpace(body.ParentFingerPrint) ? fp : body.ParentFingerPrint;
        var fromUid = body.FromUserId ?? protocal.From ?? string.Empty;

        systemMessage = new ImIncomingGroupMessage
        {
            FingerPrint = fp,
            ProtocolFingerPrint = fp,
            ParentFingerPrint = parentFp,
            FromUserId = fromUid,
            GroupId = gid,
            SenderDisplayName = invited,
            PlainText = hint,
            MessageType = MobileTcpProtocol.MessageTypeGroupChatSystemEvent,
            ServerTimestamp = protocal.Sm > 0 ? protocal.Sm : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            IsSelfMultiDeviceSync = string.Equals(fromUid, accountUid, StringComparison.Ordinal)
        };

        MobileTcpDebugLoginService.LogStatic($"MT66 invite-members applied gid={gid}, hintLen={hint?.Length ?? 0}");
        return true;
    }

    /// <summary>
    /// Three cases. If a roster-eligible entity has a parseable non-negative count, that entity is
    /// stored as-is. If the count is unusable, the local count is copied in, stored, then raised by
    /// the invitee count (local 5, "x,y" gives 7). With no entity, or one not in the roster, only
    /// the invitee count is added.
    /// </summary>
    private static void ApplyMemberCountFromInvite(
        string accountUid,
        string groupId,
        ImGroupInfo? serverGroup,
        string? beInvitedNames)
    {
        // Counts non-blank comma parts without deduplication, e.g. "a, ,b" gives 2.
        var inviteeCount = CountCsvParts(beInvitedNames);

        if (serverGroup != null && serverGroup.ShouldIncludeInRoster())
        {
            if (int.TryParse(serverGroup.MemberCount?.Trim(), out var serverCount) && serverCount >= 0)
            {
                ImCreateGroupService.PersistLocal(accountUid, serverGroup);
                return;
            }

            // With no positive local count, the entity keeps its unusable count value when
            // persisted.
            var localCount = TryGetLocalMemberCount(accountUid, groupId);
            if (localCount.HasValue)
                serverGroup.MemberCount = localCount.Value.ToString();

            ImCreateGroupService.PersistLocal(accountUid, serverGroup);
            if (inviteeCount > 0)
                AdjustLocalMemberCount(accountUid, groupId, inviteeCount);
            return;
        }

        if (inviteeCount > 0)
            AdjustLocalMemberCount(accountUid, groupId, inviteeCount);
    }

    /// <summary>
    /// Returns a count only when it is positive; a missing key, blank ids, a zero count or any
    /// error give null.
    /// </summary>
    private static int? TryGetLocalMemberCount(string accountUid, string groupId)
    {
        if (!DatabaseKeyManager.IsInitialized || string.IsNullOrWhiteSpace(accountUid)
                                               || string.IsNullOrWhiteSpace(groupId))
            return null;
        try
        {
            using var ctx = LocalDbContext.Open(accountUid);
            if (GroupRepository.TryGetMemberGridMeta(
                    ctx.Connection,
                    accountUid,
                    groupId,
                    out _,
                    out _,
                    out var count)
                && count > 0)
            {
                return count;
            }
        }
        catch
        {
            // ignore
        }

        return null;
    }

    private static int CountCsvParts(string? csv)
    {
        var n = 0;
        foreach (var raw in (csv ?? string.Empty).Split(','))
        {
            if (!string.IsNullOrWhiteSpace(raw))
                n++;
        }

        return n;
    }

    /// <summary>
    /// Any lookup error is treated as "not a temporary group".
    /// </summary>
    private static bool IsLocalLiveLocationTempGroup(string accountUid, string groupId)
    {
        if (!DatabaseKeyManager.IsInitialized || string.IsNullOrWhiteSpace(accountUid)
                                               || string.IsNullOrWhiteSpace(groupId))
            return false;
        try
        {
            using var ctx = LocalDbContext.Open(accountUid);
            var type = GroupRepository.TryGetGroupType(ctx.Connection, accountUid, groupId);
            return string.Equals(type, ImGroupInfo.LiveLocationTempGroupType, StringComparison.Ordinal);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Produces [groupId, userId, nickname] rows, skipping blank or repeated user ids and using the
    /// user id when the nickname is blank.
    /// </summary>
    private static List<IReadOnlyList<string>> BuildMemberRows(string groupId, IReadOnlyList<ImGroupMemberDto> members)
    {
        var rows = new List<IReadOnlyList<string>>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var m in members)
        {
            var uid = m.UserId?.Trim();
            if (string.IsNullOrEmpty(uid) || !seen.Add(uid))
                continue;
            var nick = string.IsNullOrWhiteSpace(m.Nickname) ? uid : m.Nickname.Trim();
            rows.Add(new[] { groupId, uid, nick });
        }

        return rows;
    }

    /// <summary>
    /// Same rules as in the leave service: no-op on a missing key, blank ids or a zero delta, and
    /// errors are logged only.
    /// </summary>
    private static void AdjustLocalMemberCount(string accountUid, string groupId, int delta)
    {
        if (!DatabaseKeyManager.IsInitialized || string.IsNullOrWhiteSpace(accountUid)
                                             || string.IsNullOrWhiteSpace(groupId) || delta == 0)
            return;

        try
        {
            using var ctx = LocalDbContext.Open(accountUid);
            GroupRepository.AdjustMemberCount(ctx.Connection, accountUid, groupId, delta);
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic($"adjust group member count failed gid={groupId}: {ex.Message}");
        }
    }
}
