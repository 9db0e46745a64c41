/*
 * Reads and changes whether a group is public ("0") or private ("1") and renders that for the UI.
 * UpdateAsync accepts only those two values. It checks local ownership when the database key is
 * ready, returns early when the stored type already matches, and otherwise calls the HTTP API. On
 * success it saves and raises GroupTypeChanged. TryApplyMt66GroupTypeChanged applies the change
 * from a group system message, but drops unknown type values after logging them. It makes sure the
 * group exists locally, saves, raises the event and returns a System90 hint message. FormatDisplay
 * and FormatTypeChangedHint are shared by both paths.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using PigeonChat.Localization;
using PigeonChat.MobileTcp.Models;

namespace PigeonChat.MobileTcp;

public static class ImGroupTypeService
{
    /// <summary>gType 值：公开群（默认）。</summary>
    public const string PublicType = "0";

    /// <summary>gType 值：私密群。</summary>
    public const string PrivateType = "1";

    /// <summary>MOBILE-GROUP-CHAT.md：类型 8。</summary>
    public const int SortGroupTypeChanged = 8;

    /// <summary>
    /// Arguments are the group id and the new type value, either "0" or "1".
    /// </summary>
    public static event Action<string, string>? GroupTypeChanged;

    /// <summary>UI 展示文本：gType == &quot;1&quot; → 私密群，其他 → 公开群。</summary>
    public static string FormatDisplay(string? gType)
    {
        // Only a value that trims to exactly "1" counts as private. For example, " 1 " is private,
        // while "0", "2", "" and null all display as public.
        return string.Equals(gType?.Trim(), PrivateType, StringComparison.Ordinal)
            ? L10n.S("ChatInfo_GroupPrivate")
            : L10n.S("ChatInfo_GroupPublic");
    }

    /// <summary>判断 gType 是否为私密群。</summary>
    public static bool IsPrivate(string? gType)
    {
        return string.Equals(gType?.Trim(), PrivateType, StringComparison.Ordinal);
    }

    /// <summary>生成系统提示文本。</summary>
    public static string FormatTypeChangedHint(string? changedByNickName, string? gType)
    {
        var who = string.IsNullOrWhiteSpace(changedByNickName) ? L10n.S("Tcp_Someone") : changedByNickName.Trim();
        // The display text comes from FormatDisplay, so any unexpected type still produces a
        // public/private label.
        var display = FormatDisplay(gType);
        return L10n.F("TcpSys_GroupTypeChanged", who, display);
    }

    /// <summary>修改群属性（公开/私密）。gType "0"=公开 "1"=私密。</summary>
    public static async Task<(bool Ok, string NewGroupType)> UpdateAsync(
        string groupId,
        string ownerUid,
        string newGroupType,
        CancellationToken cancellationToken = default)
    {
        var gid = groupId?.Trim();
        var owner = ownerUid?.Trim();
        // Null becomes "0", and the value is trimmed before validation, so " 1 " is accepted as
        // "1" while "2" throws.
        var gType = (newGroupType ?? PublicType).Trim();
        if (string.IsNullOrEmpty(gid) || string.IsNullOrEmpty(owner))
            return (false, string.Empty);
        if (!string.Equals(gType, PublicType, StringComparison.Ordinal)
            && !string.Equals(gType, PrivateType, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(L10n.S("TcpErr_InvalidGroupType"));
        }

        if (LocalDb.DatabaseKeyManager.IsInitialized)
        {
            using var db = LocalDb.LocalDbContext.Open(owner);
            // A non-owner gets an exception carrying the no-permission text, not a false result.
            if (!LocalDb.GroupRepository.IsGroupOwner(db.Connection, owner, gid))
                throw new InvalidOperationException(L10n.S("AutoClear_NoPermission"));

            // A group with no stored type counts as public. So a request for "0" on such a group
            // returns (true, "0") with no HTTP call, save or event.
            var localType = LocalDb.GroupRepository.TryGetGroupType(db.Connection, owner, gid) ?? PublicType;
            if (string.Equals(localType, gType, StringComparison.Ordinal))
                return (true, gType);
        }

        // If the server rejects the change, local state and listeners are left unchanged.
        if (!await ImHttpApi.ChangeGroupTypeAsync(gid, owner, gType, cancellationToken))
            return (false, string.Empty);

        // The save comes first, so event handlers that query the store see the new type unless the
        // save was skipped or failed.
        SaveLocalGroupType(owner, gid, gType);
        GroupTypeChanged?.Invoke(gid, gType);
        MobileTcpDebugLoginService.LogStatic($"group type updated gid={gid}, g_type={gType}");
        return (true, gType);
    }

    public static void SaveLocalGroupType(string accountUid, string groupId, string groupType)
    {
        // Returns quietly on a missing key or any blank argument. Errors are logged, not thrown.
        if (!LocalDb.DatabaseKeyManager.IsInitialized
            || string.IsNullOrWhiteSpace(accountUid)
            || string.IsNullOrWhiteSpace(groupId)
            || string.IsNullOrWhiteSpace(groupType))
            return;

        try
        {
            using var db = LocalDb.LocalDbContext.Open(accountUid);
            LocalDb.GroupRepository.UpdateGroupType(db.Connection, accountUid, groupId, groupType);
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic($"group type local save failed gid={groupId}: {ex.Message}");
        }
    }

    public static bool TryApplyMt66GroupTypeChanged(
        Protocal protocal,
        MsgBody4Group body,
        GroupSystemMessage systemMsg,
        out ImIncomingGroupMessage? systemMessage)
    {
        // Every path returns true, and systemMessage stays null on each early exit.
        systemMessage = null;

        var gid = body.ToGroupId?.Trim();
        if (string.IsNullOrEmpty(gid))
            return true;

        var changedBy = systemMsg.ChangedByNickName?.Trim();
        var gType = systemMsg.GroupType?.Trim();
        if (string.IsNullOrEmpty(changedBy) || string.IsNullOrEmpty(gType))
        {
            MobileTcpDebugLoginService.LogStatic("MT66 group-type-changed fields invalid");
            return true;
        }

        // A value other than "0" or "1" is logged and ignored, so it is never stored or broadcast.
        if (!string.Equals(gType, PublicType, StringComparison.Ordinal)
            && !string.Equals(gType, PrivateType, StringComparison.Ordinal))
        {
            MobileTcpDebugLoginService.LogStatic($"MT66 group-type-changed unknown type={gType}, gid={gid}");
            return true;
        }

        var accountUid = MobileTcpDebugLoginSettings.LoginUserId;
        // The type is passed along so that a group built from the message already carries it.
        if (!EnsureLocalGroupExists(accountUid, gid, systemMsg, gType))
        {
            MobileTcpDebugLoginService.LogStatic($"MT66 group-type-changed skip missing group gid={gid}");
            return true;
        }

        SaveLocalGroupType(accountUid, gid, gType);
        GroupTypeChanged?.Invoke(gid, gType);

        var plainText = FormatTypeChangedHint(changedBy, gType);
        var fingerPrint = protocal.FingerPrint ?? string.Empty;
        // The message uses its own fingerprint as parent when the body has none. Sm is used as the
        // timestamp only when positive, otherwise the current UTC milliseconds.
        var parentFingerPrint =
            string.IsNullOrWhiteSpace(body.ParentFingerPrint) ? fingerPrint : body.ParentFingerPrint;
        var senderUid = body.FromUserId ?? protocal.From ?? string.Empty;
        // IsSelfMultiDeviceSync is true when the sender uid matches the signed-in account under an
        // ordinal compare.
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
            $"MT66 group-type-changed applied gid={gid}, type={gType}, hintLen={plainText?.Length ?? 0}");
        return true;
    }

    /// <summary>
    /// Uses the stored group when a lookup succeeds; lookup errors fall through to building the
    /// group from the message. The validated type always overwrites the parsed value. A blank id
    /// and a blank IsInGroup are filled, and the group is persisted only if the roster check
    /// passes.
    /// </summary>
    private static bool EnsureLocalGroupExists(
        string accountUid,
        string groupId,
        GroupSystemMessage systemMsg,
        string gType)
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
                // fall through to bootstrap from system message
            }
        }

        var entity = systemMsg.TryParseGroupEntity();
        if (entity == null)
            return false;

        if (string.IsNullOrWhiteSpace(entity.GroupId))
            entity.GroupId = groupId;
        if (string.IsNullOrWhiteSpace(entity.IsInGroup))
            entity.IsInGroup = "1";
        entity.GroupType = gType;
        if (!entity.ShouldIncludeInRoster())
            return false;

        ImCreateGroupService.PersistLocal(accountUid, entity);
        return true;
    }
}
