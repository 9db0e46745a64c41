/*
 * Handles leaving a group and MT66 "members removed" notices. LeaveAsync requires a login, refuses
 * group owners, sends a one-row quit request, then reuses the dismiss service's local cleanup and
 * raises GroupLeft with a null hint. TryApplyMt66RemoveMembers parses the removed user ids. If the
 * current account is among them, it wipes the group locally and raises GroupLeft with a kicked
 * hint, producing no chat message. Otherwise it lowers the local member count, returns a system
 * message and raises GroupMembersChanged. Unlike a dismiss, both removal outcomes are applied at
 * once rather than deferred.
 */
using PigeonChat.LocalDb;
using PigeonChat.Localization;
using PigeonChat.MobileTcp.Models;

namespace PigeonChat.MobileTcp;

/// <summary>
/// MT67 退出群（本人主动 / 被动系统提示）。
/// </summary>
public static class ImGroupLeaveService
{
    public const int SortRemoveMembers = 3;

    /// <summary>
    /// Arguments are the group id and a hint; the hint is null for a voluntary leave and the "you
    /// were removed" text when kicked.
    /// </summary>
    public static event Action<string, string?>? GroupLeft;
    public static event Action<string>? GroupMembersChanged;

    /// <summary>
    /// Blank actor or target names fall back to localized generic labels; other names are trimmed.
    /// </summary>
    public static string FormatRemovedMembersHint(string? removedNickName, string? beRemovedNickName)
    {
        var actor = string.IsNullOrWhiteSpace(removedNickName) ? L10n.S("Tcp_Someone") : removedNickName.Trim();
        var target = string.IsNullOrWhiteSpace(beRemovedNickName) ? L10n.S("Tcp_Member") : beRemovedNickName.Trim();
        return L10n.F("TcpSys_RemovedFromGroup", actor, target);
    }

    public static string FormatKickedHint(string? groupName)
    {
        var name = string.IsNullOrWhiteSpace(groupName) ? L10n.S("Tcp_GroupChat") : groupName.Trim();
        return L10n.F("TcpSys_YouWereRemoved", name);
    }

    public static async Task<(bool Success, string? ErrorDetail)> LeaveAsync(
        string groupId,
        string? myNicknameInGroup,
        CancellationToken cancellationToken = default)
    {
        var gid = groupId?.Trim();
        if (string.IsNullOrEmpty(gid))
            return (false, L10n.S("TcpErr_InvalidGroup"));

        var accountUid = MobileTcpDebugLoginSettings.LoginUserId;
        // Unlike DismissAsync, an empty login id is rejected here before any database or network
        // access.
        if (string.IsNullOrWhiteSpace(accountUid))
            return (false, L10n.S("Common_NotLoggedIn"));

        if (DatabaseKeyManager.IsInitialized)
        {
            using var ctx = LocalDbContext.Open(accountUid);
            // Owners are refused with a localized hint, but only when the local database can
            // confirm ownership.
            if (GroupRepository.IsGroupOwner(ctx.Connection, accountUid, gid))
                return (false, L10n.S("Main_LeaveOwnerHint"));
        }

        // A blank in-group nickname falls back to the account id.
        var nick = string.IsNullOrWhiteSpace(myNicknameInGroup) ? accountUid : myNicknameInGroup.Trim();
        // One row with the layout [groupId, userId, nickname], the same shape BuildMemberRows
        // produces for kicks.
        var rows = new IReadOnlyList<string>[] { new[] { gid, accountUid, nick } };

        var ok = await ImHttpApi.DeleteOrQuitGroupMembersAsync(
            accountUid,
            nick,
            gid,
            rows,
            cancellationToken).ConfigureAwait(false);

        if (!ok)
            return (false, L10n.S("TcpErr_LeaveFailed"));

        // Leaving reuses the dismiss cleanup, so the conversation, the group row and the unread
        // session go the same way as for a dismissed group.
        ImGroupDismissService.ApplyLocalDismiss(accountUid, gid);
        GroupLeft?.Invoke(gid, null);

        MobileTcpDebugLoginService.LogStatic($"group leave ok gid={gid}");
        return (true, null);
    }

    /// <summary>
    /// Always returns true. systemMessage stays null on a missing group id, missing fields, or when
    /// the current account was removed.
    /// </summary>
    public static bool TryApplyMt66RemoveMembers(
        Protocal protocal,
        MsgBody4Group body,
        GroupSystemMessage systemMsg,
        out ImIncomingGroupMessage? systemMessage)
    {
        systemMessage = null;

        var gid = body.ToGroupId?.Trim();
        if (string.IsNullOrEmpty(gid))
            return true;

        // RemovedUid is the acting user; BeRemovedUid is a comma-separated list of removed ids.
        var actorUid = systemMsg.RemovedUid?.Trim() ?? string.Empty;
        var removedCsv = systemMsg.BeRemovedUid?.Trim() ?? string.Empty;
        if (string.IsNullOrEmpty(actorUid) || string.IsNullOrEmpty(removedCsv))
        {
            MobileTcpDebugLoginService.LogStatic("MT66 remove-members fields invalid");
            return true;
        }

        var accountUid = MobileTcpDebugLoginSettings.LoginUserId;
        // Trimmed, deduplicated ids, e.g. "a, b,,a" gives [a, b].
        var removedIds = SplitCsvIds(removedCsv);
        var isSelfRemoved = false;
        foreach (var uid in removedIds)
        {
            if (string.Equals(uid, accountUid, StringComparison.Ordinal))
            {
                isSelfRemoved = true;
                break;
            }
        }

        var hint = FormatRemovedMembersHint(systemMsg.RemovedNickName, systemMsg.BeRemovedNickName);

        var fp = protocal.FingerPrint ?? string.Empty;
        var parentFp = string.IsNullOrWhiteSpace(body.ParentFingerPrint) ? fp : body.ParentFingerPrint;
        // Unlike the dismiss path, the last fallback is the actor id rather than an empty string.
        var fromUid = body.FromUserId ?? protocal.From ?? actorUid;

        if (isSelfRemoved)
        {
            // Uses the locally stored group name when one exists, otherwise the raw group id.
            var kickedHint = FormatKickedHint(
                TryResolveGroupName(accountUid, gid) ?? gid);

            ImGroupDismissService.ApplyLocalDismiss(accountUid, gid);
            GroupLeft?.Invoke(gid, kickedHint);
            MobileTcpDebugLoginService.LogStatic(
                $"MT66 remove-members self-removed gid={gid}, hintLen={kickedHint?.Length ?? 0}");
            return true;
        }

        // The count drops by the number of distinct ids, e.g. "u1,u2,u2" gives -2. A list such as
        // ",," yields no ids and no adjustment.
        if (removedIds.Count > 0)
            AdjustLocalMemberCount(accountUid, gid, -removedIds.Count);

        systemMessage = new ImIncomingGroupMessage
        {
            FingerPrint = fp,
            ProtocolFingerPrint = fp,
            ParentFingerPrint = parentFp,
            FromUserId = fromUid,
            GroupId = gid,
            SenderDisplayName = systemMsg.RemovedNickName?.Trim() ?? fromUid,
            PlainText = hint,
            MessageType = MobileTcpProtocol.MessageTypeGroupChatSystemEvent,
            ServerTimestamp = protocal.Sm > 0 ? protocal.Sm : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            IsSelfMultiDeviceSync = string.Equals(fromUid, accountUid, StringComparison.Ordinal)
        };

        GroupMembersChanged?.Invoke(gid);
        MobileTcpDebugLoginService.LogStatic(
            $"MT66 remove-members applied gid={gid}, removed={removedIds.Count}, hintLen={hint?.Length ?? 0}");
        return true;
    }

    /// <summary>
    /// Splits on commas, trims each part, and drops empty and repeated ids (ordinal comparison),
    /// keeping first-seen order.
    /// </summary>
    private static List<string> SplitCsvIds(string csv)
    {
        var list = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var raw in csv.Split(','))
        {
            var id = raw.Trim();
            if (id.Length == 0 || !seen.Add(id))
                continue;
            list.Add(id);
        }

        return list;
    }

    /// <summary>
    /// Returns null when the database is not ready, the group is unknown, or any error occurs.
    /// </summary>
    private static string? TryResolveGroupName(string accountUid, string groupId)
    {
        if (!DatabaseKeyManager.IsInitialized)
            return null;
        try
        {
            using var ctx = LocalDbContext.Open(accountUid);
            if (GroupRepository.TryGetDisplayInfo(ctx.Connection, accountUid, groupId, out var name, out _))
                return name;
        }
        catch
        {
            // ignore
        }

        return null;
    }

    /// <summary>
    /// No-op for a missing key, blank ids or a zero delta; failures are logged and not rethrown.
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
            MobileTcpDebugLoginService.LogStatic($"MT66 remove-members count adjust failed gid={groupId}: {ex.Message}");
        }
    }
}
