/*
 * A static facade over a per-account encrypted SQLite store: every public call checks that the
 * database key is ready, opens a short-lived `LocalDbContext` for the given account uid, hands its
 * connection to a repository, and disposes it before returning. Login code sets the key first,
 * then saves or reloads the friend and group roster. The startup and bootstrap checks decide from
 * friend, group and chat-alarm counts whether the lists must be fetched again. Message methods
 * store sent and received chat rows, and the inbound bundles also update the conversation row
 * (unread count, preview, @-mention) and return what they wrote for the UI. Most methods catch
 * their own exceptions, log them, and return a neutral value (false, 0, null or empty). The only
 * shared in-memory state is a cache of conversations known to have no edit draft; it is keyed
 * without the account and is reset whenever the key is initialized.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using PigeonChat.MobileTcp;
using PigeonChat.MobileTcp.Models;

namespace PigeonChat.LocalDb;

/// <summary>
/// 与 Android ChatCallbackImpl / LocalDBService 中 SQLCipher 操作对齐的本地数据库门面
/// </summary>
public static class LocalDbService
{
    /// <summary>登录成功后初始化数据库密钥（同时清空草稿存在性缓存）</summary>
    public static void InitializeDatabaseKey(string userId, string publicKey)
    {
        // The draft-absence cache is keyed only by alarm type and data id, with no account uid.
        // Clearing it before the new key is set stops marks recorded under the previous login from
        // hiding the new account's drafts through `MayHaveEditDraft`.
        ClearEditDraftPresenceCache();
        DatabaseKeyManager.Initialize(userId, publicKey);
    }

    /// <summary>
    /// Only forwards to the key manager. Unlike `InitializeDatabaseKey`, it leaves the
    /// draft-absence cache untouched.
    /// </summary>
    public static Task EnsureDatabaseKeyInitializedAsync(string userId, string publicKey)
    {
        return DatabaseKeyManager.EnsureInitializedAsync(userId, publicKey);
    }

    /// <summary>调试登录模式下按调试设置初始化数据库密钥</summary>
    public static void InitializeDatabaseKeyFromDebugSettings()
    {
        // When debug login is off this does nothing, and any key already initialized stays in
        // place.
        if (!MobileTcpDebugLoginSettings.Enabled)
        {
            return;
        }

        InitializeDatabaseKey(
            MobileTcpDebugLoginSettings.LoginUserId,
            MobileTcpDebugLoginSettings.PublicKey);
    }

    /// <summary>登录后同步结果落库 friend + group（与 ImDatabaseCoordinator.saveLoginInfo 对齐）</summary>
    public static void PersistPostLoginSync(string accountUid, ImPostLoginSyncResult result)
    {
        // Throws instead of returning quietly, so a caller that saves the roster before the key is
        // set fails loudly rather than losing the sync.
        if (!DatabaseKeyManager.IsInitialized)
        {
            throw new InvalidOperationException("SQLCipher 密钥未初始化");
        }

        // One context serves the counts before the write, the upserts, and the counts after the
        // write. It is disposed when the method returns.
        using var ctx = LocalDbContext.Open(accountUid);
        var existingFriends = FriendRepository.CountFriends(ctx.Connection, accountUid);
        var existingGroups = GroupRepository.CountGroups(ctx.Connection, accountUid);
        // Friends are counted raw, including any null entries. A null list counts as 0.
        var incomingFriends = result.Friends?.Count ?? 0;
        var includedGroups = 0;
        // Groups are counted only if they would survive into the roster: non-null, accepted by
        // `ShouldIncludeInRoster`, and with a non-blank `GroupId`. A result holding only
        // filtered-out groups therefore counts as empty.
        if (result.Groups is not null)
        {
            foreach (var group in result.Groups)
            {
                if (group is not null
                    && group.ShouldIncludeInRoster()
                    && !string.IsNullOrWhiteSpace(group.GroupId))
                {
                    includedGroups++;
                }
            }
        }

        // Refuses to let an empty sync wipe a populated store. For example, 0 incoming friends and
        // 0 includable groups against 12 local friends logs a skip and returns. If the local store
        // is also empty, the upsert still runs.
        if (incomingFriends == 0 && includedGroups == 0
            && (existingFriends > 0 || existingGroups > 0))
        {
            MobileTcpDebugLoginService.LogStatic(
                $"local sqlcipher db persist skipped: refuse empty roster overwrite " +
                $"(local friends={existingFriends}, groups={existingGroups}).");
            return;
        }

        // Friends are written before groups, then the auto-clear service is synced from the same
        // incoming lists. The auto-clear calls receive only the uid and lists, not this
        // connection.
        FriendRepository.UpsertAll(ctx.Connection, accountUid, result.Friends);
        GroupRepository.UpsertAll(ctx.Connection, accountUid, result.Groups);
        ImAutoClearService.SyncFromRosterFriends(accountUid, result.Friends);
        ImAutoClearService.SyncFromRosterGroups(accountUid, result.Groups);

        // These counts cover everything stored for the account after the upsert, not only the
        // incoming rows, so they can exceed the sync's own sizes.
        var savedFriends = FriendRepository.CountFriends(ctx.Connection, accountUid);
        var savedGroups = GroupRepository.CountGroups(ctx.Connection, accountUid);
        MobileTcpDebugLoginService.LogStatic(
            $"local sqlcipher db saved path={AndroidDbPaths.ResolveDbPath(accountUid)} friends={savedFriends}, groups={savedGroups}");
    }

    /// <summary>按登录账号 uid 读取好友 / 群（本地 db 不绑定服务器 ip/端口）</summary>
    public static ImPostLoginSyncResult LoadPostLoginSync(string accountUid)
    {
        // Same precondition as `PersistPostLoginSync`: this throws rather than returning an empty
        // roster.
        if (!DatabaseKeyManager.IsInitialized)
        {
            throw new InvalidOperationException("SQLCipher 密钥未初始化");
        }

        using var ctx = LocalDbContext.Open(accountUid);
        var friends = FriendRepository.LoadAll(ctx.Connection, accountUid);
        var groups = GroupRepository.LoadAll(ctx.Connection, accountUid);
        MobileTcpDebugLoginService.LogStatic(
            $"local sqlcipher roster loaded friends={friends.Count}, groups={groups.Count}.");

        // Only `Friends` and `Groups` are filled. Any other members of the result keep their
        // defaults.
        return new ImPostLoginSyncResult
        {
            Friends = friends,
            Groups = groups,
        };
    }

    /// <summary>
    /// 主界面启动预读本地镜像（ChatListHost 后台线程）
    /// </summary>
    public static StartupHydratePayload LoadStartupHydrate(string accountUid)
    {
        // The stopwatch starts before any check, so every payload, including early exits and
        // failures, reports `ElapsedMs`.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // A blank uid or a missing key returns `NeedsBootstrap` without touching disk.
        if (string.IsNullOrWhiteSpace(accountUid) || !DatabaseKeyManager.IsInitialized)
        {
            return new StartupHydratePayload
            {
                NeedsBootstrap = true,
                ElapsedMs = sw.ElapsedMilliseconds,
            };
        }

        // Declared outside the try so that the finally block disposes whichever connection was
        // actually opened.
        LocalDbContext? ctx = null;
        try
        {
            // The read-only open is tried first. Any exception from it falls back to a normal
            // open, and if that also throws, the outer catch turns it into a bootstrap request.
            try
            {
                ctx = LocalDbContext.OpenReadOnly(accountUid);
            }
            catch
            {
                ctx = LocalDbContext.Open(accountUid);
            }

            var friendCount = FriendRepository.CountFriends(ctx.Connection, accountUid);
            var groupCount = GroupRepository.CountGroups(ctx.Connection, accountUid);
            // An empty roster (0 friends and 0 groups) means there is nothing to show, so the
            // caller must fetch from the server.
            if (friendCount == 0 && groupCount == 0)
            {
                return new StartupHydratePayload
                {
                    NeedsBootstrap = true,
                    ElapsedMs = sw.ElapsedMilliseconds,
                };
            }

            // A roster with no chat alarms also requests bootstrap. This is the same two-step test
            // as `NeedsLoginBootstrap`, and the two should stay in step so startup and login
            // agree.
            var alarmCount = ConversationRepository.CountChatAlarms(ctx.Connection, accountUid);
            if (alarmCount == 0)
            {
                return new StartupHydratePayload
                {
                    NeedsBootstrap = true,
                    ElapsedMs = sw.ElapsedMilliseconds,
                };
            }

            // This runs on the open connection before the conversations are read. Anything that
            // needs `ctx` must happen inside this try, because the finally block disposes it.
            ImAutoClearService.WarmTimeRangeCache(ctx.Connection, accountUid);
            // Conversations go through the same normalizer, with the same connection, that
            // `LoadConversations` uses, so the startup list and a later reload have the same
            // shape.
            var conversations = Services.ConversationIdNormalizer.NormalizeRecords(
                ConversationRepository.LoadAll(ctx.Connection, accountUid),
                accountUid,
                ctx.Connection);
            var friends = FriendRepository.LoadAll(ctx.Connection, accountUid);
            var groups = GroupRepository.LoadAll(ctx.Connection, accountUid);
            // `onlineHint` counts friends with `IsFriend == 1` and `LiveStatus == 1`. It appears
            // only in the log and is not returned.
            MobileTcpDebugLoginService.LogStatic(
                $"local sqlcipher roster loaded friends={friends.Count}, groups={groups.Count}, " +
                $"onlineHint={friends.Count(f => f.IsFriend == 1 && f.LiveStatus == 1)}.");

            // Only this path sets `NeedsBootstrap` to false, and it is the only one that fills
            // `Conversations` and `Roster`.
            return new StartupHydratePayload
            {
                NeedsBootstrap = false,
                Conversations = conversations,
                Roster = new ImPostLoginSyncResult
                {
                    Friends = friends,
                    Groups = groups,
                },
                ElapsedMs = sw.ElapsedMilliseconds,
            };
        }
        catch (Exception ex)
        {
            // Any failure from opening or reading is logged and turned into a bootstrap request
            // instead of propagating to the UI thread's caller.
            MobileTcpDebugLoginService.LogStatic($"startup hydrate load failed: {ex.Message}");
            return new StartupHydratePayload
            {
                NeedsBootstrap = true,
                ElapsedMs = sw.ElapsedMilliseconds,
            };
        }
        finally
        {
            // `ctx` is null when both opens threw, hence the null-conditional dispose.
            ctx?.Dispose();
        }
    }

    /// <summary>未处理好友请求数量（与 Android 待办请求 Badge 一致）</summary>
    public static int CountPendingFriendRequests(string accountUid)
    {
        // Returns 0 rather than throwing when the key is missing. There is no try here, so open or
        // query exceptions reach the caller.
        if (!DatabaseKeyManager.IsInitialized)
        {
            return 0;
        }

        using var ctx = LocalDbContext.Open(accountUid);
        return FriendRequestRepository.CountPending(ctx.Connection, accountUid);
    }

    /// <summary>登录后若本地无数据快照或会话主表为空，需要重新拉取列表并写 local_conversation</summary>
    public static bool NeedsLoginBootstrap(string accountUid)
    {
        // Every doubtful case below answers true, so a check that cannot read the store always
        // leads to a fresh fetch rather than to an empty list.
        if (string.IsNullOrWhiteSpace(accountUid))
        {
            return true;
        }

        if (!DatabaseKeyManager.IsInitialized)
        {
            return true;
        }

        try
        {
            using var ctx = LocalDbContext.Open(accountUid);
            // Step one: no friends and no groups means bootstrap.
            var friendCount = FriendRepository.CountFriends(ctx.Connection, accountUid);
            var groupCount = GroupRepository.CountGroups(ctx.Connection, accountUid);
            if (friendCount == 0 && groupCount == 0)
            {
                return true;
            }

            // Step two: a roster exists but there are no chat alarms, so the conversation list
            // must still be rebuilt. With 30 friends and 0 alarms this returns true.
            var alarmCount = ConversationRepository.CountChatAlarms(ctx.Connection, accountUid);
            return alarmCount == 0;
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic($"needs login bootstrap check failed: {ex.Message}");
            return true;
        }
    }

    /// <summary>
    /// Counts chat alarms, the same figure the bootstrap checks use. A blank uid, a missing key, or
    /// any failure gives 0.
    /// </summary>
    public static int CountChatConversations(string accountUid)
    {
        if (string.IsNullOrWhiteSpace(accountUid) || !DatabaseKeyManager.IsInitialized)
        {
            return 0;
        }

        try
        {
            using var ctx = LocalDbContext.Open(accountUid);
            return ConversationRepository.CountChatAlarms(ctx.Connection, accountUid);
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic($"count chat conversations failed: {ex.Message}");
            return 0;
        }
    }

    /// <summary>加载全部好友请求记录含已同意/已拒绝（与 Android 消息系统列表一致）</summary>
    public static IReadOnlyList<FriendRequestRecord> LoadFriendRequests(string accountUid)
    {
        // An empty array without the key. Exceptions from opening or loading are not caught here.
        if (!DatabaseKeyManager.IsInitialized)
        {
            return Array.Empty<FriendRequestRecord>();
        }

        using var ctx = LocalDbContext.Open(accountUid);
        return FriendRequestRepository.LoadAll(ctx.Connection, accountUid);
    }

    /// <summary>持久化本端发出的好友单聊消息（与 Android 聊天入库一致）</summary>
    public static void TryPersistOutgoingFriendMessage(
        string accountUid,
        string peerUid,
        string plainText,
        string fingerPrint,
        string senderDisplayName,
        int msgType = 0,
        QuoteMeta? quoteMeta = null,
        ForwardMeta? forwardMeta = null,
        long? dateMs = null)
    {
        // An outgoing date uses a positive `dateMs` if given, else `ServerClock.NowMs()`, and in
        // both cases it passes through `EnsureMonotonicForPeer`. Incoming messages differ: there,
        // a positive caller date bypasses the ordering step.
        var outboundDate = ChatMessageDateOrder.EnsureMonotonicForPeer(
            accountUid,
            peerUid,
            dateMs is > 0 ? dateMs.Value : ServerClock.NowMs());
        // Outgoing messages have no server valid-time, so null is passed and the expiry comes only
        // from the peer's settings and the date.
        var outboundExpire = ImAutoClearService.ResolveExpireTime(
            null,
            peerUid,
            outboundDate,
            isGroup: false);
        // The row starts in `Sending` and is later moved by `TryUpdateOutgoingSendStatus`, which
        // finds it by this fingerprint. Quote and forward metadata are merged into the record by
        // `WithBodyMeta` before insert.
        TryPersistFriendMessage(ChatMessageQuoteRecordFactory.WithBodyMeta(new FriendChatMessageRecord
        {
            AccountUid = accountUid,
            PeerUid = peerUid,
            SenderId = accountUid,
            SenderDisplayName = senderDisplayName,
            DateMs = outboundDate,
            Text = plainText,
            FingerPrint = fingerPrint,
            SendStatus = ChatMessageSendStatus.Sending,
            MsgType = msgType,
            ExpireTime = outboundExpire,
        }, quoteMeta, forwardMeta));
    }

    /// <summary>持久化收到的单聊消息（与 Android ChatCallbackImpl 对齐）</summary>
    public static void TryPersistIncomingFriendMessage(
        ImIncomingFriendMessage incoming,
        string senderDisplayName,
        long? dateMs = null)
    {
        // For a copy synced from another of the user's own devices, the sender is this account, so
        // the conversation peer is `ToUserId`. Otherwise it is `FromUserId`. `SenderId` below
        // always stays `FromUserId`.
        var peerForPersist = incoming.IsSelfMultiDeviceSync ? incoming.ToUserId : incoming.FromUserId;
        if (string.IsNullOrWhiteSpace(peerForPersist))
        {
            return;
        }

        // The account is taken from the debug login settings rather than a parameter, so this must
        // run after those settings hold the logged-in user.
        var accountUid = MobileTcpDebugLoginSettings.LoginUserId;
        // A positive `dateMs` is used as given. Only when none is given does the server timestamp
        // candidate go through per-peer monotonic ordering.
        var resolvedDate = dateMs is > 0
            ? dateMs.Value
            : ChatMessageDateOrder.EnsureMonotonicForPeer(
                accountUid,
                peerForPersist,
                ChatMessageDateOrder.ResolveIncomingCandidate(incoming.ServerTimestamp));
        var incomingExpire = ImAutoClearService.ResolveExpireTime(
            incoming.ValidTime,
            peerForPersist,
            resolvedDate,
            isGroup: false);
        TryPersistFriendMessage(ChatMessageQuoteRecordFactory.WithBodyMeta(new FriendChatMessageRecord
        {
            AccountUid = accountUid,
            PeerUid = peerForPersist,
            SenderId = incoming.FromUserId,
            SenderDisplayName = senderDisplayName,
            DateMs = resolvedDate,
            Text = incoming.PlainText,
            FingerPrint = incoming.FingerPrint,
            SendStatus = ChatMessageSendStatus.BeReceived,
            MsgType = incoming.MessageType,
            ExpireTime = incomingExpire,
        }, incoming.QuoteMeta, incoming.ForwardMeta));
    }

    /// <summary>
    /// 入站单聊消息落库：消息 + 会话 alarm + 需重放的表情回复指纹。
    /// 失败返回 <see cref="InboundPersistResult.Failed"/>。
    /// </summary>
    public static InboundPersistResult TryPersistInboundFriendMessageBundle(
        ImIncomingFriendMessage incoming,
        string senderDisplayName,
        string conversationTitle,
        long dateMs,
        bool isCurrentChat,
        bool incrementUnread,
        bool upsertStrangerProfile)
    {
        // Same peer choice as `TryPersistIncomingFriendMessage`. This bundle checks the key itself
        // because it works the connection directly instead of going through
        // `TryPersistFriendMessage`.
        var peerForPersist = incoming.IsSelfMultiDeviceSync ? incoming.ToUserId : incoming.FromUserId;
        if (!DatabaseKeyManager.IsInitialized || string.IsNullOrWhiteSpace(peerForPersist))
        {
            return InboundPersistResult.Failed;
        }

        var accountUid = MobileTcpDebugLoginSettings.LoginUserId;
        // The preview text is built once and reused for the alarm row and the returned result. The
        // title falls back to the peer uid when blank.
        var preview = ImMessagePreviewHelper.BuildPreview(incoming.PlainText, incoming.MessageType);
        var title = string.IsNullOrWhiteSpace(conversationTitle)
            ? peerForPersist
            : conversationTitle;
        var resolvedDate = dateMs > 0
            ? dateMs
            : ChatMessageDateOrder.EnsureMonotonicForPeer(
                accountUid,
                peerForPersist,
                ChatMessageDateOrder.ResolveIncomingCandidate(incoming.ServerTimestamp));
        // The expiry is computed outside the try, so an exception here escapes instead of yielding
        // `Failed`.
        var incomingExpire = ImAutoClearService.ResolveExpireTime(
            incoming.ValidTime,
            peerForPersist,
            resolvedDate,
            isGroup: false);

        try
        {
            using var ctx = LocalDbContext.Open(accountUid);
            var conn = ctx.Connection;
            // The stranger profile is written first, on the same connection and before the alarm
            // type is resolved, and only the sender nickname is passed.
            if (upsertStrangerProfile)
            {
                FriendRepository.UpsertStranger(
                    conn,
                    accountUid,
                    peerForPersist,
                    nickname: incoming.SenderNickName);
            }

            var record = ChatMessageQuoteRecordFactory.WithBodyMeta(new FriendChatMessageRecord
            {
                AccountUid = accountUid,
                PeerUid = peerForPersist,
                SenderId = incoming.FromUserId,
                SenderDisplayName = senderDisplayName,
                DateMs = resolvedDate,
                Text = incoming.PlainText,
                FingerPrint = incoming.FingerPrint,
                SendStatus = ChatMessageSendStatus.BeReceived,
                MsgType = incoming.MessageType,
                ExpireTime = incomingExpire,
            }, incoming.QuoteMeta, incoming.ForwardMeta);
            // The message row is inserted before any conversation work, so the face-reply
            // notification and the alarm update below both follow a stored message.
            ChatMessageRepository.InsertFriendMessage(conn, record);
            // Fingerprints are listed for face-reply replay only when `NotifyMessagePersisted`
            // returns true and the fingerprint is non-blank. Otherwise the result carries an empty
            // array.
            var replayFaceFps = Array.Empty<string>();
            if (ChatMessageFaceReplyHelper.NotifyMessagePersisted(
                    accountUid, peerForPersist, isGroup: false, record.FingerPrint)
                && !string.IsNullOrWhiteSpace(record.FingerPrint))
            {
                replayFaceFps = [record.FingerPrint];
            }

            // The alarm type decides which conversation row is read and updated: friend chat or
            // stranger chat. See `ResolveSingleChatAlarmType`.
            var alarmType = ResolveSingleChatAlarmType(conn, accountUid, incoming.ChatType, peerForPersist);
            var unread = ConversationRepository.TryGetUnreadCount(
                conn, accountUid, alarmType, peerForPersist);
            // For a stranger conversation, a higher unread count on the friend row for the same
            // peer wins. For example, a stranger row at 2 and a friend row at 4 give 4, so unread
            // messages are not lost when the peer moves between the two.
            if (alarmType == BusinessType.ChatStranger)
            {
                var friendUnread = ConversationRepository.TryGetUnreadCount(
                    conn, accountUid, BusinessType.ChatMsg, peerForPersist);
                if (friendUnread > unread)
                {
                    unread = friendUnread;
                }
            }

            // Viewing the chat forces 0 whatever `incrementUnread` says. Otherwise the count rises
            // by exactly one only when asked, so 4 becomes 5.
            if (isCurrentChat)
            {
                unread = 0;
            }
            else if (incrementUnread)
            {
                unread++;
            }

            // The alarm takes the message's resolved date and the fingerprint of the incoming
            // message, so the conversation list sorts and previews by this message.
            ConversationRepository.UpsertSingleChatAlarm(conn, accountUid, new ConversationAlarmRecord
            {
                AlarmType = alarmType,
                DataId = peerForPersist,
                Title = title,
                PreviewContent = preview,
                DateMs = resolvedDate,
                UnreadCount = unread,
                FingerPrint = incoming.FingerPrint,
            });

            MobileTcpDebugLoginService.LogStatic(
                $"local chat msg bundle saved peer={peerForPersist}, fp={incoming.FingerPrint}, ty={incoming.MessageType}, dateMs={resolvedDate}, unread={unread}");

            // The result repeats what was written, so the caller can update the list without
            // reading it back.
            return new InboundPersistResult
            {
                Succeeded = true,
                AlarmType = alarmType,
                DataId = peerForPersist,
                Title = title,
                PreviewContent = preview,
                AlarmDateMs = resolvedDate,
                UnreadCount = unread,
                ReplayedFaceReplyFingerPrints = replayFaceFps,
            };
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic($"inbound friend bundle failed: {ex.Message}");
            return InboundPersistResult.Failed;
        }
    }

    /// <summary>群消息入站落库。失败返回 <see cref="InboundPersistResult.Failed"/>。</summary>
    public static InboundPersistResult TryPersistInboundGroupMessageBundle(
        ImIncomingGroupMessage incoming,
        long dateMs,
        bool isCurrentChat,
        bool incrementUnread,
        bool isSelf,
        string selfLabel)
    {
        // Without a group id there is no session to store against, so this fails before computing
        // a date.
        if (!DatabaseKeyManager.IsInitialized || string.IsNullOrWhiteSpace(incoming.GroupId))
        {
            return InboundPersistResult.Failed;
        }

        var accountUid = MobileTcpDebugLoginSettings.LoginUserId;
        var groupId = incoming.GroupId;
        // Same rule as the friend bundle: a positive `dateMs` is used as given, otherwise the
        // server timestamp is ordered per group.
        var resolvedDate = dateMs > 0
            ? dateMs
            : ChatMessageDateOrder.EnsureMonotonicForGroup(
                accountUid,
                groupId,
                ChatMessageDateOrder.ResolveIncomingCandidate(incoming.ServerTimestamp));

        try
        {
            using var ctx = LocalDbContext.Open(accountUid);
            var conn = ctx.Connection;
            // Here the expiry is resolved inside the try, so a failure in it returns `Failed`
            // instead of throwing.
            var incomingExpire = ImAutoClearService.ResolveExpireTime(
                incoming.ValidTime,
                groupId,
                resolvedDate,
                isGroup: true);
            // Two fingerprints are kept. The row's `FingerPrint` comes from `ParentFingerPrint`,
            // while the protocol fingerprint is stored separately in `ProtocolFingerPrint`.
            var record = ChatMessageQuoteRecordFactory.WithBodyMeta(new GroupChatMessageRecord
            {
                AccountUid = accountUid,
                GroupId = groupId,
                SenderId = incoming.FromUserId,
                SenderDisplayName = incoming.SenderDisplayName,
                DateMs = resolvedDate,
                Text = incoming.PlainText,
                FingerPrint = incoming.ParentFingerPrint,
                ProtocolFingerPrint = incoming.ProtocolFingerPrint,
                SendStatus = ChatMessageSendStatus.BeReceived,
                MsgType = incoming.MessageType,
                ExpireTime = incomingExpire,
            }, incoming.QuoteMeta, incoming.ForwardMeta);
            ChatMessageRepository.InsertGroupMessage(conn, record);
            // At most two fingerprints can be added, one per stored fingerprint, hence the
            // capacity of 2.
            var replayFaceFps = new List<string>(2);
            // Face-reply presence is keyed by the protocol fingerprint when there is one, and
            // otherwise by the parent fingerprint.
            var presenceFp = string.IsNullOrWhiteSpace(record.ProtocolFingerPrint)
                ? record.FingerPrint
                : record.ProtocolFingerPrint;
            if (ChatMessageFaceReplyHelper.NotifyMessagePersisted(
                    accountUid, groupId, isGroup: true, presenceFp)
                && !string.IsNullOrWhiteSpace(presenceFp))
            {
                replayFaceFps.Add(presenceFp!);
            }

            // A second notification is sent for the parent fingerprint only when it is non-blank
            // and differs ordinally from the protocol fingerprint. When both are the same string,
            // it is notified once.
            if (!string.IsNullOrWhiteSpace(record.FingerPrint)
                && !string.Equals(
                    record.FingerPrint,
                    record.ProtocolFingerPrint,
                    StringComparison.Ordinal)
                && ChatMessageFaceReplyHelper.NotifyMessagePersisted(
                    accountUid, groupId, isGroup: true, record.FingerPrint))
            {
                replayFaceFps.Add(record.FingerPrint);
            }

            // The same unread rule as single chat, but always on the group alarm row, with no
            // stranger merging.
            var unread = ConversationRepository.TryGetUnreadCount(
                conn, accountUid, BusinessType.Group, groupId);
            if (isCurrentChat)
            {
                unread = 0;
            }
            else if (incrementUnread)
            {
                unread++;
            }

            // The title is read from the stored group, and a blank title falls back to the group
            // id. The avatar output is not used in this method.
            GroupRepository.TryGetDisplayInfo(
                conn,
                accountUid,
                groupId,
                out var groupTitle,
                out var avatarFileName);
            if (string.IsNullOrWhiteSpace(groupTitle))
            {
                groupTitle = groupId;
            }

            // Messages this account sent from elsewhere show the caller's `selfLabel` instead of a
            // display name.
            var senderLabel = isSelf ? selfLabel : incoming.SenderDisplayName;
            var body = ImMessagePreviewHelper.BuildPreview(
                incoming.PlainText,
                incoming.MessageType);
            // Red-packet and system-notice previews show only the body. All other types are
            // prefixed with the sender, for example "Alice: hello".
            var preview = incoming.MessageType is BusinessType.ChatRedPacket
                or BusinessType.ChatSystemNotice
                ? body
                : senderLabel + ": " + body;
            // An @-mention is flagged only when the chat is not open and this account is not the
            // sender, so neither a viewed chat nor one's own message raises the mark.
            var atMe = !isCurrentChat && !isSelf
                && GroupAtMentionHelper.IsAtMe(incoming.AtUserIds);

            // The value returned by the upsert, not the local `atMe`, is what the log and the
            // result report as `IsAtMe`.
            var updated = ConversationRepository.UpsertGroupChatAlarm(conn, accountUid, new ConversationAlarmRecord
            {
                AlarmType = BusinessType.Group,
                DataId = groupId,
                Title = groupTitle!,
                PreviewContent = preview,
                DateMs = resolvedDate,
                UnreadCount = unread,
                FingerPrint = incoming.FingerPrint,
                IsAtMe = atMe,
            });

            MobileTcpDebugLoginService.LogStatic(
                $"local group msg bundle saved gid={groupId}, fp={incoming.FingerPrint}, unread={unread}, atMe={updated}");

            return new InboundPersistResult
            {
                Succeeded = true,
                AlarmType = BusinessType.Group,
                DataId = groupId,
                Title = groupTitle!,
                PreviewContent = preview,
                AlarmDateMs = resolvedDate,
                UnreadCount = unread,
                IsAtMe = updated,
                ReplayedFaceReplyFingerPrints = replayFaceFps,
            };
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic($"inbound group bundle failed: {ex.Message}");
            return InboundPersistResult.Failed;
        }
    }

    /// <summary>单聊会话类型：系统账号按好友会话；chatType=1 为陌生人；否则按好友表判定</summary>
    private static int ResolveSingleChatAlarmType(
        Microsoft.Data.Sqlite.SqliteConnection connection,
        string accountUid,
        int chatType,
        string peerId)
    {
        // The order of checks matters. A system account is always a friend-type conversation, even
        // when `chatType` marks a stranger line.
        if (Utils.PeerRelationHelper.IsSystemAccount(peerId))
        {
            return BusinessType.ChatMsg;
        }

        // An explicit stranger line wins next, without consulting the friend table.
        if (chatType == BusinessType.ChatLineStranger)
        {
            return BusinessType.ChatStranger;
        }

        // Only when neither rule applies is the friend table queried on the caller's open
        // connection.
        return FriendRepository.IsFriend(connection, accountUid, peerId)
            ? BusinessType.ChatMsg
            : BusinessType.ChatStranger;
    }

    /// <summary>持久化本端发出的群聊消息</summary>
    public static void TryPersistOutgoingGroupMessage(
        string accountUid,
        string groupId,
        string plainText,
        string fingerPrint,
        string senderDisplayName,
        int msgType = 0,
        QuoteMeta? quoteMeta = null,
        ForwardMeta? forwardMeta = null,
        long? dateMs = null)
    {
        // Outgoing group dates follow the same rule as outgoing friend messages: a positive
        // `dateMs` or the server clock, always passed through per-group monotonic ordering.
        var outboundDate = ChatMessageDateOrder.EnsureMonotonicForGroup(
            accountUid,
            groupId,
            dateMs is > 0 ? dateMs.Value : ServerClock.NowMs());
        var outboundExpire = ImAutoClearService.ResolveExpireTime(
            null,
            groupId,
            outboundDate,
            isGroup: true);
        // Both fingerprints are set to the same value, so `TryPersistGroupMessage` sends only one
        // face-reply notification for outgoing rows.
        TryPersistGroupMessage(ChatMessageQuoteRecordFactory.WithBodyMeta(new GroupChatMessageRecord
        {
            AccountUid = accountUid,
            GroupId = groupId,
            SenderId = accountUid,
            SenderDisplayName = senderDisplayName,
            DateMs = outboundDate,
            Text = plainText,
            FingerPrint = fingerPrint,
            ProtocolFingerPrint = fingerPrint,
            SendStatus = ChatMessageSendStatus.Sending,
            MsgType = msgType,
            ExpireTime = outboundExpire,
        }, quoteMeta, forwardMeta));
    }

    /// <summary>TCP ACK 后按 fingerPrint 更新本地发送状态（0/1/2）</summary>
    public static bool TryUpdateOutgoingSendStatus(string accountUid, string fingerPrint, int sendStatus)
    {
        // False covers four cases alike: no key, blank inputs, no matching row, and an exception.
        // Callers cannot tell them apart.
        if (!DatabaseKeyManager.IsInitialized ||
            string.IsNullOrWhiteSpace(accountUid) ||
            string.IsNullOrWhiteSpace(fingerPrint))
        {
            return false;
        }

        try
        {
            using var ctx = LocalDbContext.Open(accountUid);
            // Only the account and fingerprint are passed, so the fingerprint alone has to pick
            // the row. Success means at least one row changed.
            var updated = ChatMessageRepository.UpdateSendStatusByFingerPrint(
                ctx.Connection,
                accountUid,
                fingerPrint,
                sendStatus);
            return updated > 0;
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic($"update sendStatus failed fp={fingerPrint}, status={sendStatus}, err={ex.Message}");
            return false;
        }
    }

    public static bool TryUpdateOutgoingSendStatusAndDate(
        string accountUid,
        string fingerPrint,
        int sendStatus,
        long dateMs)
    {
        // Also rejects a non-positive date, so a missing server time cannot overwrite the stored
        // one.
        if (!DatabaseKeyManager.IsInitialized ||
            string.IsNullOrWhiteSpace(accountUid) ||
            string.IsNullOrWhiteSpace(fingerPrint) ||
            dateMs <= 0)
        {
            return false;
        }

        try
        {
            using var ctx = LocalDbContext.Open(accountUid);
            // Status and date are written in one repository call, matched by account and
            // fingerprint.
            var updated = ChatMessageRepository.UpdateSendStatusAndDateByFingerPrint(
                ctx.Connection,
                accountUid,
                fingerPrint,
                sendStatus,
                dateMs);
            return updated > 0;
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic(
                $"update sendStatus+date failed fp={fingerPrint}, status={sendStatus}, date={dateMs}, err={ex.Message}");
            return false;
        }
    }

    /// <summary> 持久化本端发出的已读回执（与 Android ChatCallbackImpl + IMessageProtocol.toReadNoticeFpStr 对齐） </summary>
    public static void TryPersistOutgoingReadReceipt(
        string sessionId,
        bool isSingleChat,
        long readTimestampMs,
        string fingerPrint,
        string senderDisplayName)
    {
        // A blank session, a non-positive read time, or a blank fingerprint skips the receipt
        // silently.
        if (!DatabaseKeyManager.IsInitialized ||
            string.IsNullOrWhiteSpace(sessionId) ||
            readTimestampMs <= 0 ||
            string.IsNullOrWhiteSpace(fingerPrint))
        {
            return;
        }

        var accountUid = MobileTcpDebugLoginSettings.LoginUserId;
        // The receipt scope follows `isSingleChat`, and the payload built from the read time,
        // session and scope becomes the message text.
        var receiptScope = isSingleChat ? ChatReceiptScopes.Friend : ChatReceiptScopes.Group;
        var payload = ChatReadReceiptService.BuildReadReceiptPayload(
            readTimestampMs,
            sessionId,
            receiptScope);
        // The row date is local UTC now, not `readTimestampMs` or `ServerClock`, and it is not
        // passed through monotonic ordering.
        var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        try
        {
            // The same session id is used as the peer uid for single chat and as the group id
            // otherwise. No quote or forward metadata is attached.
            if (isSingleChat)
            {
                TryPersistFriendMessage(new FriendChatMessageRecord
                {
                    AccountUid = accountUid,
                    PeerUid = sessionId,
                    SenderId = accountUid,
                    SenderDisplayName = senderDisplayName,
                    DateMs = nowMs,
                    Text = payload,
                    FingerPrint = fingerPrint,
                    SendStatus = ChatMessageSendStatus.BeReceived,
                    MsgType = MobileTcpConst.ChatMsgTypeReadReceipt,
                });
            }
            else
            {
                TryPersistGroupMessage(new GroupChatMessageRecord
                {
                    AccountUid = accountUid,
                    GroupId = sessionId,
                    SenderId = accountUid,
                    SenderDisplayName = senderDisplayName,
                    DateMs = nowMs,
                    Text = payload,
                    FingerPrint = fingerPrint,
                    SendStatus = ChatMessageSendStatus.BeReceived,
                    MsgType = MobileTcpConst.ChatMsgTypeReadReceipt,
                });
            }
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic($"persist read receipt failed: {ex.Message}");
        }
    }

    /// <summary>持久化收到的群聊消息（群聊无 envelope，与 Android Level1ImMsgManager 对齐）</summary>
    public static void TryPersistIncomingGroupMessage(ImIncomingGroupMessage incoming, long? dateMs = null)
    {
        // There is no key check here. The date and expiry are computed, and
        // `TryPersistGroupMessage` then returns early if the key is missing.
        if (string.IsNullOrWhiteSpace(incoming.GroupId))
        {
            return;
        }

        var accountUid = MobileTcpDebugLoginSettings.LoginUserId;
        // A positive `dateMs` is used as given. Otherwise the server timestamp candidate is
        // ordered per group.
        var resolvedDate = dateMs is > 0
            ? dateMs.Value
            : ChatMessageDateOrder.EnsureMonotonicForGroup(
                accountUid,
                incoming.GroupId,
                ChatMessageDateOrder.ResolveIncomingCandidate(incoming.ServerTimestamp));
        var incomingExpire = ImAutoClearService.ResolveExpireTime(
            incoming.ValidTime,
            incoming.GroupId,
            resolvedDate,
            isGroup: true);
        // Same field mapping as the inbound group bundle, but with no alarm update and no replay
        // list.
        TryPersistGroupMessage(ChatMessageQuoteRecordFactory.WithBodyMeta(new GroupChatMessageRecord
        {
            AccountUid = accountUid,
            GroupId = incoming.GroupId,
            SenderId = incoming.FromUserId,
            SenderDisplayName = incoming.SenderDisplayName,
            DateMs = resolvedDate,
            Text = incoming.PlainText,
            FingerPrint = incoming.ParentFingerPrint,
            ProtocolFingerPrint = incoming.ProtocolFingerPrint,
            SendStatus = ChatMessageSendStatus.BeReceived,
            MsgType = incoming.MessageType,
            ExpireTime = incomingExpire,
        }, incoming.QuoteMeta, incoming.ForwardMeta));
    }

    /// <summary> 删除某单聊会话下全部本地消息（与 Android ChatViewModel.clearAllMessage 后 deleteByDataId 一致） </summary>
    public static int DeleteFriendConversationMessages(string accountUid, string peerUid)
    {
        if (!DatabaseKeyManager.IsInitialized ||
            string.IsNullOrWhiteSpace(accountUid) ||
            string.IsNullOrWhiteSpace(peerUid))
        {
            return 0;
        }

        // No try here: open, delete or refresh failures propagate to the caller.
        using var ctx = LocalDbContext.Open(accountUid);
        var deleted = ChatMessageRepository.DeleteFriendMessages(ctx.Connection, accountUid, peerUid);
        // After the delete, the latest remaining message is reloaded and given to the preview
        // refresh, so the conversation row does not keep showing deleted text.
        var latest = ChatMessageRepository.TryLoadLatestFriendMessageForPeer(ctx.Connection, accountUid, peerUid);
        ConversationRepository.RefreshSingleChatLatestPreview(ctx.Connection, accountUid, peerUid, latest);
        // Unread tracking is cleared for both the friend and the stranger line, because the same
        // peer uid can be tracked under either.
        HistorySyncUnreadTracker.ClearSession(
            BusinessType.ChatLineFriend,
            peerUid);
        HistorySyncUnreadTracker.ClearSession(
            BusinessType.ChatLineStranger,
            peerUid);
        MobileTcpDebugLoginService.LogStatic($"friend conversation cleared peer={peerUid}, deleted={deleted}, preview refreshed.");
        return deleted;
    }

    /// <summary>删除某群聊会话下全部本地消息</summary>
    public static int DeleteGroupConversationMessages(string accountUid, string groupId)
    {
        if (!DatabaseKeyManager.IsInitialized ||
            string.IsNullOrWhiteSpace(accountUid) ||
            string.IsNullOrWhiteSpace(groupId))
        {
            return 0;
        }

        using var ctx = LocalDbContext.Open(accountUid);
        // Group version of the same sequence: delete, reload the latest, refresh the preview, then
        // clear the single group tracking line.
        var deleted = ChatMessageRepository.DeleteGroupMessages(ctx.Connection, accountUid, groupId);
        var latest = ChatMessageRepository.TryLoadLatestGroupMessageForGroup(ctx.Connection, accountUid, groupId);
        ConversationRepository.RefreshGroupChatLatestPreview(ctx.Connection, accountUid, groupId, latest);
        HistorySyncUnreadTracker.ClearSession(
            BusinessType.ChatLineGroup,
            groupId);
        MobileTcpDebugLoginService.LogStatic($"group conversation cleared gid={groupId}, deleted={deleted}, preview refreshed.");
        return deleted;
    }

    /// <summary>
    /// 删除本机群会话中「指定时间之前」的群消息历史（与 Android 历史消息删除一致：
    /// 只清理本地，不发送 TCP 通知，群内其他成员不感知）。
    /// </summary>
    public static int DeleteGroupConversationMessagesBefore(
        string accountUid,
        string groupId,
        long beforeDateMs)
    {
        // A non-positive cutoff returns 0, so a missing date can never be read as "delete
        // everything".
        if (!DatabaseKeyManager.IsInitialized ||
            string.IsNullOrWhiteSpace(accountUid) ||
            string.IsNullOrWhiteSpace(groupId) ||
            beforeDateMs <= 0)
        {
            return 0;
        }

        using var ctx = LocalDbContext.Open(accountUid);
        var deleted = ChatMessageRepository.DeleteGroupMessagesBefore(
            ctx.Connection,
            accountUid,
            groupId,
            beforeDateMs);
        // No latest message is passed here. Instead the cutoff goes to the refresh, which works
        // from it.
        ConversationRepository.RefreshGroupChatLatestPreview(
            ctx.Connection,
            accountUid,
            groupId,
            null,
            beforeDateMs);
        HistorySyncUnreadTracker.ClearSession(BusinessType.ChatLineGroup, groupId);
        MobileTcpDebugLoginService.LogStatic(
            $"group conversation cleared before gid={groupId}, before={beforeDateMs}, deleted={deleted}");
        return deleted;
    }

    /// <summary> 删除某单聊会话下「指定时间之前」的消息历史（与群聊版同语义） </summary>
    public static int DeleteFriendConversationMessagesBefore(
        string accountUid,
        string peerUid,
        long beforeDateMs)
    {
        // Single-chat counterpart of the group cutoff delete, with the same guards and the same
        // preview refresh that takes a cutoff.
        if (!DatabaseKeyManager.IsInitialized ||
            string.IsNullOrWhiteSpace(accountUid) ||
            string.IsNullOrWhiteSpace(peerUid) ||
            beforeDateMs <= 0)
        {
            return 0;
        }

        using var ctx = LocalDbContext.Open(accountUid);
        var deleted = ChatMessageRepository.DeleteFriendMessagesBefore(
            ctx.Connection,
            accountUid,
            peerUid,
            beforeDateMs);
        ConversationRepository.RefreshSingleChatLatestPreview(
            ctx.Connection,
            accountUid,
            peerUid,
            null,
            beforeDateMs);
        // As with the full delete, both the friend and the stranger tracking lines for the peer
        // are cleared.
        HistorySyncUnreadTracker.ClearSession(BusinessType.ChatLineFriend, peerUid);
        HistorySyncUnreadTracker.ClearSession(BusinessType.ChatLineStranger, peerUid);
        MobileTcpDebugLoginService.LogStatic(
            $"friend conversation cleared before peer={peerUid}, before={beforeDateMs}, deleted={deleted}");
        return deleted;
    }

    /// <summary>当前会话内聊天记录搜索（不限时间、不支持跳转）</summary>
    public static IReadOnlyList<ChatHistorySearchHit> SearchChatHistory(
        string accountUid,
        bool isGroup,
        string sessionId,
        string keyword)
    {
        // All three strings must be non-blank. The session id is trimmed before the query, while
        // the keyword is passed as given.
        if (!DatabaseKeyManager.IsInitialized ||
            string.IsNullOrWhiteSpace(accountUid) ||
            string.IsNullOrWhiteSpace(sessionId) ||
            string.IsNullOrWhiteSpace(keyword))
        {
            return Array.Empty<ChatHistorySearchHit>();
        }

        try
        {
            using var ctx = LocalDbContext.Open(accountUid);
            return ChatMessageRepository.SearchMessagesDetail(
                ctx.Connection,
                accountUid,
                isGroup,
                sessionId.Trim(),
                keyword);
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic($"search chat history failed: {ex.Message}");
            return Array.Empty<ChatHistorySearchHit>();
        }
    }

    /// <summary>全局聊天记录搜索：单聊 + 群聊，按会话摘要（最近消息）返回</summary>
    public static IReadOnlyList<ChatHistorySummaryHit> SearchChatHistorySummary(
        string accountUid,
        string keyword,
        int limit = 0)
    {
        // The keyword is trimmed here, unlike `SearchChatHistory`. `limit` defaults to 0 and is
        // passed straight to the repository.
        if (!DatabaseKeyManager.IsInitialized ||
            string.IsNullOrWhiteSpace(accountUid) ||
            string.IsNullOrWhiteSpace(keyword))
        {
            return Array.Empty<ChatHistorySummaryHit>();
        }

        try
        {
            using var ctx = LocalDbContext.Open(accountUid);
            return ChatMessageRepository.SearchMessagesSummary(
                ctx.Connection,
                accountUid,
                keyword.Trim(),
                limit);
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic($"search chat history summary failed: {ex.Message}");
            return Array.Empty<ChatHistorySummaryHit>();
        }
    }

    /// <summary>清空本地全部聊天消息与会话项，并清除群已读游标</summary>
    public static (int messagesDeleted, int alarmsAffected) ClearAllChatStorage(string accountUid)
    {
        // The tuple lists messages deleted first and alarms affected second. The group read
        // cursors are cleared last and are not counted.
        if (!DatabaseKeyManager.IsInitialized || string.IsNullOrWhiteSpace(accountUid))
        {
            return (0, 0);
        }

        using var ctx = LocalDbContext.Open(accountUid);
        var messages = ChatMessageRepository.DeleteAllChatMessages(ctx.Connection, accountUid);
        var alarms = ConversationRepository.DeleteAllChatAlarms(ctx.Connection, accountUid);
        ConversationRepository.ClearGroupReadCursors(ctx.Connection, accountUid);
        MobileTcpDebugLoginService.LogStatic(
            $"all chat storage cleared messages={messages}, alarms={alarms}");
        return (messages, alarms);
    }

    /// <summary>加载单聊全部本地消息（按时间升序）</summary>
    public static IReadOnlyList<FriendChatMessageRecord> LoadFriendMessages(string accountUid, string peerUid)
    {
        if (!DatabaseKeyManager.IsInitialized)
        {
            return Array.Empty<FriendChatMessageRecord>();
        }

        // Expired messages are marked before the connection is opened, using only the uid and
        // peer, so the load below already sees the marks.
        ImAutoClearService.MarkExpiredFriendMessages(accountUid, peerUid);
        using var ctx = LocalDbContext.Open(accountUid);
        return ChatMessageRepository.LoadFriendMessages(ctx.Connection, accountUid, peerUid);
    }

    /// <summary>加载群聊全部本地消息（按时间升序）</summary>
    public static IReadOnlyList<GroupChatMessageRecord> LoadGroupMessages(string accountUid, string groupId)
    {
        if (!DatabaseKeyManager.IsInitialized)
        {
            return Array.Empty<GroupChatMessageRecord>();
        }

        // Same order as the friend load: expiry marking first, then a fresh context for the read.
        ImAutoClearService.MarkExpiredGroupMessages(accountUid, groupId);
        using var ctx = LocalDbContext.Open(accountUid);
        return ChatMessageRepository.LoadGroupMessages(ctx.Connection, accountUid, groupId);
    }

    /// <summary>单聊 keyset 分页（可选优先 readonly 连接）</summary>
    public static ChatMessagePageResult<FriendChatMessageRecord> LoadFriendMessagesPage(
        string accountUid,
        string peerUid,
        int limit,
        long? beforeDateMs = null,
        long? beforeRowId = null,
        bool preferReadOnly = false)
    {
        // A default page result, rather than null, when the key is missing.
        if (!DatabaseKeyManager.IsInitialized)
        {
            return new ChatMessagePageResult<FriendChatMessageRecord>();
        }

        // Three paths. If the read-only open succeeds, the page returns at once with no expiry
        // marking. If it throws, the fallback reads read-write without marking. Only when
        // `preferReadOnly` is false are expired messages marked before the read-write read.
        var readOnlyFailed = false;
        if (preferReadOnly)
        {
            try
            {
                using var roCtx = LocalDbContext.OpenReadOnly(accountUid);
                return ChatMessageRepository.LoadFriendMessagesPage(
                    roCtx.Connection, accountUid, peerUid, limit, beforeDateMs, beforeRowId);
            }
            catch
            {
                readOnlyFailed = true;
            }
        }

        if (!readOnlyFailed)
        {
            // Only a positive count is logged, so ordinary page loads stay quiet.
            var expired = ImAutoClearService.MarkExpiredFriendMessages(accountUid, peerUid);
            if (expired > 0)
            {
                MobileTcpDebugLoginService.LogStatic(
                    $"auto-clear marked friend expired={expired} peer={peerUid}");
            }
        }
        // The keyset cursor is the pair `beforeDateMs` and `beforeRowId`. Both null means the
        // newest page.
        using var ctx = LocalDbContext.Open(accountUid);
        return ChatMessageRepository.LoadFriendMessagesPage(
            ctx.Connection, accountUid, peerUid, limit, beforeDateMs, beforeRowId);
    }

    /// <summary>群聊 keyset 分页（可选优先 readonly 连接）</summary>
    public static ChatMessagePageResult<GroupChatMessageRecord> LoadGroupMessagesPage(
        string accountUid,
        string groupId,
        int limit,
        long? beforeDateMs = null,
        long? beforeRowId = null,
        bool preferReadOnly = false)
    {
        if (!DatabaseKeyManager.IsInitialized)
        {
            return new ChatMessagePageResult<GroupChatMessageRecord>();
        }

        // Same three-path rule as `LoadFriendMessagesPage`, applied to group messages.
        var readOnlyFailed = false;
        if (preferReadOnly)
        {
            try
            {
                using var roCtx = LocalDbContext.OpenReadOnly(accountUid);
                return ChatMessageRepository.LoadGroupMessagesPage(
                    roCtx.Connection, accountUid, groupId, limit, beforeDateMs, beforeRowId);
            }
            catch
            {
                readOnlyFailed = true;
            }
        }

        if (!readOnlyFailed)
        {
            // Expired group messages are marked before the read-write read. A positive count is
            // logged.
            var expired = ImAutoClearService.MarkExpiredGroupMessages(accountUid, groupId);
            if (expired > 0)
            {
                MobileTcpDebugLoginService.LogStatic(
                    $"auto-clear marked group expired={expired} group={groupId}");
            }
        }
        using var ctx = LocalDbContext.Open(accountUid);
        return ChatMessageRepository.LoadGroupMessagesPage(
            ctx.Connection, accountUid, groupId, limit, beforeDateMs, beforeRowId);
    }

    /// <summary>按指纹深链加载单聊消息窗口（对齐聊天记录搜索深链）</summary>
    public static ChatMessagePageResult<FriendChatMessageRecord> LoadFriendMessagesAroundFingerPrint(
        string accountUid,
        string peerUid,
        string fingerPrint,
        int pageSize)
    {
        if (!DatabaseKeyManager.IsInitialized)
        {
            return new ChatMessagePageResult<FriendChatMessageRecord>();
        }

        // Expired messages are marked first, so the window around the fingerprint does not show
        // rows that should already have expired.
        ImAutoClearService.MarkExpiredFriendMessages(accountUid, peerUid);
        using var ctx = LocalDbContext.Open(accountUid);
        return ChatMessageRepository.LoadFriendMessagesAroundFingerPrint(
            ctx.Connection, accountUid, peerUid, fingerPrint, pageSize);
    }

    /// <summary>按指纹深链加载群聊消息窗口</summary>
    public static ChatMessagePageResult<GroupChatMessageRecord> LoadGroupMessagesAroundFingerPrint(
        string accountUid,
        string groupId,
        string fingerPrint,
        int pageSize)
    {
        if (!DatabaseKeyManager.IsInitialized)
        {
            return new ChatMessagePageResult<GroupChatMessageRecord>();
        }

        // Group version: mark expired rows, then load `pageSize` around the fingerprint.
        ImAutoClearService.MarkExpiredGroupMessages(accountUid, groupId);
        using var ctx = LocalDbContext.Open(accountUid);
        return ChatMessageRepository.LoadGroupMessagesAroundFingerPrint(
            ctx.Connection, accountUid, groupId, fingerPrint, pageSize);
    }

    /// <summary>单聊 keyset 正向分页（继续向下滚动，与 PageUp 同游标语义）</summary>
    public static ChatMessagePageResult<FriendChatMessageRecord> LoadFriendMessagesNewerPage(
        string accountUid,
        string peerUid,
        int limit,
        long afterDateMs,
        long afterRowId)
    {
        if (!DatabaseKeyManager.IsInitialized)
        {
            return new ChatMessagePageResult<FriendChatMessageRecord>();
        }

        // The cursor here is the last loaded row's date and row id, moving toward newer messages.
        ImAutoClearService.MarkExpiredFriendMessages(accountUid, peerUid);
        using var ctx = LocalDbContext.Open(accountUid);
        return ChatMessageRepository.LoadFriendMessagesNewerPage(
            ctx.Connection, accountUid, peerUid, limit, afterDateMs, afterRowId);
    }

    /// <summary>群聊 keyset 正向分页</summary>
    public static ChatMessagePageResult<GroupChatMessageRecord> LoadGroupMessagesNewerPage(
        string accountUid,
        string groupId,
        int limit,
        long afterDateMs,
        long afterRowId)
    {
        if (!DatabaseKeyManager.IsInitialized)
        {
            return new ChatMessagePageResult<GroupChatMessageRecord>();
        }

        // Same order as the friend newer page: expiry marking, then the forward keyset read.
        ImAutoClearService.MarkExpiredGroupMessages(accountUid, groupId);
        using var ctx = LocalDbContext.Open(accountUid);
        return ChatMessageRepository.LoadGroupMessagesNewerPage(
            ctx.Connection, accountUid, groupId, limit, afterDateMs, afterRowId);
    }

    /// <summary>加载最近会话摘要列表（时间倒序）；<paramref name="runBootstrap"/> 为 true 时先补齐并修复会话预览</summary>
    public static IReadOnlyList<ConversationListRecord> LoadConversations(
        string accountUid,
        bool runBootstrap = false,
        bool markExpired = true)
    {
        if (!DatabaseKeyManager.IsInitialized)
        {
            return Array.Empty<ConversationListRecord>();
        }

        // Expiry is marked for the whole account before reading, unless the caller opts out with
        // `markExpired`.
        if (markExpired)
        {
            ImAutoClearService.MarkExpiredAcrossAccount(accountUid);
        }
        using var ctx = LocalDbContext.Open(accountUid);
        // Bootstrap first adds missing conversations from friend messages, then from group
        // messages, and only then repairs read-receipt and stale previews. The repairs therefore
        // also cover rows just created, and all of it happens before `LoadAll` so the returned
        // list shows the result.
        if (runBootstrap)
        {
            ConversationBootstrapService.EnsureMissingFromFriendMessages(ctx.Connection, accountUid);
            ConversationBootstrapService.EnsureMissingFromGroupMessages(ctx.Connection, accountUid);
            ConversationBootstrapService.RepairReadReceiptPreviews(ctx.Connection, accountUid);
            ConversationBootstrapService.RepairStaleConversationPreviews(ctx.Connection, accountUid);
        }
        // Conversations go through the same normalizer as the startup hydrate path.
        return Services.ConversationIdNormalizer.NormalizeRecords(
            ConversationRepository.LoadAll(ctx.Connection, accountUid),
            accountUid,
            ctx.Connection);
    }

    /// <summary>兼容旧调用：清零本会话未读（对齐 Android unReadNumber=0）</summary>
    public static void MarkConversationRead(string accountUid, int alarmType, string dataId)
    {
        // Reading a conversation is expressed as setting its unread count to 0.
        SetConversationUnreadFlag(accountUid, alarmType, dataId, 0);
    }

    /// <summary> 持久化会话未读条数（与 Android handleLevel3Msg ConversationModel.getUnReadNumber 一致） </summary>
    public static void SetConversationUnreadFlag(string accountUid, int alarmType, string dataId, int unreadCount)
    {
        // Only the key and data id are checked. A blank account uid reaches `LocalDbContext.Open`,
        // and any exception is logged.
        if (!DatabaseKeyManager.IsInitialized || string.IsNullOrWhiteSpace(dataId))
        {
            return;
        }

        try
        {
            using var ctx = LocalDbContext.Open(accountUid);
            ConversationRepository.SetUnreadFlag(ctx.Connection, accountUid, alarmType, dataId, unreadCount);
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic($"conversation unread flag failed: {ex.Message}");
        }
    }

    /// <summary> 会话置顶：与 Android UserAlarmInfo.setIsAlwaysTop + ConversationFragment 排序一致 </summary>
    public static void SetConversationAlwaysTop(string accountUid, int alarmType, string dataId, bool alwaysTop)
    {
        if (!DatabaseKeyManager.IsInitialized || string.IsNullOrWhiteSpace(dataId))
        {
            return;
        }

        try
        {
            using var ctx = LocalDbContext.Open(accountUid);
            // Pinning is stored per account, alarm type and data id, so the same id under another
            // alarm type is pinned separately.
            ConversationRepository.SetAlwaysTop(ctx.Connection, accountUid, alarmType, dataId, alwaysTop);
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic($"conversation always-top failed: {ex.Message}");
        }
    }

    /// <summary>
    /// False is returned for a missing key, a blank id, a query failure, or an unpinned row alike.
    /// </summary>
    public static bool IsConversationAlwaysTop(string accountUid, int alarmType, string dataId)
    {
        if (!DatabaseKeyManager.IsInitialized || string.IsNullOrWhiteSpace(dataId))
        {
            return false;
        }

        try
        {
            using var ctx = LocalDbContext.Open(accountUid);
            return ConversationRepository.IsAlwaysTop(ctx.Connection, accountUid, alarmType, dataId);
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic($"conversation always-top query failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// 删除本地会话（与 Android deleteConversation 一致）；单聊/群聊会话同时清空聊天记录与输入草稿。
    /// </summary>
    public static void DeleteConversationLocal(string accountUid, int alarmType, string dataId)
    {
        if (!DatabaseKeyManager.IsInitialized || string.IsNullOrWhiteSpace(dataId))
        {
            return;
        }

        try
        {
            using var ctx = LocalDbContext.Open(accountUid);
            // Group and single-chat conversations lose their alarm row, their edit draft and their
            // messages. Any other alarm type loses only its alarm row. The draft-absence cache is
            // not updated here, so `MayHaveEditDraft` keeps returning true until a load records
            // the absence.
            if (alarmType == BusinessType.Group)
            {
                ConversationRepository.DeleteAlarm(ctx.Connection, accountUid, alarmType, dataId);
                ConversationRepository.ClearEditDraft(ctx.Connection, accountUid, alarmType, dataId);
                ChatMessageRepository.DeleteGroupMessages(ctx.Connection, accountUid, dataId);
            }
            else if (alarmType == BusinessType.ChatMsg || alarmType == BusinessType.ChatStranger)
            {
                ConversationRepository.DeleteAlarm(ctx.Connection, accountUid, alarmType, dataId);
                ConversationRepository.ClearEditDraft(ctx.Connection, accountUid, alarmType, dataId);
                ChatMessageRepository.DeleteFriendMessages(ctx.Connection, accountUid, dataId);
            }
            else
            {
                ConversationRepository.DeleteAlarm(ctx.Connection, accountUid, alarmType, dataId);
            }
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic($"delete conversation local failed: {ex.Message}");
        }
    }

    /// <summary>好友已读回执：持久化对方已看我单聊的出站消息（sendStatus=2）</summary>
    public static void TryMarkFriendOutgoingRead(string peerUid, long readTimestampMs)
    {
        if (!DatabaseKeyManager.IsInitialized ||
            string.IsNullOrWhiteSpace(peerUid) ||
            readTimestampMs <= 0)
        {
            return;
        }

        try
        {
            var accountUid = MobileTcpDebugLoginSettings.LoginUserId;
            // The in-memory tracker is updated before the store is opened, so it records the
            // peer's read time even if the database write below fails.
            HistorySyncUnreadTracker.NotePeerOutgoingRead(
                BusinessType.ChatLineFriend,
                peerUid,
                readTimestampMs);
            using var ctx = LocalDbContext.Open(accountUid);
            // All of this account's outgoing messages to the peer up to `readTimestampMs` are
            // marked read in one call.
            ChatMessageRepository.MarkFriendOutgoingReadUpTo(
                ctx.Connection,
                accountUid,
                peerUid,
                readTimestampMs);
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic($"friend read receipt persist failed: {ex.Message}");
        }
    }

    /// <summary>群聊已读回执：持久化对方已看群消息（sendStatus=2）</summary>
    public static void TryMarkGroupOutgoingRead(string groupId, long readTimestampMs)
    {
        if (!DatabaseKeyManager.IsInitialized ||
            string.IsNullOrWhiteSpace(groupId) ||
            readTimestampMs <= 0)
        {
            return;
        }

        try
        {
            var accountUid = MobileTcpDebugLoginSettings.LoginUserId;
            // Group version: the tracker note comes first, then outgoing group messages up to the
            // read time are marked.
            HistorySyncUnreadTracker.NotePeerOutgoingRead(
                BusinessType.ChatLineGroup,
                groupId,
                readTimestampMs);
            using var ctx = LocalDbContext.Open(accountUid);
            ChatMessageRepository.MarkGroupOutgoingReadUpTo(
                ctx.Connection,
                accountUid,
                groupId,
                readTimestampMs);
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic($"group read receipt persist failed: {ex.Message}");
        }
    }

    /// <summary>会话命名/更新（与 Android ChatSingleAlarmInfoSaveHelper / ChatGroupAlarmInfoSaveHelper 对齐）</summary>
    public static void TryUpsertConversationAlarm(ConversationAlarmRecord record)
    {
        if (!DatabaseKeyManager.IsInitialized || string.IsNullOrWhiteSpace(record.DataId))
        {
            return;
        }

        var accountUid = MobileTcpDebugLoginSettings.LoginUserId;
        try
        {
            using var ctx = LocalDbContext.Open(accountUid);
            // Only `BusinessType.Group` uses the group upsert. Every other alarm type, including
            // stranger chats, uses the single-chat upsert.
            if (record.AlarmType == BusinessType.Group)
            {
                ConversationRepository.UpsertGroupChatAlarm(ctx.Connection, accountUid, record);
            }
            else
            {
                ConversationRepository.UpsertSingleChatAlarm(ctx.Connection, accountUid, record);
            }
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic($"conversation upsert failed: {ex.Message}");
        }
    }

    /// <summary>从服务器用户详情持久化陌生人头像/昵称（含大群成员拉取）</summary>
    public static void TryUpsertStrangerProfile(
        string peerUid,
        string? nickname,
        string? avatarFileName,
        string? whatsUp = null)
    {
        if (!DatabaseKeyManager.IsInitialized || string.IsNullOrWhiteSpace(peerUid))
        {
            return;
        }

        try
        {
            // Unlike the inbound bundle, which passes only a nickname, this passes the avatar file
            // name and `whatsUp` as well.
            var accountUid = MobileTcpDebugLoginSettings.LoginUserId;
            using var ctx = LocalDbContext.Open(accountUid);
            FriendRepository.UpsertStranger(
                ctx.Connection,
                accountUid,
                peerUid,
                nickname,
                avatarFileName,
                whatsUp: whatsUp);
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic($"stranger profile upsert failed: {ex.Message}");
        }
    }

    /// <summary> 按 fingerPrint 逻辑删除消息，可选清理媒体文件，并刷新会话预览 </summary>
    public static bool TrySoftDeleteMessages(
        string accountUid,
        string sessionId,
        bool isGroup,
        IReadOnlyList<string> fingerPrints,
        bool deleteRemoteS3 = false)
    {
        // An empty fingerprint list returns false before opening the store.
        if (!DatabaseKeyManager.IsInitialized ||
            string.IsNullOrWhiteSpace(accountUid) ||
            string.IsNullOrWhiteSpace(sessionId) ||
            fingerPrints.Count == 0)
        {
            return false;
        }

        try
        {
            using var ctx = LocalDbContext.Open(accountUid);
            // Media cleanup runs first, while the rows are not yet soft-deleted, and only when
            // `deleteRemoteS3` is set.
            if (deleteRemoteS3)
            {
                ChatMessageRepository.CleanupMediaByFingerPrints(
                    ctx.Connection,
                    accountUid,
                    sessionId,
                    isGroup,
                    fingerPrints);
            }
            // Soft delete runs on the table that matches `isGroup`. The session id is the group id
            // or the peer uid.
            var affected = isGroup
                ? ChatMessageRepository.SoftDeleteGroupMessagesByFingerPrints(
                    ctx.Connection, accountUid, sessionId, fingerPrints)
                : ChatMessageRepository.SoftDeleteFriendMessagesByFingerPrints(
                    ctx.Connection, accountUid, sessionId, fingerPrints);
            // 与 Android handleQuoteModel 一致：目标消息撤回 / 删除后，引用它的消息标记 quote_unavailable。
            ChatMessageRepository.MarkQuotesUnavailableByQuoteFingerPrints(
                ctx.Connection,
                accountUid,
                sessionId,
                isGroup,
                fingerPrints);
            // Android ChatSingleMessageHistoryUtils.deleteOneMsg / clearAllMessage 同步 refreshConversationModel。
            if (isGroup)
            {
                // The preview is refreshed from the latest remaining message even when `affected`
                // is 0, so the return value reflects only the delete.
                var latest = ChatMessageRepository.TryLoadLatestGroupMessageForGroup(
                    ctx.Connection,
                    accountUid,
                    sessionId);
                ConversationRepository.RefreshGroupChatLatestPreview(ctx.Connection, accountUid, sessionId, latest);
            }
            else
            {
                var latest = ChatMessageRepository.TryLoadLatestFriendMessageForPeer(
                    ctx.Connection,
                    accountUid,
                    sessionId);
                ConversationRepository.RefreshSingleChatLatestPreview(ctx.Connection, accountUid, sessionId, latest);
            }

            MobileTcpDebugLoginService.LogStatic(
                $"soft delete ok session={sessionId}, isGroup={isGroup}, affected={affected}, fps={string.Join(",", fingerPrints)}");
            // True only when at least one row was soft-deleted. Media cleanup and quote marking
            // are not counted.
            return affected > 0;
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic($"soft delete failed: {ex.Message}");
            return false;
        }
    }
    public static bool TryEditFriendMessage(
        string accountUid,
        string peerUid,
        string fingerPrint,
        string editedContent)
    {
        // Only the key, peer and fingerprint are checked. Success means at least one row's text
        // was replaced.
        if (!DatabaseKeyManager.IsInitialized ||
            string.IsNullOrWhiteSpace(peerUid) ||
            string.IsNullOrWhiteSpace(fingerPrint))
        {
            return false;
        }

        try
        {
            using var ctx = LocalDbContext.Open(accountUid);
            // This changes only the message row. The conversation preview is updated separately
            // through `TryUpdateConversationPreviewForEdit`.
            return ChatMessageRepository.UpdateFriendMessageText(
                       ctx.Connection,
                       accountUid,
                       peerUid,
                       fingerPrint,
                       editedContent) > 0;
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic($"edit friend msg failed: {ex.Message}");
            return false;
        }
    }

    public static bool TryEditGroupMessage(
        string accountUid,
        string groupId,
        string fingerPrint,
        string editedContent)
    {
        // Group counterpart of `TryEditFriendMessage`, with the same guards and the same row-count
        // success test.
        if (!DatabaseKeyManager.IsInitialized ||
            string.IsNullOrWhiteSpace(groupId) ||
            string.IsNullOrWhiteSpace(fingerPrint))
        {
            return false;
        }

        try
        {
            using var ctx = LocalDbContext.Open(accountUid);
            return ChatMessageRepository.UpdateGroupMessageText(
                       ctx.Connection,
                       accountUid,
                       groupId,
                       fingerPrint,
                       editedContent) > 0;
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic($"edit group msg failed: {ex.Message}");
            return false;
        }
    }

    public static bool TryUpdateFaceReply(
        string accountUid,
        string sessionId,
        bool isGroup,
        string fingerPrint,
        string senderUid,
        string faceName,
        long timestampMs)
    {
        // The session, fingerprint and sender uid must be non-blank. `faceName` and `timestampMs`
        // are passed unchecked.
        if (!DatabaseKeyManager.IsInitialized ||
            string.IsNullOrWhiteSpace(sessionId) ||
            string.IsNullOrWhiteSpace(fingerPrint) ||
            string.IsNullOrWhiteSpace(senderUid))
        {
            return false;
        }

        try
        {
            using var ctx = LocalDbContext.Open(accountUid);
            // `isGroup` picks the table, and the session id is then read as the group id or the
            // peer uid.
            var updated = isGroup
                ? ChatMessageRepository.UpdateGroupFaceReply(
                    ctx.Connection,
                    accountUid,
                    sessionId,
                    fingerPrint,
                    senderUid,
                    faceName,
                    timestampMs)
                : ChatMessageRepository.UpdateFriendFaceReply(
                    ctx.Connection,
                    accountUid,
                    sessionId,
                    fingerPrint,
                    senderUid,
                    faceName,
                    timestampMs);
            return updated > 0;
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic($"face reply update failed: {ex.Message}");
            return false;
        }
    }

    public static string? TryLoadFaceRepliesJson(
        string accountUid,
        string sessionId,
        bool isGroup,
        string fingerPrint)
    {
        // Null means no key, blank input, no stored value, or a failure. Callers cannot tell these
        // apart.
        if (!DatabaseKeyManager.IsInitialized ||
            string.IsNullOrWhiteSpace(sessionId) ||
            string.IsNullOrWhiteSpace(fingerPrint))
        {
            return null;
        }

        try
        {
            using var ctx = LocalDbContext.Open(accountUid);
            return isGroup
                ? ChatMessageRepository.LoadGroupFaceRepliesJson(
                    ctx.Connection,
                    accountUid,
                    sessionId,
                    fingerPrint)
                : ChatMessageRepository.LoadFriendFaceRepliesJson(
                    ctx.Connection,
                    accountUid,
                    sessionId,
                    fingerPrint);
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic($"face reply load failed: {ex.Message}");
            return null;
        }
    }

    public static bool FriendMessageExists(string accountUid, string peerUid, string fingerPrint)
    {
        if (!DatabaseKeyManager.IsInitialized)
        {
            return false;
        }

        // Exceptions are swallowed without logging and read as "not present".
        try
        {
            using var ctx = LocalDbContext.Open(accountUid);
            return ChatMessageRepository.FriendMessageExists(ctx.Connection, accountUid, peerUid, fingerPrint);
        }
        catch
        {
            return false;
        }
    }

    public static bool GroupMessageExists(string accountUid, string groupId, string fingerPrint)
    {
        if (!DatabaseKeyManager.IsInitialized)
        {
            return false;
        }

        // Same as `FriendMessageExists`: any failure reports the message as absent, without a log
        // entry.
        try
        {
            using var ctx = LocalDbContext.Open(accountUid);
            return ChatMessageRepository.GroupMessageExists(ctx.Connection, accountUid, groupId, fingerPrint);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The key joins the alarm type and data id with a newline. For example, 5 and "g1" give
    /// "5\ng1". There is no account uid in it, which is why key initialization clears the cache.
    /// </summary>
    private static string EditDraftPresenceKey(int alarmType, string dataId) =>
        alarmType.ToString() + "\n" + dataId;

    /// <summary>
    /// 热路径门控：该会话未被标记为「DB 确认无草稿」时返回 true，表示需要读盘；
    /// 返回 false 时调用方可直接视为无草稿。纯内存查询，不访问 DB。
    /// </summary>
    public static bool MayHaveEditDraft(int alarmType, string dataId)
    {
        // A blank id answers "no draft" without a lookup, matching the load and save methods,
        // which ignore blank ids.
        if (string.IsNullOrWhiteSpace(dataId))
        {
            return false;
        }

        // True unless a load or clear has recorded this conversation as draft-free. Callers must
        // still load to learn whether a draft actually exists.
        return !EditDraftKnownAbsent.ContainsKey(EditDraftPresenceKey(alarmType, dataId));
    }

    /// <summary>
    /// 清空「已确认无草稿」缓存（初始化数据库密钥时调用，避免沿用旧账号的判断）。
    /// </summary>
    public static void ClearEditDraftPresenceCache()
    {
        // Also called from `InitializeDatabaseKey` before the key changes.
        EditDraftKnownAbsent.Clear();
    }

    /// <summary>
    /// 保存会话输入草稿，并清除该会话的「无草稿」标记。
    /// </summary>
    public static void TrySaveEditDraft(
        int alarmType,
        string dataId,
        ChatEditDraftRecord draft)
    {
        if (!DatabaseKeyManager.IsInitialized || string.IsNullOrWhiteSpace(dataId))
        {
            return;
        }

        var accountUid = MobileTcpDebugLoginSettings.LoginUserId;
        try
        {
            using var ctx = LocalDbContext.Open(accountUid);
            // The absence mark is removed only after the save succeeds. If the save throws, the
            // mark stays and `MayHaveEditDraft` keeps reporting no draft.
            ConversationRepository.SaveEditDraft(ctx.Connection, accountUid, alarmType, dataId, draft);
            var key = EditDraftPresenceKey(alarmType, dataId);
            EditDraftKnownAbsent.TryRemove(key, out _);
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic($"save edit draft failed: {ex.Message}");
        }
    }

    /// <summary>
    /// 读取会话输入草稿；无草稿时标记该会话为「DB 确认无草稿」。
    /// </summary>
    public static ChatEditDraftRecord? TryLoadEditDraft(
        int alarmType,
        string dataId)
    {
        if (!DatabaseKeyManager.IsInitialized || string.IsNullOrWhiteSpace(dataId))
        {
            return null;
        }

        var accountUid = MobileTcpDebugLoginSettings.LoginUserId;
        // The key is built before the try so both outcomes below update the same cache entry.
        var key = EditDraftPresenceKey(alarmType, dataId);
        try
        {
            using var ctx = LocalDbContext.Open(accountUid);
            var record = ConversationRepository.LoadEditDraft(ctx.Connection, accountUid, alarmType, dataId);
            // A null row records the conversation as draft-free, and a found row removes any such
            // mark, so the cache follows the last successful read.
            if (record is null)
            {
                EditDraftKnownAbsent[key] = 1;
            }
            else
            {
                EditDraftKnownAbsent.TryRemove(key, out _);
            }

            return record;
        }
        catch (Exception ex)
        {
            // On failure the cache is left as it was, so an earlier mark neither appears nor
            // disappears because of an error.
            MobileTcpDebugLoginService.LogStatic($"load edit draft failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// 删除会话草稿行，并标记该会话为「DB 确认无草稿」。
    /// </summary>
    public static void TryClearEditDraft(int alarmType, string dataId)
    {
        if (!DatabaseKeyManager.IsInitialized || string.IsNullOrWhiteSpace(dataId))
        {
            return;
        }

        var accountUid = MobileTcpDebugLoginSettings.LoginUserId;
        try
        {
            using var ctx = LocalDbContext.Open(accountUid);
            ConversationRepository.ClearEditDraft(ctx.Connection, accountUid, alarmType, dataId);
            var key = EditDraftPresenceKey(alarmType, dataId);
            // The mark is set only after the row is deleted, so the cache never claims absence
            // while a draft row may remain.
            EditDraftKnownAbsent[key] = 1;
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic($"clear edit draft failed: {ex.Message}");
        }
    }

    /// <summary>
    /// 附件命令面板的临时输入草稿（文本 + 图片路径），与会话输入草稿分开存储。
    /// </summary>
    public static void TrySaveComposeDraft(
        int alarmType,
        string dataId,
        string? draftContent,
        IEnumerable<string>? imagePaths = null)
    {
        if (!DatabaseKeyManager.IsInitialized || string.IsNullOrWhiteSpace(dataId))
        {
            return;
        }

        var accountUid = MobileTcpDebugLoginSettings.LoginUserId;
        try
        {
            using var ctx = LocalDbContext.Open(accountUid);
            // Compose drafts are stored apart from edit drafts and never touch the draft-absence
            // cache. `draftContent` and `imagePaths` may be null and are passed through.
            ConversationRepository.UpsertComposeDraft(
                ctx.Connection,
                accountUid,
                alarmType,
                dataId,
                draftContent,
                imagePaths);
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic($"save compose draft failed: {ex.Message}");
        }
    }

    public static ChatComposeDraftRecord? TryLoadComposeDraft(int alarmType, string dataId)
    {
        if (!DatabaseKeyManager.IsInitialized || string.IsNullOrWhiteSpace(dataId))
        {
            return null;
        }

        var accountUid = MobileTcpDebugLoginSettings.LoginUserId;
        try
        {
            using var ctx = LocalDbContext.Open(accountUid);
            // Null stands for both "no compose draft" and a failed read.
            return ConversationRepository.GetComposeDraft(ctx.Connection, accountUid, alarmType, dataId);
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic($"load compose draft failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// 编辑成功后按被编辑消息的 fingerPrint 联动更新会话预览。
    /// </summary>
    public static void TryUpdateConversationPreviewForEdit(
        int alarmType,
        string dataId,
        string fingerPrint,
        string previewContent,
        bool isGroup)
    {
        if (!DatabaseKeyManager.IsInitialized || string.IsNullOrWhiteSpace(dataId))
        {
            return;
        }

        var accountUid = MobileTcpDebugLoginSettings.LoginUserId;
        try
        {
            using var ctx = LocalDbContext.Open(accountUid);
            // The preview is updated by matching the edited message's fingerprint, so editing an
            // older message can leave the preview as it is.
            ConversationRepository.UpdatePreviewForEditedMessage(
                ctx.Connection,
                accountUid,
                alarmType,
                dataId,
                fingerPrint,
                previewContent);
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic($"update edit preview failed: {ex.Message}");
        }
    }

    private static void TryPersistFriendMessage(FriendChatMessageRecord record)
    {
        // The shared insert path for the simple persist methods. A missing key returns silently,
        // and all errors are logged, never thrown.
        if (!DatabaseKeyManager.IsInitialized)
        {
            return;
        }

        try
        {
            using var ctx = LocalDbContext.Open(record.AccountUid);
            ChatMessageRepository.InsertFriendMessage(ctx.Connection, record);
            // The return value of `NotifyMessagePersisted` is ignored here, unlike in the inbound
            // bundle, which builds a replay list from it.
            ChatMessageFaceReplyHelper.NotifyMessagePersisted(
                record.AccountUid,
                record.PeerUid,
                isGroup: false,
                record.FingerPrint);
            MobileTcpDebugLoginService.LogStatic($"local chat msg saved peer={record.PeerUid}, fp={record.FingerPrint}");
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic($"local chat msg persist failed: {ex.Message}");
        }
    }

    private static void TryPersistGroupMessage(GroupChatMessageRecord record)
    {
        if (!DatabaseKeyManager.IsInitialized)
        {
            return;
        }

        try
        {
            using var ctx = LocalDbContext.Open(record.AccountUid);
            ChatMessageRepository.InsertGroupMessage(ctx.Connection, record);
            // Presence is notified by the protocol fingerprint when there is one, else by the
            // parent fingerprint, as in the group bundle.
            ChatMessageFaceReplyHelper.NotifyMessagePersisted(
                record.AccountUid,
                record.GroupId,
                isGroup: true,
                string.IsNullOrWhiteSpace(record.ProtocolFingerPrint)
                    ? record.FingerPrint
                    : record.ProtocolFingerPrint);
            // The parent fingerprint is notified again only when it is non-blank and differs
            // ordinally from the protocol one. Outgoing rows set both the same, so they are
            // notified once.
            if (!string.IsNullOrWhiteSpace(record.FingerPrint)
                && !string.Equals(
                    record.FingerPrint,
                    record.ProtocolFingerPrint,
                    StringComparison.Ordinal))
            {
                ChatMessageFaceReplyHelper.NotifyMessagePersisted(
                    record.AccountUid,
                    record.GroupId,
                    isGroup: true,
                    record.FingerPrint);
            }

            MobileTcpDebugLoginService.LogStatic($"local group msg saved gid={record.GroupId}, fp={record.FingerPrint}");
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic($"local group msg persist failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Holds conversations confirmed draft-free. Only the keys matter, and the byte value is always
    /// 1. It is a concurrent dictionary so the load, save and clear paths can update it without a
    /// lock, and the ordinal comparer makes keys match exactly.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> EditDraftKnownAbsent =
        new ConcurrentDictionary<string, byte>(StringComparer.Ordinal);
}
