/*
 * Applies MT66 group-avatar-changed notifications locally and turns each one into a group system
 * message. TryApplyMt66GroupAvatarChanged checks the group id and file name and makes sure the
 * group exists locally, creating it from the payload's group entity if needed. It then stores the
 * file name on both the group row and the group conversation and raises GroupAvatarChanged before
 * building the message. It returns true on every path, so systemMessage is non-null only when the
 * change was applied.
 */
using PigeonChat.Infrastructure;
using PigeonChat.LocalDb;
using PigeonChat.MobileTcp.Models;
using PigeonChat.Localization;

namespace PigeonChat.MobileTcp;

/// <summary>群改头像通知落库与本地保存。</summary>
public static class ImGroupAvatarService
{
    /// <summary>
    /// Arguments are the group id and the new avatar file name. It is raised after SaveLocalAvatar,
    /// even if that save only logged a failure.
    /// </summary>
    public static event Action<string, string>? GroupAvatarChanged;

    public const int SortGroupAvatarChanged = 6;

    /// <summary>
    /// A blank nickname falls back to the localized group-owner label before formatting the hint.
    /// </summary>
    public static string FormatAvatarChangedHint(string? changedByNickName)
    {
        var name = string.IsNullOrWhiteSpace(changedByNickName)
            ? L10n.S("Tcp_GroupOwner")
            : changedByNickName.Trim();
        return L10n.F("TcpSys_AvatarChanged", name);
    }

    /// <summary>
    /// Returns silently when the database is not initialized or any argument is blank. Storage
    /// errors are logged, not thrown.
    /// </summary>
    public static void SaveLocalAvatar(string accountUid, string groupId, string avatarFileName)
    {
        if (!DatabaseKeyManager.IsInitialized || string.IsNullOrWhiteSpace(accountUid)
                                               || string.IsNullOrWhiteSpace(groupId)
                                               || string.IsNullOrWhiteSpace(avatarFileName))
            return;

        try
        {
            using var db = LocalDbContext.Open(accountUid);
            GroupRepository.UpdateAvatarFileName(db.Connection, accountUid, groupId, avatarFileName);
            ConversationRepository.UpdateAlarmAvatar(
                db.Connection,
                accountUid,
                MobileTcpConst.AlarmTypeGroupChat,
                groupId,
                avatarFileName);
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic("group avatar local save failed gid=" + groupId + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Always returns true, so the packet is consumed even when skipped. Callers tell an applied
    /// change from a skipped one by checking systemMessage.
    /// </summary>
    public static bool TryApplyMt66GroupAvatarChanged(
        Protocal protocal,
        MsgBody4Group body,
        GroupSystemMessage systemMsg,
        out ImIncomingGroupMessage? systemMessage)
    {
        systemMessage = null;
        var gid = body.ToGroupId?.Trim();
        if (string.IsNullOrEmpty(gid))
            return true;

        var fileName = systemMsg.GroupAvatarFileName?.Trim();
        if (string.IsNullOrEmpty(fileName))
        {
            MobileTcpDebugLoginService.LogStatic("MT66 group-avatar-changed fields invalid");
            return true;
        }

        var accountUid = MobileTcpDebugLoginSettings.LoginUserId;
        // A group that is neither stored locally nor creatable from the payload skips the change.
        if (!EnsureLocalGroupExists(accountUid, gid, systemMsg, fileName))
        {
            MobileTcpDebugLoginService.LogStatic($"MT66 group-avatar-changed skip missing group gid={gid}");
            return true;
        }

        SaveLocalAvatar(accountUid, gid, fileName);
        GroupAvatarChanged?.Invoke(gid, fileName);

        var text = FormatAvatarChangedHint(systemMsg.ChangedByNickName);
        var fp = protocal.FingerPrint ?? string.Empty;
        // Falls back to the packet's own fingerprint when the body carries no parent fingerprint.
        var parentFp = string.IsNullOrWhiteSpace(body.ParentFingerPrint)
            ? fp
            : body.ParentFingerPrint;
        var from = body.FromUserId ?? protocal.From ?? string.Empty;
        systemMessage = new ImIncomingGroupMessage
        {
            FingerPrint = fp,
            ProtocolFingerPrint = fp,
            ParentFingerPrint = parentFp,
            FromUserId = from,
            GroupId = gid,
            SenderDisplayName = systemMsg.ChangedByNickName?.Trim() ?? L10n.S("Tcp_GroupOwner"),
            PlainText = text,
            MessageType = MobileTcpConst.MsgTypeSystemInfo,
            ServerTimestamp = protocal.Sm > 0 ? protocal.Sm : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            IsSelfMultiDeviceSync = string.Equals(from, accountUid, StringComparison.OrdinalIgnoreCase)
        };

        MobileTcpDebugLoginService.LogStatic(
            $"MT66 group-avatar-changed applied gid={gid}, avatar={fileName}, hintLen={text?.Length ?? 0}");
        return true;
    }

    /// <summary>
    /// Returns true when a lookup finds the group. Lookup errors fall through to creation from the
    /// payload. Returns false when there is no parseable entity or when ShouldIncludeInRoster
    /// rejects it.
    /// </summary>
    private static bool EnsureLocalGroupExists(
        string accountUid,
        string groupId,
        GroupSystemMessage systemMsg,
        string avatarFileName)
    {
        if (DatabaseKeyManager.IsInitialized && !string.IsNullOrWhiteSpace(accountUid))
        {
            try
            {
                using var db = LocalDbContext.Open(accountUid);
                if (GroupRepository.TryGetDisplayInfo(db.Connection, accountUid, groupId,
                        out _, out _))
                    return true;
            }
            catch
            {
                // fall through and create from payload
            }
        }

        var info = systemMsg.TryParseGroupEntity();
        if (info is null)
            return false;

        // Missing id and membership are filled in, with membership "1", before the roster check,
        // so a sparse payload can still qualify.
        if (string.IsNullOrWhiteSpace(info.GroupId))
            info.GroupId = groupId;
        if (string.IsNullOrWhiteSpace(info.IsInGroup))
            info.IsInGroup = "1";
        info.AvatarFileName = avatarFileName;
        if (!info.ShouldIncludeInRoster())
            return false;

        ImCreateGroupService.PersistLocal(accountUid, info);
        return true;
    }
}
