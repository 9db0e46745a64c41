/*
 * Runs the friend-request lifecycle over the IM session: it sends requests, pulls pending requests
 * over HTTP, takes in server pushes, and accepts or rejects requests. Both outgoing paths follow
 * the same steps. Each checks login and connection and serializes a command body into a
 * needResponse packet with a fresh fingerprint. It registers that fingerprint before sending,
 * removes it if the send throws, and passes the packet to QosSendService only after the send
 * succeeds. Incoming handlers return false for packets whose Type or Typeu they do not own. Local
 * writes happen only when DatabaseKeyManager is initialized, and each path that changes requests
 * raises RequestsChanged through NotifyChanged.
 */
using System.Text.Json.Nodes;
using PigeonChat.Infrastructure;
using PigeonChat.LocalDb;
using PigeonChat.MobileTcp.Models;
using PigeonChat.Utils;
using PigeonChat.Localization;

namespace PigeonChat.MobileTcp;

/// <summary>好友申请：发送 / 拉取 / 处理，发送失败与实时申请推送。</summary>
public static class ImFriendRequestService
{
    /// <summary>
    /// Raised through NotifyChanged after an offline sync, a realtime request, an MT10 friend-added
    /// notice, or an accept or reject. Handler exceptions are caught and logged.
    /// </summary>
    public static event Action? RequestsChanged;

    /// <summary>好友申请发送失败（参数为错误信息）。</summary>
    public static event Action<string>? SendErrorReceived;

    /// <summary>收到一条实时好友申请（参数为申请人昵称）。</summary>
    public static event Action<string>? RealtimeRequestReceived;

    /// <summary>
    /// Returns false only for a blank uid. Self-adds, existing friends and an offline session throw
    /// InvalidOperationException with localized text. A true result means the packet was written to
    /// the socket, not that the server accepted it; server-side failures arrive later as MT06
    /// through TryHandleSendError.
    /// </summary>
    public static async Task<bool> SendRequestAsync(string friendUserUid, string? verificationMessage = null, CancellationToken cancellationToken = default)
    {
        var peerUid = friendUserUid?.Trim() ?? "";
        if (string.IsNullOrEmpty(peerUid))
            return false;

        var accountUid = MobileTcpDebugLoginSettings.LoginUserId;
        // The comparison ignores case, so "ABC" and "abc" both count as the logged-in account.
        if (string.Equals(peerUid, accountUid, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(L10n.S("TcpErr_CannotAddSelf"));
        // Uses local relation state, so a friend not yet stored locally passes this check.
        if (PeerRelationHelper.IsFriend(peerUid))
            throw new InvalidOperationException(L10n.S("TcpErr_AlreadyFriendNoNeed"));

        var session = MobileTcpDebugLoginService.Instance;
        if (!session.IsLoggedIn || session.Client is not { IsConnected: true })
            throw new InvalidOperationException(L10n.S("TcpErr_ImOffline"));

        var bodyJson = AppJson.Serialize(new CmdBody4AddFriendRequest
        {
            LocalUserUid = accountUid,
            FriendUserUid = peerUid,
            Desc = verificationMessage
        });
        var fingerPrint = Protocal.GenFingerPrint();
        var protocal = ProtocalFactory.CreateCommonData(
            bodyJson,
            accountUid,
            MobileTcpConst.ServerUserId,
            needResponse: true,
            fingerPrint: fingerPrint,
            typeu: UserProtocalsType.Mt05OfAddFriendRequestAToServer);
        // The fingerprint is registered before the await, so the session already knows it as
        // outgoing while the send is in flight. If SendAsync throws, it is removed and the
        // exception propagates, and no QoS entry is created.
        session.RegisterOutgoingFingerprint(fingerPrint);
        try
        {
            await session.Client!.SendAsync(protocal, cancellationToken);
        }
        catch
        {
            session.RemoveOutgoingFingerprint(fingerPrint);
            throw;
        }
        // Reached only after a successful send, so QoS tracking never holds a packet that failed
        // to leave.
        QosSendService.Instance.Put(protocal);
        MobileTcpDebugLoginService.LogStatic($"sent add-friend request to={peerUid}, fp={fingerPrint}, desc={verificationMessage ?? ""}");
        return true;
    }

    /// <summary>好友申请发送失败。</summary>
    public static bool TryHandleSendError(Protocal protocal)
    {
        // Returns false for anything other than a Type 2 MT06 packet with content, so the caller
        // can try other handlers.
        if (protocal.Type != 2 || protocal.Typeu != UserProtocalsType.Mt06OfAddFriendRequestResponseForErrorServerToA
            || string.IsNullOrWhiteSpace(protocal.DataContent))
            return false;

        // The content may be JSON with an errorMessage field or plain text. {"errorMessage":"x"}
        // yields "x". Plain "busy" fails to parse and stays "busy", as does JSON with a blank
        // errorMessage.
        var message = protocal.DataContent;
        try
        {
            var node = AppJson.ParseObject(protocal.DataContent);
            var err = node.GetString("errorMessage");
            if (!string.IsNullOrWhiteSpace(err))
                message = err;
        }
        catch
        {
            // raw text error
        }

        MobileTcpDebugLoginService.LogStatic($"add-friend request error: {message}");
        // A failing subscriber is only logged, and the packet still counts as handled.
        try
        {
            SendErrorReceived?.Invoke(message);
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic("add-friend error handler failed: " + ex.Message);
        }
        return true;
    }

    /// <summary>拉取并落盘未处理好友申请列表。</summary>
    public static async Task<IReadOnlyList<ImRosterElement>> SyncOfflineRequestsAsync(
        string accountUid,
        string token,
        CancellationToken cancellationToken = default)
    {
        MobileTcpDebugLoginService.LogStatic("friend-requests http begin.");
        var payload = new JsonObject
        {
            ["uid"] = accountUid,
            ["osType"] = MobileTcpConst.PcDeviceType.ToString()
        };
        // Null rows and rows without a UserId are dropped before storage and before being
        // returned.
        var rows = await ImHttpApi.PostReadServerAsync<ImRosterElement>(
            4, 9, payload.ToJsonString(), token, cancellationToken);
        rows = rows.Where(item => item is not null
                                    && !string.IsNullOrWhiteSpace(item.UserId)).ToList();
        MobileTcpDebugLoginService.LogStatic(
            $"friend-requests http end count={rows.Count}.");

        // Without an initialized database the rows are still returned and RequestsChanged still
        // fires, but nothing is stored and the reminder conversation is not touched.
        if (DatabaseKeyManager.IsInitialized)
        {
            using var db = LocalDbContext.Open(accountUid);
            FriendRequestRepository.UpsertAllPending(db.Connection, accountUid, rows);
            SyncConfirmReminderAlarm(db.Connection, accountUid);
        }

        MobileTcpDebugLoginService.LogStatic($"friend requests synced count={rows.Count}.");
        NotifyChanged();
        return rows;
    }

    /// <summary>服务端推送的实时好友申请。</summary>
    public static bool TryHandleRealtimeRequest(Protocal protocal)
    {
        if (protocal.Type != 2 || protocal.Typeu != UserProtocalsType.Mt07OfAddFriendRequestInfoServerToB
            || string.IsNullOrWhiteSpace(protocal.DataContent))
            return false;

        ImRosterElement? row;
        // Unparseable content returns false, so the packet stays unclaimed.
        try
        {
            row = AppJson.Deserialize<ImRosterElement>(protocal.DataContent);
        }
        catch
        {
            return false;
        }

        if (row is null || string.IsNullOrWhiteSpace(row.UserId))
            return false;

        var accountUid = MobileTcpDebugLoginSettings.LoginUserId;
        // The packet is claimed, but without a database nothing is stored, logged or raised, not
        // even RequestsChanged.
        if (!DatabaseKeyManager.IsInitialized)
            return true;

        using var db = LocalDbContext.Open(accountUid);
        FriendRequestRepository.UpsertPending(db.Connection, accountUid, row);
        // Sets the reminder conversation from this one push with unreadCount 1, rather than
        // recounting through SyncConfirmReminderAlarm as the other paths do.
        ConversationRepository.UpsertAddFriendRequestAlarm(
            db.Connection,
            accountUid,
            row.DisplayName,
            row.RequestTimestampMs,
            unreadCount: 1,
            fromServer: true);

        MobileTcpDebugLoginService.LogStatic(
            $"friend request received from={row.UserId}, msgLen={row.RequestMessage?.Length ?? 0}");
        try
        {
            // Passes the requester's DisplayName; a subscriber exception is logged and does not
            // stop NotifyChanged.
            RealtimeRequestReceived?.Invoke(row.DisplayName);
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic("friend request notify handler failed: " + ex.Message);
        }
        NotifyChanged();
        return true;
    }

    /// <summary>MT10 好友关系生效时，聊天框展示的系统提示。</summary>
    public static string FriendAddedSystemText => L10n.S("TcpSys_NowFriends");

    /// <summary>MT10 好友关系生效通知（对端同意好友申请）。</summary>
    public static bool IsFriendAddedNotification(Protocal protocal)
        => protocal.Type == 2
           && protocal.Typeu == UserProtocalsType.Mt10OfProcessAddFriendReqFriendInfoServerToClient;

    /// <summary>解析 MT10，写入好友表并产出「现在你们可以聊天啦」系统消息（类型 90）。</summary>
    public static bool TryHandleFriendAdded(Protocal protocal, out ImIncomingFriendMessage? systemMessage)
    {
        systemMessage = null;
        // Once Type and Typeu match, the method returns true even when parsing fails or user_uid
        // is missing. In those cases systemMessage stays null, so callers must check it rather
        // than rely on the return value.
        if (!IsFriendAddedNotification(protocal) || string.IsNullOrWhiteSpace(protocal.DataContent))
            return false;

        ImRosterFriend? friend;
        try
        {
            friend = AppJson.Deserialize<ImRosterFriend>(protocal.DataContent);
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic($"MT10 parse failed: {ex.Message}");
            return true;
        }

        if (friend is null || string.IsNullOrWhiteSpace(friend.UserId))
        {
            MobileTcpDebugLoginService.LogStatic("MT10 friend payload missing user_uid.");
            return true;
        }

        // Forced to 1 so the stored row counts as a friend whatever the payload said.
        friend.IsFriend = 1;
        var peerUid = friend.UserId.Trim();
        var accountUid = MobileTcpDebugLoginSettings.LoginUserId;
        var peerName = friend.DisplayName;
        if (string.IsNullOrWhiteSpace(peerName))
            peerName = peerUid;

        var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Gives the system message a fingerprint derived from the packet. Protocol fingerprint
        // "abc" gives "local-friend-added-abc". With none, peer "u1" gives
        // "local-friend-added-u1-" followed by nowMs.
        var fingerPrint = string.IsNullOrWhiteSpace(protocal.FingerPrint)
            ? $"local-friend-added-{peerUid}-{nowMs}"
            : $"local-friend-added-{protocal.FingerPrint}";

        // Clears guest state for the peer even when there is no database.
        GuestChatSessionTracker.Clear(peerUid);

        if (DatabaseKeyManager.IsInitialized)
        {
            // Database failures are only logged, so the chat still gets its system message.
            try
            {
                using var db = LocalDbContext.Open(accountUid);
                FriendRepository.UpsertFriend(db.Connection, accountUid, friend);
                // Status 1 is the same value AcceptAsync writes, which takes the row out of the
                // status-0 pending set counted by SyncConfirmReminderAlarm.
                FriendRequestRepository.UpdateStatus(db.Connection, accountUid, peerUid, 1, null);
                // The guest conversation becomes a friend conversation with no unread count, and
                // its preview is the now-friends text.
                ConversationRepository.PromoteGuestChatToFriend(db.Connection, accountUid, new ConversationAlarmRecord
                {
                    AlarmType = MobileTcpConst.AlarmTypeFriendChat,
                    DataId = peerUid,
                    Title = peerName,
                    PreviewContent = FriendAddedSystemText,
                    DateMs = nowMs,
                    UnreadCount = 0,
                    FingerPrint = fingerPrint,
                    AvatarFileName = friend.AvatarFileName
                });
                SyncConfirmReminderAlarm(db.Connection, accountUid);
            }
            catch (Exception ex)
            {
                MobileTcpDebugLoginService.LogStatic($"MT10 local promote failed: {ex.Message}");
            }
        }

        // Built in every path that passes the user_uid check, whether or not the local writes
        // succeeded.
        systemMessage = new ImIncomingFriendMessage
        {
            FingerPrint = fingerPrint,
            FromUserId = peerUid,
            ToUserId = accountUid,
            PlainText = FriendAddedSystemText,
            MessageType = MobileTcpConst.MsgTypeSystemInfo,
            ServerTimestamp = nowMs,
            IsSelfMultiDeviceSync = false,
            ChatType = MobileTcpConst.ChatTypeFriendInt,
            SenderNickName = friend.Nickname
        };

        MobileTcpDebugLoginService.LogStatic(
            $"friend added MT10 peer={peerUid}, nick={friend.Nickname ?? ""}, promoted guest→friend.");
        NotifyChanged();
        return true;
    }

    /// <summary>同意好友申请（TYPEU=8）。</summary>
    public static Task<bool> AcceptAsync(
        string requesterUid,
        string? localUserNickName = null,
        CancellationToken cancellationToken = default)
        => ProcessViaTcpAsync(requesterUid, UserProtocalsType.Mt08OfProcessAddFriendReqBToServerAgree, localUserNickName, localStatus: 1, cancellationToken);

    /// <summary>拒绝好友申请（TYPEU=9）。</summary>
    public static Task<bool> RejectAsync(
        string requesterUid,
        string? localUserNickName = null,
        CancellationToken cancellationToken = default)
        => ProcessViaTcpAsync(requesterUid, UserProtocalsType.Mt09OfProcessAddFriendReqBToServerReject, localUserNickName, localStatus: 2, cancellationToken);

    /// <summary>
    /// Shared by AcceptAsync (status 1) and RejectAsync (status 2). It sends the matching MT08 or
    /// MT09 packet, then marks the local request without waiting for a server reply.
    /// </summary>
    private static async Task<bool> ProcessViaTcpAsync(
        string requesterUid,
        int typeu,
        string? localUserNickName,
        int localStatus,
        CancellationToken cancellationToken)
    {
        // As in SendRequestAsync, a blank uid returns false and an offline session throws.
        var peerUid = requesterUid?.Trim() ?? "";
        if (string.IsNullOrEmpty(peerUid))
            return false;

        var accountUid = MobileTcpDebugLoginSettings.LoginUserId;
        var session = MobileTcpDebugLoginService.Instance;
        if (!session.IsLoggedIn || session.Client is not { IsConnected: true })
            throw new InvalidOperationException(L10n.S("TcpErr_ImOffline"));

        // Blank nicknames fall back to the account uid for the packet.
        var nick = string.IsNullOrWhiteSpace(localUserNickName)
            ? accountUid
            : localUserNickName.Trim();

        var bodyJson = AppJson.Serialize(new CmdBody4ProcessFriendRequest
        {
            SrcUserUid = peerUid,
            LocalUserUid = accountUid,
            LocalUserNickName = nick
        });
        var fingerPrint = Protocal.GenFingerPrint();
        var protocal = ProtocalFactory.CreateCommonData(
            bodyJson,
            accountUid,
            MobileTcpConst.ServerUserId,
            needResponse: true,
            fingerPrint: fingerPrint,
            typeu: typeu);

        // The register-then-send-then-QoS sequence matches SendRequestAsync; a failed send removes
        // the fingerprint and leaves local status unchanged.
        session.RegisterOutgoingFingerprint(fingerPrint);
        try
        {
            await session.Client!.SendAsync(protocal, cancellationToken);
        }
        catch
        {
            session.RemoveOutgoingFingerprint(fingerPrint);
            throw;
        }
        QosSendService.Instance.Put(protocal);

        MobileTcpDebugLoginService.LogStatic(
            $"sent process-friend-request typeu={typeu} src={peerUid}, fp={fingerPrint}, nick={nick}");

        if (DatabaseKeyManager.IsInitialized)
        {
            using var db = LocalDbContext.Open(accountUid);
            // Moving the row off status 0 drops it from the pending count, so the following
            // reminder sync shrinks or deletes the reminder conversation.
            FriendRequestRepository.UpdateStatus(db.Connection, accountUid, peerUid, localStatus, null);
            SyncConfirmReminderAlarm(db.Connection, accountUid);
        }
        NotifyChanged();
        return true;
    }

    /// <summary>
    /// Rebuilds the add-friend reminder conversation from stored requests with status 0, ordered
    /// newest first. With no pending rows the reminder is deleted. Pending rows at times 100, 300
    /// and 200 give a count of 3 and the nickname and time of the row at 300.
    /// </summary>
    private static void SyncConfirmReminderAlarm(Microsoft.Data.Sqlite.SqliteConnection connection, string accountUid)
    {
        var pending = FriendRequestRepository.LoadAll(connection, accountUid)
            .Where(r => r.Status == 0)
            .OrderByDescending(r => r.RequestTimeMs)
            .ToList();

        if (pending.Count == 0)
        {
            ConversationRepository.DeleteAddFriendRequestAlarm(connection, accountUid);
            return;
        }

        var newest = pending[0];
        ConversationRepository.SyncAddFriendRequestAlarmFromPending(
            connection,
            accountUid,
            pending.Count,
            newest.Nickname,
            newest.RequestTimeMs);
    }

    /// <summary>
    /// Catches subscriber exceptions so a bad handler cannot fail the sync, receive or process call
    /// that raised the event.
    /// </summary>
    private static void NotifyChanged()
    {
        try
        {
            RequestsChanged?.Invoke();
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic("friend request change handler error: " + ex.Message);
        }
    }
}
