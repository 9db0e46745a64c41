/*
 * Keeps a group's name in step across the server, the per-account local database and in-process
 * listeners. UpdateAsync handles a rename made by the signed-in user: it validates the input,
 * checks ownership locally when the database key is ready, and calls the HTTP API. Only if that
 * call succeeds does it write the name locally and raise GroupNameChanged.
 * TryApplyMt66GroupNameChanged handles the same change when it arrives as a group system message:
 * it makes sure the group row exists, saves the name, raises the same event and builds a System90
 * chat message with a localized hint. Both paths write through SaveLocalGroupName, which also
 * retitles the group's conversation entry.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using PigeonChat.MobileTcp.Models;

namespace PigeonChat.MobileTcp;

public static class ImGroupNameService
{
    /// <summary>MOBILE-GROUP-CHAT.md：类型 4。</summary>
    public const int SortGroupNameChanged = 4;

    /// <summary>
    /// Arguments are the trimmed group id and the new name. The event is raised synchronously after
    /// the local save attempt, from both UpdateAsync and the MT66 path.
    /// </summary>
    public static event Action<string, string>? GroupNameChanged;

    /// <summary>
    /// Blank inputs are replaced by localized fallbacks, so the hint never has an empty actor or
    /// group name. For example, (null, " Team ") formats with the "someone" text and "Team".
    /// </summary>
    public static string FormatNameChangedHint(string? changedByNickName, string? newGroupName)
    {
        var who = string.IsNullOrWhiteSpace(changedByNickName) ? Localization.L10n.S("Tcp_Someone") : changedByNickName.Trim();
        var gn = string.IsNullOrWhiteSpace(newGroupName) ? Localization.L10n.S("Tcp_GroupChat") : newGroupName.Trim();
        return Localization.L10n.F("TcpSys_NameChanged", who, gn);
    }

    public static async Task<(bool Ok, string NewName)> UpdateAsync(
        string groupId,
        string newGroupName,
        string modifyByUid,
        string? modifyByNickname,
        CancellationToken cancellationToken = default)
    {
        var gid = groupId?.Trim();
        var name = newGroupName?.Trim() ?? string.Empty;
        // The checks run in this order, and a blank group id or a blank uid returns (false, "")
        // while a blank name throws. So a name of "   " trims to empty and throws, but a blank
        // group id returns false before the name is looked at.
        if (string.IsNullOrEmpty(gid))
            return (false, string.Empty);
        if (string.IsNullOrEmpty(name))
            throw new InvalidOperationException(Localization.L10n.S("TcpErr_GroupNameEmpty"));
        if (string.IsNullOrWhiteSpace(modifyByUid))
            return (false, string.Empty);

        // The owner check runs only when the local database key is ready. Otherwise no local
        // ownership check is made before the HTTP call.
        if (LocalDb.DatabaseKeyManager.IsInitialized)
        {
            using var db = LocalDb.LocalDbContext.Open(modifyByUid);
            if (!LocalDb.GroupRepository.IsGroupOwner(db.Connection, modifyByUid, gid))
                throw new InvalidOperationException(Localization.L10n.S("Main_RenameGroupOwnerOnly"));
        }

        // A false result from the API leaves local data and listeners untouched.
        if (!await ImHttpApi.ModifyGroupNameAsync(name, gid, modifyByUid, modifyByNickname ?? string.Empty, cancellationToken))
            return (false, string.Empty);

        // The local write comes before the event, so handlers that read the database see the new
        // name. The exception is when SaveLocalGroupName skipped the write or failed, which it
        // only logs.
        SaveLocalGroupName(modifyByUid, gid, name);
        GroupNameChanged?.Invoke(gid, name);
        MobileTcpDebugLoginService.LogStatic($"group name updated gid={gid}, name={name}");
        return (true, name);
    }

    public static void SaveLocalGroupName(string accountUid, string groupId, string groupName)
    {
        // Returns quietly when the key is not ready or any argument is blank. It updates both the
        // group row and the group-chat conversation title on one connection. Any exception is
        // caught and logged, not rethrown.
        if (!LocalDb.DatabaseKeyManager.IsInitialized
            || string.IsNullOrWhiteSpace(accountUid)
            || string.IsNullOrWhiteSpace(groupId)
            || string.IsNullOrWhiteSpace(groupName))
            return;

        try
        {
            using var db = LocalDb.LocalDbContext.Open(accountUid);
            LocalDb.GroupRepository.UpdateGroupName(db.Connection, accountUid, groupId, groupName);
            LocalDb.ConversationRepository.UpdateAlarmTitle(db.Connection, accountUid, MobileTcpConst.AlarmTypeGroupChat, groupId, groupName);
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic($"group name local save failed gid={groupId}: {ex.Message}");
        }
    }

    public static bool TryApplyMt66GroupNameChanged(
        Protocal protocal,
        MsgBody4Group body,
        GroupSystemMessage systemMsg,
        out ImIncomingGroupMessage? systemMessage)
    {
        // Every path returns true, so callers learn whether anything was applied only from
        // systemMessage. It stays null for each early exit below.
        systemMessage = null;

        var gid = body.ToGroupId?.Trim();
        if (string.IsNullOrEmpty(gid))
            return true;

        var changedBy = systemMsg.ChangedByNickName?.Trim();
        var newName = systemMsg.NewGroupName?.Trim();
        if (string.IsNullOrEmpty(changedBy) || string.IsNullOrEmpty(newName))
        {
            MobileTcpDebugLoginService.LogStatic("MT66 group-name-changed fields invalid");
            return true;
        }

        var accountUid = MobileTcpDebugLoginSettings.LoginUserId;
        // If the group is unknown locally and cannot be built from the message, nothing is saved
        // and no event is raised.
        if (!EnsureLocalGroupExists(accountUid, gid, systemMsg))
        {
            MobileTcpDebugLoginService.LogStatic($"MT66 group-name-changed skip missing group gid={gid}");
            return true;
        }

        SaveLocalGroupName(accountUid, gid, newName);
        GroupNameChanged?.Invoke(gid, newName);

        var plainText = FormatNameChangedHint(changedBy, newName);
        var fingerPrint = protocal.FingerPrint ?? string.Empty;
        // Replies thread under the body's parent fingerprint when it has one, and otherwise under
        // this message's own fingerprint.
        var parentFingerPrint =
            string.IsNullOrWhiteSpace(body.ParentFingerPrint) ? fingerPrint : body.ParentFingerPrint;
        var senderUid = body.FromUserId ?? protocal.From ?? string.Empty;
        // The timestamp uses Sm when it is positive; 0 or a negative value falls back to the
        // current UTC milliseconds. IsSelfMultiDeviceSync is an ordinal compare of the sender with
        // the signed-in account.
        systemMessage = new ImIncomingGroupMessage
        {
            FingerPrint = fingerPrint,
            ProtocolFingerPrint = fingerPrint,
            ParentFingerPrint = parentFingerPrint,
            FromUserId = senderUid,
            GroupId = gid,
            SenderDisplayName = changedBy,
            PlainText = plainText,
            MessageType = ImAppMessageTypes.System90,
            ServerTimestamp = protocal.Sm > 0
                ? protocal.Sm
                : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            IsSelfMultiDeviceSync = string.Equals(senderUid, accountUid, StringComparison.Ordinal)
        };

        MobileTcpDebugLoginService.LogStatic(
            $"MT66 group-name-changed applied gid={gid}, nameLen={newName?.Length ?? 0}, hintLen={plainText?.Length ?? 0}");
        return true;
    }

    /// <summary>
    /// Returns true at once if display info for the group is found; a lookup that throws is treated
    /// as a miss. Otherwise it builds the group from the message payload, fills a blank id with
    /// groupId, a blank IsInGroup with "1" and a blank name with the trimmed new name. It persists
    /// the group only when ShouldIncludeInRoster accepts it.
    /// </summary>
    private static bool EnsureLocalGroupExists(
        string accountUid,
        string groupId,
        GroupSystemMessage systemMsg)
    {
        if (LocalDb.DatabaseKeyManager.IsInitialized && !string.IsNullOrWhiteSpace(accountUid))
        {
            try
            {
                using var db = LocalDb.LocalDbContext.Open(accountUid);
                if (LocalDb.GroupRepository.TryGetDisplayInfo(db.Connection, accountUid, groupId, out _, out _))
                    return true;
            }
            catch
            {
                // fall through
            }
        }

        var entity = systemMsg.TryParseGroupEntity();
        if (entity == null)
            return false;

        if (string.IsNullOrWhiteSpace(entity.GroupId))
            entity.GroupId = groupId;
        if (string.IsNullOrWhiteSpace(entity.IsInGroup))
            entity.IsInGroup = "1";
        if (string.IsNullOrWhiteSpace(entity.GroupName) && !string.IsNullOrWhiteSpace(systemMsg.NewGroupName))
            entity.GroupName = systemMsg.NewGroupName.Trim();
        if (!entity.ShouldIncludeInRoster())
            return false;

        ImCreateGroupService.PersistLocal(accountUid, entity);
        return true;
    }
}
