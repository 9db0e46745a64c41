using PigeonChat.LocalDb;

namespace PigeonChat.MobileTcp;

/// <summary>
/// 修改好友备注：先写服务端，成功后写本地好友表并返回新的显示名（空备注回落到昵称 / uid）。
/// </summary>
public static class ImFriendRemarkService
{
    /// <summary>
    /// The remark call also carries the friend's mute flag, so the stored flag is sent back
    /// unchanged; sending 0 would silently unmute a muted friend.
    /// </summary>
    public static async Task<(bool Ok, string? DisplayName)> UpdateAsync(
        string peerUid,
        string? remark,
        CancellationToken cancellationToken = default)
    {
        var peer = peerUid?.Trim();
        if (string.IsNullOrEmpty(peer))
            return (false, null);

        var accountUid = MobileTcpDebugLoginSettings.LoginUserId;
        var normalized = remark?.Trim() ?? string.Empty;
        var mute = 0;
        if (DatabaseKeyManager.IsInitialized)
        {
            using var ctx = LocalDbContext.Open(accountUid);
            mute = FriendRepository.TryGetFriendMute(ctx.Connection, accountUid, peer);
        }

        if (!await ImHttpApi.UpdateFriendRemarkAsync(accountUid, peer, normalized, mute, cancellationToken)
                .ConfigureAwait(false))
        {
            return (false, null);
        }

        // Without a local store the server change stands; the display name is then the remark,
        // or the uid when the remark was cleared.
        if (!DatabaseKeyManager.IsInitialized)
            return (true, string.IsNullOrEmpty(normalized) ? peer : normalized);

        using (var ctx = LocalDbContext.Open(accountUid))
        {
            var displayName = FriendRepository.UpdateFriendRemark(ctx.Connection, accountUid, peer, normalized);
            // The chat's stored title follows, so the list row shows the new name.
            ConversationRepository.UpdateAlarmTitle(ctx.Connection, accountUid, ConversationKind.FriendChat, peer, displayName ?? peer);
            return (true, displayName);
        }
    }
}
