using PigeonChat.LocalDb;
using PigeonChat.Localization;
using PigeonChat.MobileTcp.Models;

namespace PigeonChat.MobileTcp;

/// <summary>
/// 每次 TCP 登录/重连成功后的数据同步：好友、群、未处理好友申请写入本地库，再按页拉取历史消息
/// 交给 <see cref="HistoryMessageBatchProcessor"/> 落库（消息与会话列表）。首次初始化用
/// <see cref="LoginInitCheckpoint"/> 标记开始/完成，中途崩溃下次启动可整体重来。
/// </summary>
public static class ImPostLoginSyncService
{
    /// <summary>Right after login the HTTP token may not be accepted yet, so token failures are retried.</summary>
    private const int MaxTokenAttempts = 3;

    /// <summary>One sync at a time: a reconnect during a long history pull waits for it.</summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>Bumped by Reset, so a sync that started for an earlier session stops writing.</summary>
    private static int _generation;

    /// <summary>End of the last finished history pull; the next reconnect pulls only from there.</summary>
    private static long _lastHistorySyncEndMs;

    /// <summary>
    /// Raised (off the UI thread) once a sync has written friends, groups and requests to the local
    /// store, so the roster lists read them.
    /// </summary>
    public static event Action? RosterSynced;

    /// <summary>
    /// A failure on the first bootstrap ends the session (an unaccepted token through
    /// EndSessionDueToInvalidHttpToken, anything else through EndSessionAfterInitFailure), since
    /// the app cannot work without roster and keys; later failures are only logged and the next
    /// link retries.
    /// </summary>
    public static async Task RunAfterLinkSuccessAsync(bool isReconnect, CancellationToken cancellationToken = default)
    {
        var accountUid = MobileTcpDebugLoginSettings.LoginUserId;
        var token = MobileTcpDebugLoginSettings.LoginToken;
        if (string.IsNullOrWhiteSpace(accountUid) || string.IsNullOrWhiteSpace(token))
            return;

        var generation = Volatile.Read(ref _generation);
        await Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        var firstBootstrap = !isReconnect && LoginInitCheckpoint.ShouldRunFirstBootstrap(accountUid);
        try
        {
            if (firstBootstrap)
            {
                LoginInitCheckpoint.MarkStarted(accountUid);
                ImLoginBootstrapNotifier.Show(L10n.S("Main_InitializingDots"));
            }

            await SyncRosterAsync(accountUid, token, generation, cancellationToken).ConfigureAwait(false);
            await SyncHistoryAsync(accountUid, token, isReconnect, generation, cancellationToken).ConfigureAwait(false);

            if (firstBootstrap && generation == Volatile.Read(ref _generation))
                LoginInitCheckpoint.MarkCompleted(accountUid);
            MobileTcpDebugLoginService.LogStatic($"post-login sync done reconnect={isReconnect}, first={firstBootstrap}.");
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic($"post-login sync failed reconnect={isReconnect}: {ex.Message}");
            if (firstBootstrap && generation == Volatile.Read(ref _generation))
            {
                if (IsInvalidTokenFailure(ex))
                    MobileTcpDebugLoginService.Instance.EndSessionDueToInvalidHttpToken(ex.Message);
                else
                    MobileTcpDebugLoginService.Instance.EndSessionAfterInitFailure(ex.Message);
            }
        }
        finally
        {
            if (firstBootstrap)
                ImLoginBootstrapNotifier.Hide();
            Gate.Release();
        }
    }

    /// <summary>
    /// Refreshes roster, groups and friend requests only (after a friend was added, for example);
    /// no history is pulled.
    /// </summary>
    public static async Task RequestSyncAsync(string reason, CancellationToken cancellationToken = default)
    {
        var accountUid = MobileTcpDebugLoginSettings.LoginUserId;
        var token = MobileTcpDebugLoginSettings.LoginToken;
        if (string.IsNullOrWhiteSpace(accountUid) || string.IsNullOrWhiteSpace(token))
            return;

        var generation = Volatile.Read(ref _generation);
        await Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            MobileTcpDebugLoginService.LogStatic("roster sync requested: " + reason);
            await SyncRosterAsync(accountUid, token, generation, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>Forgets the history cursor and detaches running syncs; called on logout and re-login.</summary>
    public static void Reset()
    {
        Interlocked.Increment(ref _generation);
        Interlocked.Exchange(ref _lastHistorySyncEndMs, 0);
    }

    private static async Task SyncRosterAsync(string accountUid, string token, int generation, CancellationToken cancellationToken)
    {
        var friends = await WithTokenRetryAsync(() => ImHttpApi.GetRosterAsync(accountUid, token, cancellationToken), cancellationToken)
            .ConfigureAwait(false);
        var groups = await WithTokenRetryAsync(() => ImHttpApi.GetGroupsListAsync(accountUid, token, cancellationToken), cancellationToken)
            .ConfigureAwait(false);

        // Friend requests are extra: their failure must not cost the roster.
        var pendingRequests = 0;
        try
        {
            pendingRequests = (await ImFriendRequestService.SyncOfflineRequestsAsync(accountUid, token, cancellationToken)
                .ConfigureAwait(false)).Count;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            MobileTcpDebugLoginService.LogStatic("friend requests sync failed: " + ex.Message);
        }

        if (generation != Volatile.Read(ref _generation))
            return;

        // Keys go to the send caches first, so a message typed during the history pull can
        // already be encrypted.
        foreach (var friend in friends)
            ImFriendChatService.CacheFriendPublicKey(friend.UserId, friend.PublicKey);
        foreach (var group in groups)
        {
            if (!string.IsNullOrWhiteSpace(group.PublicKey) || !string.IsNullOrWhiteSpace(group.PrivateKey))
                ImGroupChatService.CacheGroupKeys(group.GroupId, group.PublicKey, group.PrivateKey);
        }

        LocalDbService.PersistPostLoginSync(accountUid, new ImPostLoginSyncResult
        {
            Friends = friends,
            Groups = groups,
            PendingFriendRequestCount = pendingRequests
        });
        RosterSynced?.Invoke();
        MobileTcpDebugLoginService.LogStatic(
            $"roster synced friends={friends.Count}, groups={groups.Count}, requests={pendingRequests}.");
    }

    /// <summary>
    /// Pages through the account's messages in ascending time order, from the last pull (or, on a
    /// fresh start, after the newest stored message, else from the local retention window) up to
    /// now. Each page is stored before the next one is asked for; paging stops when a page is not
    /// full or gives no cursor.
    /// </summary>
    private static async Task SyncHistoryAsync(
        string accountUid,
        string token,
        bool isReconnect,
        int generation,
        CancellationToken cancellationToken)
    {
        var endMs = ServerClock.NowMs();
        var lastEnd = Interlocked.Read(ref _lastHistorySyncEndMs);
        var resume = isReconnect && lastEnd > 0;
        var startMs = resume
            ? lastEnd
            : endMs - MobileTcpConst.SqliteChatMessageStoreRangeDays * 24L * 60 * 60 * 1000;

        // A new process goes on from the newest message stored before this login (its date and
        // the fingerprint the server pages by), so rows an earlier run stored are not pulled and
        // counted unread again; messages that came live since are pulled too, and their
        // fingerprints are known already.
        string? startFingerprint = null;
        if (!resume)
        {
            using var ctx = LocalDbContext.Open(accountUid);
            var loginMs = MobileTcpDebugLoginService.Instance.ServerLoginTimeMs;
            if (ChatMessageRepository.FindLatestCursor(ctx.Connection, accountUid, loginMs) is { } cursor && cursor.DateMs > startMs)
            {
                startMs = cursor.DateMs;
                startFingerprint = cursor.FingerPrint;
            }
        }

        var requestIndex = 0;
        var totalRows = 0;
        while (true)
        {
            var query = new ImHistoryMessageQuery
            {
                Luid = accountUid,
                Ruid = string.Empty,
                StartTimestamp = startMs,
                EndTimestamp = endMs,
                StartFingerprint = startFingerprint,
                OrderBy = 1,
                IncludeStartTimestamp = 1,
                RowCount = MobileTcpConst.HistoryRequestBatchSize
            };
            var index = requestIndex++;
            var batch = await WithTokenRetryAsync(
                    () => ImHttpApi.GetHistoryMessagesBatchAsync(query, token, index, cancellationToken),
                    cancellationToken)
                .ConfigureAwait(false);

            if (generation != Volatile.Read(ref _generation))
                return;

            if (batch.Rows.Count > 0)
            {
                await HistoryMessageBatchProcessor.ProcessAsync(accountUid, batch.Rows, cancellationToken).ConfigureAwait(false);
                totalRows += batch.Rows.Count;
            }

            if (!batch.ShouldContinue || string.IsNullOrWhiteSpace(batch.NextStartFingerprint))
                break;

            startFingerprint = batch.NextStartFingerprint;
        }

        Interlocked.Exchange(ref _lastHistorySyncEndMs, endMs);
        MobileTcpDebugLoginService.LogStatic($"history synced requests={requestIndex}, rows={totalRows}.");
    }

    /// <summary>
    /// Invalid-token replies are kept from ending the session while retrying; after the last
    /// attempt the failure is thrown to the caller, which decides.
    /// </summary>
    private static async Task<T> WithTokenRetryAsync<T>(Func<Task<T>> call, CancellationToken cancellationToken)
    {
        for (var attempt = 1; ; attempt++)
        {
            MobileTcpDebugLoginService.Instance.BeginSuppressInvalidHttpTokenKick();
            try
            {
                return await call().ConfigureAwait(false);
            }
            catch (Exception ex) when (attempt < MaxTokenAttempts && IsInvalidTokenFailure(ex))
            {
                MobileTcpDebugLoginService.LogStatic($"post-login http token not accepted yet, retry {attempt}/{MaxTokenAttempts}.");
            }
            finally
            {
                MobileTcpDebugLoginService.Instance.EndSuppressInvalidHttpTokenKick();
            }

            await Task.Delay(TimeSpan.FromMilliseconds(800 * attempt), cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>The read helpers name an invalid token as "invalid_token" in their failure text.</summary>
    private static bool IsInvalidTokenFailure(Exception ex) =>
        ex.Message.Contains("invalid_token", StringComparison.OrdinalIgnoreCase);
}
