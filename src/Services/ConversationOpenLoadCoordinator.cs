/*
 * Loads the newest page of chat history for a friend or group conversation from the local database
 * and applies it to that conversation's pager through the host interface. Each path reads through
 * the session's async loaders or on the thread pool, then queues the pager update on the host's
 * WPF dispatcher. There it re-checks a switch or load generation and drops results that a later
 * switch or load has overtaken. The public methods are the forced or cursor reload of the open
 * conversation, the first load after a switch, a soft reload without Reset, preloads that only
 * fill empty pagers, and an abortable idle warmup. They share the host's ChatSessionViewModel, its
 * pagers keyed by cacheKey, and its generation counters.
 */
using PigeonChat.LocalDb;
using PigeonChat.ViewModels;
using PigeonChat.Models;
using PigeonChat.MobileTcp;
using PigeonChat.Views;
using System.Diagnostics;
using System.Windows.Threading;

namespace PigeonChat.Services;

/// <summary>
/// Every pager change and every SetMessages call below runs inside a Dispatcher.InvokeAsync
/// callback. The database reads run before those callbacks are queued.
/// </summary>
public sealed class ConversationOpenLoadCoordinator
{
    /// <summary>
    /// Supplies the session, the dispatcher, the page-equality checks and the binding callbacks.
    /// The coordinator keeps no other state between calls.
    /// </summary>
    private readonly IConversationOpenLoadHost _host;

    public ConversationOpenLoadCoordinator(IConversationOpenLoadHost host)
    {
        _host = host;
    }

    /// <summary>
    /// force=true is a full reload that reads the main database and may Reset the pager.
    /// force=false is a cursor refresh that first tries the ReadOnly copy. Calling BeginSwitch
    /// makes this reload a switch of its own, so the UI callback runs only if no later switch has
    /// started.
    /// </summary>
    public async Task ReloadOpenConversationMessagesAsync(ConversationItem conversation, bool force = false)
    {
        if (conversation == null) return;
        // A forced reload skips the list-selection check, so it also runs for a conversation the
        // list does not currently report as selected.
        if (!force && !_host.IsConversationListSelection(conversation)) return;
        // Nothing is read while the host blocks reloads for the contacts profile, or before the
        // database key manager is initialized.
        if (_host.IsContactsProfileBlockingReload || !DatabaseKeyManager.IsInitialized) return;

        ChatSessionViewModel session = _host.Session;
        string dataId = conversation.DataId;
        bool isSingle = conversation.IsSingleChat;
        // The returned generation is compared later by IsSwitchCurrent. Any BeginSwitch made while
        // the page is loading makes this result stale.
        int generation = session.BeginSwitch(dataId, isSingle);
        // Friend and group conversations resolve their pager key through separate resolvers. The
        // same key is then used for GetOrCreatePager, SetMessages and BindConversationList.
        int cacheKey = isSingle
            ? ChatSessionViewModel.ResolveMessageCacheKey(dataId)
            : ChatSessionViewModel.ResolveGroupMessageCacheKey(dataId);
        // force（全量重载）不优先读 ReadOnly 副本；force==false（游标增量刷新）才优先 ReadOnly
        bool preferReadOnly = !force;
        // msgsBefore only feeds the log lines. It stays 0 unless the reload is forced and this
        // conversation is already active with a pager.
        int msgsBefore = 0;
        if (force && session.IsActiveConversation(conversation) && session.ActivePager is { } before)
        {
            msgsBefore = before.Messages.Count;
        }

        try
        {
            if (isSingle)
            {
                var page = await session.LoadLatestFriendPageAsync(dataId, preferReadOnly).ConfigureAwait(true);
                // A null page ends the reload before anything is queued on the dispatcher.
                if (page == null) return;
                // An empty page from the ReadOnly copy may only be lagging behind the main
                // database, so the load is retried once with preferReadOnly: false before it is trusted.
                if (preferReadOnly && page.Items.Count == 0)
                {
                    page = await session.LoadLatestFriendPageAsync(dataId, preferReadOnly: false).ConfigureAwait(true);
                    if (page == null) return;
                }

                // The pager is updated at Background priority, after the UI work that WPF ranks
                // above it.
                await _host.Dispatcher.InvokeAsync(() =>
                {
                    // The result is dropped when either the generation has moved on or the
                    // session's switch target is no longer this conversation.
                    if (!session.IsSwitchCurrent(generation, dataId, isSingle) || !session.MatchesSwitchTarget(dataId, isSingle)) return;
                    ConversationMessagePager pager = session.GetOrCreatePager(cacheKey);
                    // When the host finds that the pager already holds this latest page, nothing
                    // is rebuilt or rebound. Only forced reloads log the skip.
                    if (_host.IsSameLatestFriendPage(pager, page))
                    {
                        if (force)
                        {
                            MobileTcpDebugLoginService.LogStatic($"history reload skip unchanged session={dataId} single=True msgsBefore={msgsBefore} pageItems={page.Items.Count}.");
                        }
                        return;
                    }

                    // A forced reload would otherwise Reset the pager. It is skipped when the
                    // loaded window already ends at the page's newest message, which keeps older
                    // pages loaded so far. Example: a window of 45 messages and a page of 20 rows
                    // both ending in the same fingerprint leads to a skip.
                    if (force && pager.IsLoaded && pager.Messages.Count > 0 &&
                        ConversationOpenLoadCoordinator.CurrentWindowAlreadyCoversLatest(
                            pager,
                            page.Items.Select(r => (r.MsgType, r.FingerPrint))))
                    {
                        MobileTcpDebugLoginService.LogStatic($"history reload skip covering-window session={dataId} single=True msgsBefore={msgsBefore} pageItems={page.Items.Count}.");
                        return;
                    }

                    // Reset before applying means the pager holds exactly the latest page
                    // afterwards. Any older pages it had loaded are discarded.
                    pager.Reset();
                    ChatMessagePageApplier.ApplyFriendPage(pager, dataId, page, _host.CreateMessageMapContext());
                    // SetMessages publishes the pager's message list in the session under
                    // cacheKey, so the session sees the same list the pager holds.
                    session.SetMessages(cacheKey, pager.Messages);
                    if (force)
                    {
                        MobileTcpDebugLoginService.LogStatic($"history reload reset session={dataId} single=True msgsBefore={msgsBefore} msgsAfter={pager.Messages.Count} pageItems={page.Items.Count} pageSize=20 hasMoreOlder={page.HasMoreOlder}.");
                    }
                    // On force, forceBind makes the host rebind the pager even when it already shows
                    // it. The completed generation lets the host ignore stale completions.
                    _host.BindConversationList(
                        pager,
                        cacheKey,
                        dataId,
                        conversationIsFriend: true,
                        scrollToEnd: true,
                        forceBind: force,
                        completedLoadGeneration: generation);
                }, DispatcherPriority.Background);
            }
            else
            {
                // The group branch follows the friend branch step for step, using the group
                // loader, group comparison, ApplyGroupPage and conversationIsFriend: false.
                var page = await session.LoadLatestGroupPageAsync(dataId, preferReadOnly).ConfigureAwait(true);
                if (page == null) return;
                if (preferReadOnly && page.Items.Count == 0)
                {
                    page = await session.LoadLatestGroupPageAsync(dataId, preferReadOnly: false).ConfigureAwait(true);
                    if (page == null) return;
                }

                await _host.Dispatcher.InvokeAsync(() =>
                {
                    if (!session.IsSwitchCurrent(generation, dataId, isSingle) || !session.MatchesSwitchTarget(dataId, isSingle)) return;
                    ConversationMessagePager pager = session.GetOrCreatePager(cacheKey);
                    if (_host.IsSameLatestGroupPage(pager, page))
                    {
                        if (force)
                        {
                            MobileTcpDebugLoginService.LogStatic($"history reload skip unchanged session={dataId} single=False msgsBefore={msgsBefore} pageItems={page.Items.Count}.");
                        }
                        return;
                    }

                    if (force && pager.IsLoaded && pager.Messages.Count > 0 &&
                        ConversationOpenLoadCoordinator.CurrentWindowAlreadyCoversLatest(
                            pager,
                            page.Items.Select(r => (r.MsgType, r.FingerPrint))))
                    {
                        MobileTcpDebugLoginService.LogStatic($"history reload skip covering-window session={dataId} single=False msgsBefore={msgsBefore} pageItems={page.Items.Count}.");
                        return;
                    }

                    pager.Reset();
                    ChatMessagePageApplier.ApplyGroupPage(pager, dataId, page, _host.CreateMessageMapContext());
                    session.SetMessages(cacheKey, pager.Messages);
                    if (force)
                    {
                        MobileTcpDebugLoginService.LogStatic($"history reload reset session={dataId} single=False msgsBefore={msgsBefore} msgsAfter={pager.Messages.Count} pageItems={page.Items.Count} pageSize=20 hasMoreOlder={page.HasMoreOlder}.");
                    }
                    _host.BindConversationList(
                        pager,
                        cacheKey,
                        dataId,
                        conversationIsFriend: false,
                        scrollToEnd: true,
                        forceBind: force,
                        completedLoadGeneration: generation);
                }, DispatcherPriority.Background);
            }
        }
        catch (Exception ex)
        {
            // Failures are only logged, so the returned task completes normally and the caller
            // sees no exception.
            MobileTcpDebugLoginService.LogStatic($"reload open conversation async failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Does the first history load for a friend conversation the host is switching to. The caller
    /// already holds the generation, pager and cacheKey. Reading and mapping run on the thread
    /// pool, so the dispatcher only applies ready Message objects. Once the load finishes, each
    /// outcome reports MarkFirstChatPageReady with a reason tag. Exceptions from the load itself
    /// are not caught here.
    /// </summary>
    public async Task LoadAndOpenFriendConversationAsync(
        int generation, ConversationItem conversation, ConversationMessagePager pager, int cacheKey)
    {
        string peerUid = conversation.DataId;
        // The account id comes from the login settings and selects whose database rows are read.
        string accountUid = MobileTcpDebugLoginSettings.LoginUserId;
        ChatSessionViewModel session = _host.Session;
        // The map context is built once on the calling thread. The same instance is used for
        // mapping on the thread pool and for applying on the dispatcher.
        ChatMessageMapContext mapContext = _host.CreateMessageMapContext();
        // A conversation with a last-message time is expected to have history. An empty
        // page from the ReadOnly copy then triggers one read of the main database instead of
        // showing an empty chat.
        bool expectMessages = conversation.DateMs > 0;
        // The stopwatch covers both the read and the mapping, and its value appears in the log and
        // in the ready tag.
        var sw = Stopwatch.StartNew();

        // After ConfigureAwait(false) the rest of the method may run on a pool thread. All pager
        // work is therefore sent back through the dispatcher.
        var (page, mapped) = await Task.Run(() =>
        {
            ChatMessagePageResult<FriendChatMessageRecord> pg = LocalDbService.LoadFriendMessagesPage(
                accountUid, peerUid, ConversationMessagePager.InitialPageSize, preferReadOnly: true);
            if (expectMessages && pg.Items.Count == 0)
            {
                pg = LocalDbService.LoadFriendMessagesPage(
                    accountUid, peerUid, ConversationMessagePager.InitialPageSize, preferReadOnly: false);
            }
            // Mapping records to messages here keeps that cost off the UI thread.
            // ApplyMappedFriendPage receives the result.
            List<Message> msgs = ChatMessagePageApplier.ExtractFriendMessages(pg, peerUid, mapContext);
            return (pg, msgs);
        }).ConfigureAwait(false);

        long loadMs = sw.ElapsedMilliseconds;
        MobileTcpDebugLoginService.LogStatic(
            $"[histLoad] friendPage session={peerUid} rows={page.Items.Count} mapped={mapped.Count} loadMs={loadMs}.");

        // This check happens before anything is queued, so a load overtaken by a newer switch
        // never reaches the dispatcher.
        if (!session.IsSwitchCurrent(generation, peerUid, isSingleChat: true))
        {
            _host.MarkFirstChatPageReady("switch-stale");
            return;
        }

        // Render priority ranks above the Background and ContextIdle priorities used by the other
        // loaders, so the first page of a switch is applied ahead of them.
        await _host.Dispatcher.InvokeAsync(() =>
        {
            // The check is repeated on the UI thread because a switch can start while the callback
            // waits in the queue. The host also gets a veto through
            // IsConversationSwitchStillWanted.
            if (!session.IsSwitchCurrent(generation, peerUid, isSingleChat: true) ||
                !_host.IsConversationSwitchStillWanted(conversation))
            {
                _host.MarkFirstChatPageReady("switch-unwanted");
                return;
            }

            // Binding for this cacheKey is suspended before the pager is filled. The filled pager
            // is then handed to CompleteFriendConversationSwitch along with the generation.
            _host.SuspendConversationPaneBinding(cacheKey);
            ChatMessagePageApplier.ApplyMappedFriendPage(pager, peerUid, mapped, page, mapContext);
            session.SetMessages(cacheKey, pager.Messages);
            _host.CompleteFriendConversationSwitch(
                conversation, pager, cacheKey, true, generation);
            // The tag records the load time, for example "friend-bound:37ms" for a 37 ms read and
            // map.
            _host.MarkFirstChatPageReady($"friend-bound:{loadMs}ms");
        }, DispatcherPriority.Render);

        // 后台标记过期消息，不 await
        _ = Task.Run(() => ImAutoClearService.MarkExpiredFriendMessages(accountUid, peerUid));
    }

    /// <summary>
    /// This is the group counterpart of LoadAndOpenFriendConversationAsync, with the same order:
    /// background read and map, the stale check, the dispatcher re-check, suspend, apply, complete
    /// and mark ready.
    /// </summary>
    public async Task LoadAndOpenGroupConversationAsync(
        int generation, ConversationItem conversation, ConversationMessagePager pager, int cacheKey)
    {
        string groupId = conversation.DataId;
        string accountUid = MobileTcpDebugLoginSettings.LoginUserId;
        ChatSessionViewModel session = _host.Session;
        ChatMessageMapContext mapContext = _host.CreateMessageMapContext();
        // A positive DateMs means the conversation should have history. An empty ReadOnly page
        // then gets one more read from the main database.
        bool expectMessages = conversation.DateMs > 0;
        var sw = Stopwatch.StartNew();

        var (page, mapped) = await Task.Run(() =>
        {
            ChatMessagePageResult<GroupChatMessageRecord> pg = LocalDbService.LoadGroupMessagesPage(
                accountUid, groupId, ConversationMessagePager.InitialPageSize, preferReadOnly: true);
            if (expectMessages && pg.Items.Count == 0)
            {
                pg = LocalDbService.LoadGroupMessagesPage(
                    accountUid, groupId, ConversationMessagePager.InitialPageSize, preferReadOnly: false);
            }
            List<Message> msgs = ChatMessagePageApplier.ExtractGroupMessages(pg, groupId, mapContext);
            return (pg, msgs);
        }).ConfigureAwait(false);

        long loadMs = sw.ElapsedMilliseconds;
        MobileTcpDebugLoginService.LogStatic(
            $"[histLoad] groupPage session={groupId} rows={page.Items.Count} mapped={mapped.Count} loadMs={loadMs}.");

        if (!session.IsSwitchCurrent(generation, groupId, isSingleChat: false))
        {
            _host.MarkFirstChatPageReady("switch-stale");
            return;
        }

        await _host.Dispatcher.InvokeAsync(() =>
        {
            if (!session.IsSwitchCurrent(generation, groupId, isSingleChat: false) ||
                !_host.IsConversationSwitchStillWanted(conversation))
            {
                _host.MarkFirstChatPageReady("switch-unwanted");
                return;
            }

            _host.SuspendConversationPaneBinding(cacheKey);
            ChatMessagePageApplier.ApplyMappedGroupPage(pager, groupId, mapped, page, mapContext);
            session.SetMessages(cacheKey, pager.Messages);
            _host.CompleteGroupConversationSwitch(
                conversation, pager, cacheKey, true, generation);
            _host.MarkFirstChatPageReady($"group-bound:{loadMs}ms");
        }, DispatcherPriority.Render);

        // 后台标记过期消息，不 await
        _ = Task.Run(() => ImAutoClearService.MarkExpiredGroupMessages(accountUid, groupId));
    }

    /// <summary>
    /// 会话正打开时的软重载。
    /// 只处理当前打开会话；异步读库 + 摘要签名去重，有变化才回 UI 线程重绑。
    /// 不调用 Reset()。
    /// </summary>
    public async Task SoftReloadOpenConversationAsync(ConversationItem conversation)
    {
        // The generation is read from LoadGeneration rather than taken from BeginSwitch. A soft
        // reload therefore starts no switch, and it is dropped if a newer load has started by the
        // time the callback runs.
        string accountUid = MobileTcpDebugLoginSettings.LoginUserId;
        ChatSessionViewModel session = _host.Session;
        int cacheKey = conversation.IsSingleChat
            ? ChatSessionViewModel.ResolveMessageCacheKey(conversation.DataId)
            : ChatSessionViewModel.ResolveGroupMessageCacheKey(conversation.DataId);
        int generation = session.LoadGeneration;

        try
        {
            if (conversation.IsSingleChat)
            {
                // The friend read goes straight to the main database, so it has no retry on an
                // empty page.
                ChatMessagePageResult<FriendChatMessageRecord> page = await Task.Run(() =>
                    LocalDbService.LoadFriendMessagesPage(
                        accountUid,
                        conversation.DataId,
                        ConversationMessagePager.InitialPageSize,
                        preferReadOnly: false));

                await _host.Dispatcher.InvokeAsync(() =>
                {
                    // The result is discarded if the load generation has moved on or this
                    // conversation is no longer the active one.
                    if (!session.IsLoadGenerationCurrent(generation) ||
                        !session.IsActiveConversation(conversation))
                    {
                        return;
                    }

                    ConversationMessagePager pager = session.GetOrCreatePager(cacheKey);
                    // The host's equality check decides whether anything changed. An unchanged
                    // page is logged and left alone.
                    if (_host.IsSameLatestFriendPage(pager, page))
                    {
                        MobileTcpDebugLoginService.LogStatic(
                            $"[histLoad] softReload skip unchanged session={conversation.DataId}.");
                        return;
                    }

                    // There is no Reset here, unlike the forced reload. forceBind rebinds the pager
                    // the host already shows, and scrolling to the end is done explicitly
                    // afterwards.
                    ChatMessagePageApplier.ApplyFriendPage(
                        pager,
                        conversation.DataId,
                        page,
                        _host.CreateMessageMapContext());
                    // The session cache is updated before the rebind, so BindConversationList sees
                    // the new list under cacheKey.
                    session.SetMessages(cacheKey, pager.Messages);
                    _host.BindConversationList(
                        pager,
                        cacheKey,
                        conversation.DataId,
                        conversationIsFriend: true,
                        scrollToEnd: false,
                        forceBind: true,
                        completedLoadGeneration: generation);
                    _host.ScrollConversationToEnd(hideUntilSettled: false);
                }, DispatcherPriority.Background);
            }
            else
            {
                // The group read prefers the ReadOnly copy and has no follow-up read when the page
                // is empty.
                ChatMessagePageResult<GroupChatMessageRecord> page = await Task.Run(() =>
                    LocalDbService.LoadGroupMessagesPage(
                        accountUid,
                        conversation.DataId,
                        ConversationMessagePager.InitialPageSize,
                        preferReadOnly: true));

                await _host.Dispatcher.InvokeAsync(() =>
                {
                    if (!session.IsLoadGenerationCurrent(generation) ||
                        !session.IsActiveConversation(conversation))
                    {
                        return;
                    }

                    ConversationMessagePager pager = session.GetOrCreatePager(cacheKey);
                    if (_host.IsSameLatestGroupPage(pager, page))
                    {
                        MobileTcpDebugLoginService.LogStatic(
                            $"[histLoad] softReload skip unchanged session={conversation.DataId}.");
                        return;
                    }

                    ChatMessagePageApplier.ApplyGroupPage(
                        pager,
                        conversation.DataId,
                        page,
                        _host.CreateMessageMapContext());
                    session.SetMessages(cacheKey, pager.Messages);
                    _host.BindConversationList(
                        pager,
                        cacheKey,
                        conversation.DataId,
                        conversationIsFriend: false,
                        scrollToEnd: false,
                        forceBind: true,
                        completedLoadGeneration: generation);
                    _host.ScrollConversationToEnd(hideUntilSettled: false);
                }, DispatcherPriority.Background);
            }
        }
        catch (Exception ex)
        {
            // Failures from either branch are logged with the exception message and not rethrown.
            MobileTcpDebugLoginService.LogStatic($"soft reload open conversation failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Fills a pager that already exists in the session and is still empty. TryGetPager creates
    /// nothing, so a key without a pager does nothing. If the pager already has messages, the only
    /// effect is seeding the date-order floor with the pager's newest timestamp.
    /// </summary>
    public async Task PreloadFriendMessagesAsync(string peerId, int cacheKey)
    {
        if (!DatabaseKeyManager.IsInitialized) return;

        ChatSessionViewModel session = _host.Session;
        try
        {
            var page = await session.LoadLatestFriendPageAsync(peerId).ConfigureAwait(true);
            if (page == null) return;
            // An empty result is always retried once with preferReadOnly: false, whatever the
            // conversation's last-message time.
            if (page.Items.Count == 0)
            {
                page = await session.LoadLatestFriendPageAsync(peerId, preferReadOnly: false).ConfigureAwait(true);
                if (page == null) return;
            }

            await _host.Dispatcher.InvokeAsync(() =>
            {
                // Pager lookup happens on the UI thread, after the read, so a pager removed during
                // the load is simply skipped.
                if (!session.TryGetPager(cacheKey, out ConversationMessagePager pager)) return;
                if (pager.Messages.Count > 0)
                {
                    // A null NewestDateMs, or one of 0 or less, leaves the floor unseeded.
                    if (pager.NewestDateMs is long preNewest && preNewest > 0)
                    {
                        ChatMessageDateOrder.SeedFloor(MobileTcpDebugLoginSettings.LoginUserId, peerId, isGroup: false, preNewest);
                    }
                    return;
                }

                // No Reset is needed because this line is reached only when the pager has no
                // messages.
                ChatMessagePageApplier.ApplyFriendPage(pager, peerId, page, _host.CreateMessageMapContext());
                session.SetMessages(cacheKey, pager.Messages);
            }, DispatcherPriority.Background);
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic($"preload friend messages failed: {ex.Message}");
        }
    }

    /// <summary>
    /// The group counterpart of PreloadFriendMessagesAsync, passing isGroup: true to SeedFloor.
    /// </summary>
    public async Task PreloadGroupMessagesAsync(string groupId, int cacheKey)
    {
        if (!DatabaseKeyManager.IsInitialized) return;

        ChatSessionViewModel session = _host.Session;
        try
        {
            var page = await session.LoadLatestGroupPageAsync(groupId).ConfigureAwait(true);
            if (page == null) return;
            if (page.Items.Count == 0)
            {
                page = await session.LoadLatestGroupPageAsync(groupId, preferReadOnly: false).ConfigureAwait(true);
                if (page == null) return;
            }

            await _host.Dispatcher.InvokeAsync(() =>
            {
                if (!session.TryGetPager(cacheKey, out ConversationMessagePager pager)) return;
                if (pager.Messages.Count > 0)
                {
                    if (pager.NewestDateMs is long preNewest && preNewest > 0)
                    {
                        ChatMessageDateOrder.SeedFloor(MobileTcpDebugLoginSettings.LoginUserId, groupId, isGroup: true, preNewest);
                    }
                    return;
                }

                ChatMessagePageApplier.ApplyGroupPage(pager, groupId, page, _host.CreateMessageMapContext());
                session.SetMessages(cacheKey, pager.Messages);
            }, DispatcherPriority.Background);
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic($"preload group messages failed: {ex.Message}");
        }
    }

    /// <summary>会话消息预热：用户切换会话忙时等待，可随时中止。</summary>
    public async Task WarmupSessionMessagesAsync(
        string dataId,
        bool isSingleChat,
        int cacheKey,
        Func<bool> shouldAbort)
    {
        // shouldAbort may be null. The `?.Invoke() == true` form then counts as not aborting. It
        // is checked before and after each await so the warmup can stop at any step.
        if (!DatabaseKeyManager.IsInitialized) return;
        if (shouldAbort?.Invoke() == true) return;

        ChatSessionViewModel session = _host.Session;
        try
        {
            bool alreadyLoaded = false;
            // The first pass runs at ContextIdle. GetOrCreatePager creates the pager if needed. If
            // it is already loaded, its messages are published and the warm pane is ensured, and
            // the database is not read at all.
            await _host.Dispatcher.InvokeAsync(() =>
            {
                if (shouldAbort?.Invoke() == true) return;
                ConversationMessagePager pager = session.GetOrCreatePager(cacheKey);
                if (pager.IsLoaded)
                {
                    session.SetMessages(cacheKey, pager.Messages);
                    _host.EnsureWarmConversationPane(cacheKey);
                    alreadyLoaded = true;
                }
            }, DispatcherPriority.ContextIdle);

            // alreadyLoaded is written inside the callback. It is read only after the awaited
            // InvokeAsync completes.
            if (alreadyLoaded || shouldAbort?.Invoke() == true) return;

            // The loop polls in 40 ms steps while the host reports a user switch in progress. Only
            // shouldAbort ends the wait early; there is no other limit.
            while (_host.IsUserConversationSwitchBusy())
            {
                if (shouldAbort?.Invoke() == true) return;
                // With ConfigureAwait(false) the following reads run off the UI thread, and the
                // pager update re-enters through the dispatcher.
                await Task.Delay(40).ConfigureAwait(false);
            }
            if (shouldAbort?.Invoke() == true) return;

            if (isSingleChat)
            {
                ChatMessagePageResult<FriendChatMessageRecord> page =
                    await session.LoadLatestFriendPageAsync(dataId).ConfigureAwait(false);
                if (page == null || shouldAbort?.Invoke() == true) return;
                if (page.Items.Count == 0)
                {
                    page = await session.LoadLatestFriendPageAsync(dataId, preferReadOnly: false).ConfigureAwait(false);
                    if (page == null || shouldAbort?.Invoke() == true) return;
                }

                await _host.Dispatcher.InvokeAsync(() =>
                {
                    // The busy state is checked again on the UI thread, since a switch may have
                    // begun during the read.
                    if (shouldAbort?.Invoke() == true || _host.IsUserConversationSwitchBusy()) return;
                    // If the session's switch target is this chat while the active conversation is
                    // a group or another id, warmup leaves the pager alone. Example: target is
                    // friend "a" and the active conversation is group "b", so the callback
                    // returns.
                    if (session.MatchesSwitchTarget(dataId, isSingleChat: true) &&
                        (!session.ActiveIsSingleChat ||
                         !PeerSessionIdHelper.Equals(session.ActiveDataId, dataId)))
                    {
                        return;
                    }
                    ConversationMessagePager pager = session.GetOrCreatePager(cacheKey);
                    // Another path such as the switch loader may have filled the pager meanwhile.
                    // Its content is kept and only the warm pane is ensured.
                    if (pager.IsLoaded && pager.Messages.Count > 0)
                    {
                        _host.EnsureWarmConversationPane(cacheKey);
                        return;
                    }

                    ChatMessagePageApplier.ApplyFriendPage(pager, dataId, page, _host.CreateMessageMapContext());
                    session.SetMessages(cacheKey, pager.Messages);
                    _host.EnsureWarmConversationPane(cacheKey);
                }, DispatcherPriority.ContextIdle);
            }
            else
            {
                ChatMessagePageResult<GroupChatMessageRecord> page =
                    await session.LoadLatestGroupPageAsync(dataId).ConfigureAwait(false);
                if (page == null || shouldAbort?.Invoke() == true) return;
                if (page.Items.Count == 0)
                {
                    page = await session.LoadLatestGroupPageAsync(dataId, preferReadOnly: false).ConfigureAwait(false);
                    if (page == null || shouldAbort?.Invoke() == true) return;
                }

                await _host.Dispatcher.InvokeAsync(() =>
                {
                    if (shouldAbort?.Invoke() == true || _host.IsUserConversationSwitchBusy()) return;
                    // The group check mirrors the friend one. It returns when this group is the
                    // switch target but the active conversation is a single chat or a different
                    // id.
                    if (session.MatchesSwitchTarget(dataId, isSingleChat: false) &&
                        (session.ActiveIsSingleChat ||
                         !PeerSessionIdHelper.Equals(session.ActiveDataId, dataId)))
                    {
                        return;
                    }
                    ConversationMessagePager pager = session.GetOrCreatePager(cacheKey);
                    // As in the friend branch, a pager that is already loaded and non-empty is
                    // never overwritten by warmup.
                    if (pager.IsLoaded && pager.Messages.Count > 0)
                    {
                        _host.EnsureWarmConversationPane(cacheKey);
                        return;
                    }

                    ChatMessagePageApplier.ApplyGroupPage(pager, dataId, page, _host.CreateMessageMapContext());
                    session.SetMessages(cacheKey, pager.Messages);
                    _host.EnsureWarmConversationPane(cacheKey);
                }, DispatcherPriority.ContextIdle);
            }
        }
        catch (Exception ex)
        {
            // The log includes the chat kind and id, so a failed warmup can be traced to its
            // conversation.
            MobileTcpDebugLoginService.LogStatic(
                $"warmup session messages failed single={isSingleChat} id={dataId}: {ex.Message}");
        }
    }

    /// <summary>
    /// 判断当前窗口是否已覆盖库里最新一页，force 重载据此跳过无谓 reset。
    /// 跳过 MsgType=94 的分隔行；窗口条数不少于页内消息条数，且窗口最后一条的指纹
    /// 与页末一条相同（非空）时视为已覆盖。
    /// </summary>
    /// <param name="pageItems">最新一页的 (MsgType, FingerPrint)，按页内升序。</param>
    private static bool CurrentWindowAlreadyCoversLatest(
        ConversationMessagePager pager,
        System.Collections.Generic.IEnumerable<(int MsgType, string FingerPrint)> pageItems)
    {
        // After the loop, newestFp holds the fingerprint of the last non-separator item and
        // streamCount the number of such items.
        string? newestFp = null;
        int streamCount = 0;
        foreach (var item in pageItems)
        {
            if (item.MsgType == MobileTcpConst.MsgTypeRead) continue; // 94 分隔行
            newestFp = item.FingerPrint; // 升序遍历结束后即页末一条
            streamCount++;
        }
        // Example: 20 page items with 2 separators give streamCount 18. A window of 15 messages
        // then returns false, while 30 messages go on to the fingerprint check. A page that is
        // empty or holds only separators always returns false.
        if (streamCount == 0 || pager.Messages.Count < streamCount)
            return false;
        // 当前窗口最后一条消息的 fp，与库页末一条相同 → 已覆盖
        var lastMsg = pager.Messages[pager.Messages.Count - 1];
        // A missing fingerprint on the window's last message becomes empty, which fails the
        // non-empty test below. Such a window is never counted as covering.
        string lastFp = lastMsg.FingerPrint ?? string.Empty;
        // Only the last fingerprints are compared, ordinally. Earlier messages in the window are
        // not checked against the page.
        return !string.IsNullOrEmpty(lastFp)
               && string.Equals(lastFp, newestFp ?? string.Empty, StringComparison.Ordinal);
    }
}
