/*
 * Handles group dismissal in two ways: the owner's own dismiss request, and an incoming MT66
 * "group dismissed" system message. DismissAsync checks local ownership when it can, calls the
 * server, then runs ApplyLocalDismiss and raises GroupDismissed with a null hint.
 * TryApplyMt66Dismissed builds the system message for the caller and parks one pending dismiss in
 * a lock-guarded slot. CompleteDeferredDismissAfterSystemMessage later takes that slot and applies
 * the same cleanup and event, this time with the hint. The slot holds at most one entry, so a
 * second MT66 before completion replaces the first.
 */
using PigeonChat.LocalDb;
using PigeonChat.Localization;
using PigeonChat.MobileTcp.Models;

namespace PigeonChat.MobileTcp;

/// <summary>
/// MT65 解散群：本人房主主动解散与被动系统消息（序号 10）。
/// </summary>
public static class ImGroupDismissService
{
    public const int SortGroupDismissed = 10;

    /// <summary>
    /// Arguments are the group id and a hint text; the hint is null for the user's own dismiss and
    /// the formatted notice for the MT66 path.
    /// </summary>
    public static event Action<string, string?>? GroupDismissed;

    /// <summary>
    /// A null or whitespace nickname falls back to the localized group-owner label; any other
    /// nickname is trimmed before formatting.
    /// </summary>
    public static string FormatDismissedHint(string? dismissedByNickName)
    {
        var owner = string.IsNullOrWhiteSpace(dismissedByNickName)
            ? L10n.S("Tcp_GroupOwner")
            : dismissedByNickName.Trim();

        return L10n.F("TcpSys_Dismissed", owner);
    }

    /// <summary>
    /// Returns (true, null) on success, otherwise false with a localized reason; local state is
    /// touched only after the server call succeeds.
    /// </summary>
    public static async Task<(bool Success, string? ErrorDetail)> DismissAsync(
        string groupId,
        string? ownerNickname,
        CancellationToken cancellationToken = default)
    {
        var gid = groupId?.Trim();
        if (string.IsNullOrEmpty(gid))
            return (false, L10n.S("TcpErr_InvalidGroup"));

        var accountUid = MobileTcpDebugLoginSettings.LoginUserId;

        // The ownership check runs only when the local database key is ready; otherwise the
        // request goes straight to the server.
        if (DatabaseKeyManager.IsInitialized)
        {
            using var ctx = LocalDbContext.Open(accountUid);
            if (!GroupRepository.IsGroupOwner(ctx.Connection, accountUid, gid))
                return (false, L10n.S("TcpErr_NotOwnerDismiss"));
        }

        var success = await ImHttpApi.DismissGroupAsync(
            accountUid,
            ownerNickname ?? string.Empty,
            gid,
            cancellationToken).ConfigureAwait(false);

        if (!success)
            return (false, L10n.S("TcpErr_DismissFailed"));

        // Cleanup runs before the event, so listeners already see the conversation and group row
        // removed.
        ApplyLocalDismiss(accountUid, gid);
        GroupDismissed?.Invoke(gid, null);

        MobileTcpDebugLoginService.LogStatic($"group dismiss ok gid={gid}");
        return (true, null);
    }

    /// <summary>
    /// Shared with the leave and kick paths. Blank arguments make it a no-op. The conversation is
    /// deleted even without a database key, but then the method returns early and the unread
    /// tracker is not cleared.
    /// </summary>
    public static void ApplyLocalDismiss(string accountUid, string groupId)
    {
        if (string.IsNullOrWhiteSpace(accountUid) || string.IsNullOrWhiteSpace(groupId))
            return;

        LocalDbService.DeleteConversationLocal(accountUid, MobileTcpConst.AlarmTypeGroupChat, groupId);

        if (!DatabaseKeyManager.IsInitialized)
            return;

        // A failed group-row delete is logged and swallowed, so the unread session below is still
        // cleared.
        try
        {
            using var ctx = LocalDbContext.Open(accountUid);
            GroupRepository.DeleteOne(ctx.Connection, accountUid, groupId);
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic($"group dismiss local delete failed: {ex.Message}");
        }

        HistorySyncUnreadTracker.ClearSession(ImTalkType.Group, groupId);
    }

    private static readonly object DeferredLock = new();
    /// <summary>
    /// Pending dismiss captured by TryApplyMt66Dismissed; read and cleared only under DeferredLock.
    /// </summary>
    private static DeferredDismiss? _deferredAfterSystemMessage;

    /// <summary>
    /// Always returns true. A missing group id leaves systemMessage null and queues nothing. Local
    /// deletion is deferred rather than done here.
    /// </summary>
    public static bool TryApplyMt66Dismissed(
        Protocal protocal,
        MsgBody4Group body,
        GroupSystemMessage systemMsg,
        out ImIncomingGroupMessage? systemMessage)
    {
        systemMessage = null;

        var gid = body.ToGroupId?.Trim();
        if (string.IsNullOrEmpty(gid))
            return true;

        var accountUid = MobileTcpDebugLoginSettings.LoginUserId;
        var hint = FormatDismissedHint(systemMsg.DismissedByNickName);

        var fp = protocal.FingerPrint ?? string.Empty;
        // Without a parent fingerprint, the message uses its own fingerprint as parent.
        var parentFp = string.IsNullOrWhiteSpace(body.ParentFingerPrint) ? fp : body.ParentFingerPrint;
        var fromUid = body.FromUserId ?? protocal.From ?? string.Empty;

        // The timestamp uses protocal.Sm when positive, otherwise the current UTC time in
        // milliseconds; the message counts as a self multi-device sync when the sender equals the
        // logged-in account.
        systemMessage = new ImIncomingGroupMessage
        {
            FingerPrint = fp,
            ProtocolFingerPrint = fp,
            ParentFingerPrint = parentFp,
            FromUserId = fromUid,
            GroupId = gid,
            SenderDisplayName = systemMsg.DismissedByNickName?.Trim() ?? L10n.S("Tcp_GroupOwner"),
            PlainText = hint,
            MessageType = MobileTcpProtocol.MessageTypeGroupChatSystemEvent,
            ServerTimestamp = protocal.Sm > 0 ? protocal.Sm : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            IsSelfMultiDeviceSync = string.Equals(fromUid, accountUid, StringComparison.Ordinal)
        };

        lock (DeferredLock)
        {
            // Overwrites any earlier pending dismiss that was never completed.
            _deferredAfterSystemMessage = new DeferredDismiss(accountUid, gid, hint);
        }

        MobileTcpDebugLoginService.LogStatic(
            $"MT66 group-dismissed queued gid={gid}, hintLen={hint?.Length ?? 0}");
        return true;
    }

    /// <summary>
    /// Takes and clears the slot in one locked step, so each queued dismiss is applied once; with
    /// nothing pending it does nothing.
    /// </summary>
    public static void CompleteDeferredDismissAfterSystemMessage()
    {
        DeferredDismiss? pending;
        lock (DeferredLock)
        {
            pending = _deferredAfterSystemMessage;
            _deferredAfterSystemMessage = null;
        }

        if (pending == null)
            return;

        ApplyLocalDismiss(pending.AccountUid, pending.GroupId);
        GroupDismissed?.Invoke(pending.GroupId, pending.Hint);
        MobileTcpDebugLoginService.LogStatic($"MT66 group-dismissed completed gid={pending.GroupId}");
    }

    private sealed record DeferredDismiss(string AccountUid, string GroupId, string? Hint);
}
