/*
 * Keeps a group's notice in step across the server, the local database and listeners. UpdateAsync
 * runs when the signed-in user edits the notice: it checks length and ownership, skips the server
 * when the stored notice already matches, then saves and raises GroupNoticeChanged after a
 * successful API call. TryApplyMt66GroupNoticeChanged applies the same change from a group system
 * message: it makes sure the group exists locally, saves, raises the event and returns a System90
 * hint message. An empty notice is a valid value on both paths and means the notice was cleared.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using PigeonChat.MobileTcp.Models;

namespace PigeonChat.MobileTcp;

public static class ImGroupNoticeService
{
    /// <summary>
    /// Compared against the raw, untrimmed length, so 500 characters pass and 501 throw.
    /// </summary>
    public const int MaxLength = 500;

    /// <summary>MOBILE-GROUP-CHAT.md：类型 5。</summary>
    public const int SortGroupNoticeChanged = 5;

    /// <summary>
    /// Arguments are the group id and the notice text as stored, which may be empty.
    /// </summary>
    public static event Action<string, string>? GroupNoticeChanged;

    /// <summary>
    /// A null or whitespace notice selects the "cleared" template, so clearing never shows an empty
    /// quote.
    /// </summary>
    public static string FormatNoticeChangedHint(string? changedByNickName, string? notice)
    {
        var who = string.IsNullOrWhiteSpace(changedByNickName) ? Localization.L10n.S("Tcp_Someone") : changedByNickName.Trim();
        if (string.IsNullOrWhiteSpace(notice))
            return Localization.L10n.F("TcpSys_NoticeCleared", who);
        return Localization.L10n.F("TcpSys_NoticeChanged", who, notice.Trim());
    }

    public static async Task<(bool Ok, string Notice)> UpdateAsync(
        string groupId,
        string notice,
        string updateUid,
        CancellationToken cancellationToken = default)
    {
        var gid = groupId?.Trim();
        var uid = updateUid?.Trim();
        // The notice is not trimmed, and null becomes empty, which is how a clear is sent.
        var text = notice ?? string.Empty;
        // Missing ids return (false, "") while an over-long notice throws, so callers must handle
        // both outcomes.
        if (string.IsNullOrEmpty(gid) || string.IsNullOrEmpty(uid))
            return (false, string.Empty);
        if (text.Length > MaxLength)
        {
            throw new InvalidOperationException(Localization.L10n.F("TcpErr_NoticeTooLong", MaxLength));
        }

        if (LocalDb.DatabaseKeyManager.IsInitialized)
        {
            using var db = LocalDb.LocalDbContext.Open(uid);
            if (!LocalDb.GroupRepository.IsGroupOwner(db.Connection, uid, gid))
                throw new InvalidOperationException(Localization.L10n.S("Main_GroupNoticeOwnerOnly"));

            // A stored null counts as empty. If the stored notice equals the request ordinally,
            // the method returns (true, text) with no HTTP call, no save and no event. Clearing a
            // notice that is already empty is one such case.
            var localNotice = LocalDb.GroupRepository.TryGetNotice(db.Connection, uid, gid) ?? string.Empty;
            if (string.Equals(localNotice, text, StringComparison.Ordinal))
                return (true, text);
        }

        // If the server rejects the change, local data and listeners are left unchanged.
        if (!await ImHttpApi.ModifyGroupNoticeAsync(text, uid, gid, cancellationToken))
            return (false, string.Empty);

        SaveLocalNotice(uid, gid, text);
        GroupNoticeChanged?.Invoke(gid, text);
        MobileTcpDebugLoginService.LogStatic($"group notice updated gid={gid}, len={text.Length}");
        return (true, text);
    }

    public static void SaveLocalNotice(string accountUid, string groupId, string notice)
    {
        // Unlike the other save helpers, this one accepts an empty notice, so a clear is written
        // too. Errors are logged and not thrown.
        if (!LocalDb.DatabaseKeyManager.IsInitialized
            || string.IsNullOrWhiteSpace(accountUid)
            || string.IsNullOrWhiteSpace(groupId))
            return;

        try
        {
            using var db = LocalDb.LocalDbContext.Open(accountUid);
            LocalDb.GroupRepository.UpdateNotice(db.Connection, accountUid, groupId, notice ?? string.Empty);
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic($"group notice local save failed gid={groupId}: {ex.Message}");
        }
    }

    public static bool TryApplyMt66GroupNoticeChanged(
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
        // The notice is neither trimmed nor required; only the changer's nickname must be present.
        var notice = systemMsg.GroupNotice ?? string.Empty;
        if (string.IsNullOrEmpty(changedBy))
        {
            MobileTcpDebugLoginService.LogStatic("MT66 group-notice-changed fields invalid");
            return true;
        }

        var accountUid = MobileTcpDebugLoginSettings.LoginUserId;
        // The notice is passed along so that a group built from the message already carries it.
        if (!EnsureLocalGroupExists(accountUid, gid, systemMsg, notice))
        {
            MobileTcpDebugLoginService.LogStatic($"MT66 group-notice-changed skip missing group gid={gid}");
            return true;
        }

        // The save comes before the event, so listeners that read the store see the new notice
        // unless the save was skipped or failed.
        SaveLocalNotice(accountUid, gid, notice);
        GroupNoticeChanged?.Invoke(gid, notice);

        var plainText = FormatNoticeChangedHint(changedBy, notice);
        var fingerPrint = protocal.FingerPrint ?? string.Empty;
        // The message uses its own fingerprint as parent when the body has none. Sm is used as the
        // timestamp only when positive.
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
            SenderDisplayName = changedBy,
            PlainText = plainText,
            MessageType = ImAppMessageTypes.System90,
            ServerTimestamp = protocal.Sm > 0
                ? protocal.Sm
                : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            IsSelfMultiDeviceSync = string.Equals(senderUid, accountUid, StringComparison.Ordinal)
        };

        MobileTcpDebugLoginService.LogStatic(
            $"MT66 group-notice-changed applied gid={gid}, len={notice.Length}, hintLen={plainText?.Length ?? 0}");
        return true;
    }

    /// <summary>
    /// Uses the stored group when a lookup succeeds; lookup exceptions fall through to the payload.
    /// The incoming notice always overwrites the parsed entity's notice, even when empty. A blank
    /// id and a blank IsInGroup are filled before the roster check decides whether to persist.
    /// </summary>
    private static bool EnsureLocalGroupExists(
        string accountUid,
        string groupId,
        GroupSystemMessage systemMsg,
        string notice)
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
        entity.Notice = notice;
        if (!entity.ShouldIncludeInRoster())
            return false;

        ImCreateGroupService.PersistLocal(accountUid, entity);
        return true;
    }
}
