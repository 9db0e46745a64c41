/*
 * Handles moving group ownership to another member and shows the change in chat. TransferAsync
 * validates the target, refuses a self-transfer, checks local ownership when the database key is
 * ready, then calls the HTTP API. On success it stores the new owner and raises OwnerChanged. It
 * reports failures as localized error text in the result instead of throwing.
 * TryApplyMt66OwnerChanged applies an owner change from a group system message and builds a
 * System90 hint. Unlike the name, notice and type paths, it writes without first making sure the
 * group row exists.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using PigeonChat.MobileTcp.Models;

namespace PigeonChat.MobileTcp;

public static class ImGroupTransferService
{
    /// <summary>MOBILE-GROUP-CHAT.md 文档 10：类型 9。</summary>
    public const int SortGroupOwnerChanged = 9;

    /// <summary>
    /// Arguments are the group id and the new owner's uid.
    /// </summary>
    public static event Action<string, string>? OwnerChanged;

    /// <summary>
    /// Picks the first non-blank of the in-group nickname, the nickname and the user id, each
    /// trimmed. It returns empty for a null member or when all three are blank.
    /// </summary>
    public static string ResolveMemberDisplayName(ImGroupMemberDto? member)
    {
        if (member == null)
            return string.Empty;
        if (!string.IsNullOrWhiteSpace(member.NicknameInGroup))
            return member.NicknameInGroup.Trim();
        if (!string.IsNullOrWhiteSpace(member.Nickname))
            return member.Nickname.Trim();
        return member.UserId?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// A non-blank old owner name selects the "from → to" template; otherwise a template naming
    /// only the new owner is used. A blank new name becomes the localized "new owner" text.
    /// </summary>
    public static string FormatOwnerChangedHint(string? oldOwnerNickName, string? newOwnerNickName)
    {
        var newName = string.IsNullOrWhiteSpace(newOwnerNickName) ? Localization.L10n.S("Tcp_NewOwner") : newOwnerNickName.Trim();
        if (!string.IsNullOrWhiteSpace(oldOwnerNickName))
            return Localization.L10n.F("TcpSys_TransferTo", oldOwnerNickName.Trim(), newName);
        return Localization.L10n.F("TcpSys_TransferDone", newName);
    }

    public static async Task<(bool Ok, string? Error, string? NewOwnerUid, string? NewOwnerNickName)> TransferAsync(
        string groupId,
        string newOwnerUid,
        string newOwnerNickname,
        CancellationToken cancellationToken = default)
    {
        var gid = groupId?.Trim();
        var targetUid = newOwnerUid?.Trim();
        var targetName = (newOwnerNickname ?? string.Empty).Trim();
        // Every failure below returns (false, message, null, null) and leaves local state
        // untouched.
        if (string.IsNullOrEmpty(gid) || string.IsNullOrEmpty(targetUid))
            return (false, Localization.L10n.S("TcpErr_InvalidTransferTarget"), null, null);

        var accountUid = MobileTcpDebugLoginSettings.LoginUserId;
        // The target uid is trimmed before the ordinal compare with the logged-in uid, so " 42"
        // and "42" count as the same user.
        if (string.Equals(targetUid, accountUid, StringComparison.Ordinal))
            return (false, Localization.L10n.S("TcpErr_CannotTransferSelf"), null, null);

        // The owner check runs only when the local database key is ready.
        if (LocalDb.DatabaseKeyManager.IsInitialized)
        {
            using var db = LocalDb.LocalDbContext.Open(accountUid);
            if (!LocalDb.GroupRepository.IsGroupOwner(db.Connection, accountUid, gid))
                return (false, Localization.L10n.S("TcpErr_NotOwnerTransfer"), null, null);
        }

        // A blank nickname is replaced by the target uid for both the API call and the local save.
        // The returned NewOwnerNickName is still the trimmed input, which may be empty.
        var ok = await ImHttpApi.TransferGroupAsync(
                accountUid,
                targetUid,
                string.IsNullOrEmpty(targetName) ? targetUid : targetName,
                gid,
                cancellationToken);
        if (!ok)
            return (false, Localization.L10n.S("TcpErr_TransferFailed"), null, null);

        SaveLocalOwner(accountUid, gid, targetUid, string.IsNullOrEmpty(targetName) ? targetUid : targetName);
        OwnerChanged?.Invoke(gid, targetUid);
        MobileTcpDebugLoginService.LogStatic($"group transfer ok gid={gid}, newOwner={targetUid}, name={targetName}");
        return (true, null, targetUid, targetName);
    }

    public static void SaveLocalOwner(string accountUid, string groupId, string ownerUid, string ownerName)
    {
        // Only the account, group and owner uid are required; ownerName may be blank. Exceptions
        // are caught and logged.
        if (!LocalDb.DatabaseKeyManager.IsInitialized
            || string.IsNullOrWhiteSpace(accountUid)
            || string.IsNullOrWhiteSpace(groupId)
            || string.IsNullOrWhiteSpace(ownerUid))
            return;

        try
        {
            using var db = LocalDb.LocalDbContext.Open(accountUid);
            LocalDb.GroupRepository.UpdateOwner(db.Connection, accountUid, groupId, ownerUid, ownerName);
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic($"group transfer local save failed: {ex.Message}");
        }
    }

    public static bool TryApplyMt66OwnerChanged(
        Protocal protocal,
        MsgBody4Group body,
        GroupSystemMessage systemMsg,
        out ImIncomingGroupMessage? systemMessage)
    {
        // Every path returns true, and systemMessage stays null when a field is missing.
        systemMessage = null;

        var gid = body.ToGroupId?.Trim();
        if (string.IsNullOrEmpty(gid))
            return true;

        var newOwnerUid = systemMsg.NewOwnerId?.Trim();
        var newOwnerName = systemMsg.NewOwnerNickName?.Trim();
        // Both the new owner's uid and nickname must be present after trimming.
        if (string.IsNullOrEmpty(newOwnerUid) || string.IsNullOrEmpty(newOwnerName))
        {
            MobileTcpDebugLoginService.LogStatic("MT66 owner-changed fields invalid");
            return true;
        }

        var accountUid = MobileTcpDebugLoginSettings.LoginUserId;
        // This writes directly, so when the database key is not ready SaveLocalOwner skips the
        // write and only the event fires.
        SaveLocalOwner(accountUid, gid, newOwnerUid, newOwnerName);
        OwnerChanged?.Invoke(gid, newOwnerUid);

        // The old owner's nickname is not validated and only chooses the template.
        // SenderDisplayName is the new owner's name, not the sender's.
        var plainText = FormatOwnerChangedHint(systemMsg.OldOwnerNickName, newOwnerName);
        var fingerPrint = protocal.FingerPrint ?? string.Empty;
        var parentFingerPrint =
            string.IsNullOrWhiteSpace(body.ParentFingerPrint) ? fingerPrint : body.ParentFingerPrint;
        var senderUid = body.FromUserId ?? protocal.From ?? string.Empty;
        systemMessage = new ImIncomingGroupMessage
        {
            FingerPrint = fingerPrint,
            ProtocolFingerPrint = fingerPrint,
            ParentFingerPrint = parentFingerPrint,
            FromUserId = senderUid,
            GroupId = gid,
            SenderDisplayName = newOwnerName,
            PlainText = plainText,
            MessageType = ImAppMessageTypes.System90,
            ServerTimestamp = protocal.Sm > 0
                ? protocal.Sm
                : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            IsSelfMultiDeviceSync = string.Equals(senderUid, accountUid, StringComparison.Ordinal)
        };

        MobileTcpDebugLoginService.LogStatic(
            $"MT66 owner-changed applied gid={gid}, newOwner={newOwnerUid}, hintLen={plainText?.Length ?? 0}");
        return true;
    }
}
