/*
 * Handles incoming friend and group IM messages. The public entry points drop messages with a
 * blank sender or group id and queue processing on the host UI dispatcher. Control types such as
 * edit, face reply, deletion or revoke, read, clear and typing each go to one host or service call
 * and return early. Other messages become a Message that is appended to the cached list, then
 * persisted through LocalDbService. After that the fingerprint is marked received, a read receipt
 * is sent if the chat is open, the conversation list is bumped or refreshed, and
 * ImMessagePromptService is notified for messages from others.
 */
using PigeonChat.LocalDb;
using PigeonChat.Models;
using PigeonChat.MobileTcp;
using PigeonChat.Utils;
using PigeonChat.ViewModels;
using System.Collections.Generic;
using PigeonChat.Localization;

namespace PigeonChat.Services;

/// <summary>IM 入站消息协调器：好友/群消息的 UI 追加、持久化与提示。</summary>
public sealed class ImMessageCoordinator
{
    private readonly IImInboundMessageHost _host;
    private readonly ChatSessionViewModel _session;
    private readonly MainShellViewModel _shell;

    public ImMessageCoordinator(IImInboundMessageHost host, ChatSessionViewModel session, MainShellViewModel shell)
    {
        _host = host;
        _session = session;
        _shell = shell;
    }

    public void OnFriendMessageReceived(ImIncomingFriendMessage incoming)
    {
        if (string.IsNullOrWhiteSpace(incoming.FromUserId))
        {
            return;
        }

        _host.UiDispatcher.BeginInvoke(() => ProcessFriendMessage(incoming));
    }

    public void OnGroupMessageReceived(ImIncomingGroupMessage incoming)
    {
        if (string.IsNullOrWhiteSpace(incoming.GroupId))
        {
            return;
        }

        _host.UiDispatcher.BeginInvoke(() => ProcessGroupMessage(incoming));
    }

    private void ProcessFriendMessage(ImIncomingFriendMessage incoming)
    {
        // A message is the user's own if it is a multi-device sync, comes from the local user id,
        // or carries a fingerprint registered as outgoing on this connection. The peer is then the
        // recipient (ToUserId); otherwise it is the sender.
        var isSelfSync = incoming.IsSelfMultiDeviceSync
            || PeerRelationHelper.IsLocalUser(incoming.FromUserId)
            || IsOwnOutgoingMessage(incoming.FingerPrint);
        var peerId = isSelfSync ? incoming.ToUserId : incoming.FromUserId;
        if (string.IsNullOrWhiteSpace(peerId))
        {
            return;
        }

        if (incoming.MessageType == MobileTcpConst.MsgTypeEdit)
        {
            // The block list is checked only for messages from others, so the user's own synced
            // actions still apply.
            if (!isSelfSync && BlockListHelper.IsBlocked(peerId))
            {
                return;
            }

            _host.ProcessIncomingEdit(peerId, false, incoming.PlainText, incoming.FromUserId);
            return;
        }

        if (incoming.MessageType == MobileTcpConst.MsgTypeFaceReply)
        {
            if (!isSelfSync && BlockListHelper.IsBlocked(peerId))
            {
                return;
            }

            _host.ProcessIncomingFaceReply(
                peerId,
                false,
                incoming.PlainText,
                incoming.FromUserId,
                incoming.ServerTimestamp);
            return;
        }

        // All three deletion and revoke types share one handler.
        if (incoming.MessageType is MobileTcpConst.MsgTypeMultiDeletions or MobileTcpConst.MsgTypeMultiDeletion or MobileTcpConst.MsgTypeRevoke)
        {
            if (!isSelfSync && BlockListHelper.IsBlocked(peerId))
            {
                return;
            }

            _host.ProcessIncomingMultiDeletions(peerId, false, incoming.PlainText);
            return;
        }

        // Read receipts are handled without any block-list check.
        if (incoming.MessageType == MobileTcpConst.MsgTypeRead)
        {
            _host.ProcessIncomingFriendReadReceipt(incoming);
            return;
        }

        // A clear also records its fingerprint in HistoryMessageQoSReceiveGuard, as the normal
        // message path does below.
        if (incoming.MessageType == MobileTcpConst.MsgTypeClearMessage)
        {
            _host.ProcessIncomingClearFriendConversation(peerId, incoming.ServerTimestamp);
            if (!string.IsNullOrWhiteSpace(incoming.FingerPrint))
            {
                HistoryMessageQoSReceiveGuard.MarkReceived(incoming.FingerPrint);
            }

            return;
        }

        if (incoming.MessageType == MobileTcpConst.MsgTypeDeleteConversation)
        {
            // Acted on only when the service accepts the payload and yields a non-blank data id.
            if (ImConversationActionService.TryHandleIncoming(
                    incoming.PlainText,
                    incoming.FromUserId,
                    out var dataId,
                    out var alarmType)
                && !string.IsNullOrWhiteSpace(dataId))
            {
                _host.ProcessIncomingDeletedConversation(dataId!, alarmType);
            }

            return;
        }

        if (incoming.MessageType == MobileTcpConst.MsgTypeDeleteFriend)
        {
            if (ImDeleteFriendService.TryHandleIncoming(incoming, out var removedPeerId)
                && !string.IsNullOrWhiteSpace(removedPeerId))
            {
                _host.ProcessIncomingFriendDeleted(removedPeerId!);
            }

            return;
        }

        // This type is rewritten by ImAutoClearService and then continues down the normal path
        // with whatever type the result carries.
        if (incoming.MessageType == MobileTcpConst.MsgTypeAutoClearMessage)
        {
            incoming = ImAutoClearService.ApplyIncomingTy98(incoming);
        }

        // Typing from the user's own devices or from guest-type chats is dropped. Otherwise the
        // peer id serves as both session and sender, with no display name.
        if (incoming.MessageType == MobileTcpConst.MsgTypeTyping)
        {
            if (isSelfSync || incoming.ChatType == MobileTcpConst.ChatTypeGuestInt)
            {
                return;
            }

            if (BlockListHelper.IsBlocked(peerId))
            {
                return;
            }

            _host.ProcessIncomingTyping(peerId, false, peerId, null);
            return;
        }

        if (!isSelfSync && BlockListHelper.IsBlocked(peerId))
        {
            MobileTcpDebugLoginService.LogStatic($"drop inbound from blocked peer={peerId}");
            return;
        }

        // A real message from the peer clears that peer's typing indicator.
        if (!isSelfSync)
        {
            _host.ClearIncomingTypingIfMatch(peerId, false, peerId);
        }

        var cacheKey = ChatSessionViewModel.ResolveMessageCacheKey(peerId);
        var friend = _host.ResolveFriend(cacheKey, peerId);
        var selfDisplayName = _host.SelfDisplayName;
        // On a self sync the list entry shows the user's own name. persistDisplayName always
        // resolves the peer's name and ignores the nickname then, so the stored title names the
        // peer.
        var displayName = isSelfSync
            ? selfDisplayName
            : ResolvePeerDisplayName(peerId, incoming.SenderNickName, friend?.Name);
        var persistDisplayName = ResolvePeerDisplayName(
            peerId,
            isSelfSync ? null : incoming.SenderNickName,
            friend?.Name);

        // Guest-type chats mark the peer in GuestChatSessionTracker.
        if (incoming.ChatType == MobileTcpConst.ChatTypeGuestInt)
        {
            GuestChatSessionTracker.Mark(peerId);
        }

        _host.EnsureFriendMessagesLoaded(peerId, out var list);

        // SendTime is the local clock now. DateMs is the server timestamp candidate, made
        // monotonic per login user and peer.
        var shortTime = DateTime.Now.ToString("HH:mm");
        var msgTimestampMs = ChatMessageDateOrder.EnsureMonotonicForPeer(
            MobileTcpDebugLoginSettings.LoginUserId,
            peerId,
            ChatMessageDateOrder.ResolveIncomingCandidate(incoming.ServerTimestamp));
        var msg = new Message
        {
            Username = displayName,
            Type = isSelfSync ? 0 : 1,
            SendTime = shortTime,
            DateMs = msgTimestampMs,
            ExpireTime = ImAutoClearService.ResolveExpireTime(incoming.ValidTime, peerId, msgTimestampMs, false),
        };
        if (isSelfSync)
        {
            msg.UserAvatar = _host.SelfAvatar;
        }
        else
        {
            ImAvatarUiHelper.AssignUserAvatar(
                msg,
                peerId,
                _host.ResolveFriendAvatarFileName(peerId),
                displayName,
                _host.UiDispatcher);
        }

        // Payload, metadata (BeReceived, NotRead), quote and forward data are all set before the
        // message is appended.
        ChatMessageUiHelper.ApplyPayload(msg, incoming.MessageType, incoming.PlainText, false);
        ChatMessageMetadataHelper.Apply(
            msg,
            incoming.MessageType,
            incoming.FingerPrint,
            incoming.FromUserId,
            ChatMessageSendStatus.BeReceived,
            ChatMessageReadStatus.NotRead);
        ChatMessageQuoteUiHelper.Apply(msg, incoming.QuoteMeta);
        ChatMessageForwardUiHelper.Apply(msg, incoming.ForwardMeta);
        _host.AppendIncomingMessage(list, msg);

        // A new message from the peer marks own outgoing messages to that peer as read, in the
        // database and in the loaded view. It uses the message time, or the current UTC
        // milliseconds when that time is not positive.
        if (!isSelfSync
            && incoming.MessageType != MobileTcpConst.MsgTypeRead
            && incoming.MessageType != MobileTcpConst.MsgTypeTyping)
        {
            var friendReadMs = msgTimestampMs > 0 ? msgTimestampMs : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            LocalDbService.TryMarkFriendOutgoingRead(peerId, friendReadMs);
            _session.ApplyReadReceiptToMessages(peerId, false, friendReadMs);
        }

        var isCurrentChat = _host.IsCurrentSingleChat(peerId);
        // True only for a guest-type message from someone else that carries a non-blank sender
        // nickname.
        var hasNickname = !isSelfSync && incoming.ChatType == MobileTcpConst.ChatTypeGuestInt && !string.IsNullOrWhiteSpace(incoming.SenderNickName);

        // The unread flag is true only when the message is from someone else and the chat is not
        // open.
        var persistResult = LocalDbService.TryPersistInboundFriendMessageBundle(
            incoming, displayName, persistDisplayName, msgTimestampMs, isCurrentChat, !isSelfSync && !isCurrentChat, hasNickname);
        // The fingerprint is marked received whether or not persistence succeeded.
        if (!string.IsNullOrWhiteSpace(incoming.FingerPrint))
        {
            HistoryMessageQoSReceiveGuard.MarkReceived(incoming.FingerPrint);
        }
        if (isCurrentChat)
        {
            _host.SendReadReceipt(peerId, true, list);
        }
        // On success the list row is bumped with the persisted title, preview, time and unread
        // count, and face replies replayed during persistence are redrawn. On failure the whole
        // list is refreshed, keeping the peer selected if it is the open chat.
        if (persistResult.Succeeded)
        {
            _host.BumpInboundConversationList(
                persistResult.DataId,
                persistResult.AlarmType,
                persistResult.Title,
                persistResult.PreviewContent,
                persistResult.AlarmDateMs,
                persistResult.UnreadCount,
                isCurrentChat,
                false);
            TryRefreshFaceRepliesUiAfterPendingReplay(isCurrentChat, peerId, false, persistResult.ReplayedFaceReplyFingerPrints);
        }
        else
        {
            _host.RefreshConversationList(isCurrentChat ? peerId : null);
        }
        if (isCurrentChat)
        {
            _host.ScrollToEnd();
        }

        // Only messages from others are passed on; the prompt service makes its own skip
        // decisions.
        if (!isSelfSync)
        {
            ImMessagePromptService.NotifyIncoming(
                peerId,
                persistDisplayName,
                ImMessagePreviewHelper.BuildPreview(incoming.PlainText, incoming.MessageType),
                isCurrentChat,
                false,
                _host.UiDispatcher);
        }
    }

    /// <summary>
    /// True when the name equals the localized user-id format for this peer or starts with one of
    /// two placeholder prefixes. The English prefix is matched case-insensitively.
    /// </summary>
    private static bool IsSyntheticUserLabel(string friendName, string peerId)
    {
        var name = friendName.Trim();
        if (string.Equals(name, L10n.F("Main_UserIdFormat", peerId), StringComparison.Ordinal))
        {
            return true;
        }

        return name.StartsWith("用户 ", StringComparison.Ordinal)
               || name.StartsWith("User ", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 解析对方显示名：发送方昵称优先，其次好友名称，再查本地好友库，最后回退为用户 ID 格式。
    /// </summary>
    private static string ResolvePeerDisplayName(string peerId, string? senderNickName, string? friendName)
    {
        // Example: peer "123" sends nickname "123" and the friend name is "User 123". The first
        // two checks skip, and the third check returns "123" before the database is queried.
        if (!string.IsNullOrWhiteSpace(senderNickName)
            && !string.Equals(senderNickName.Trim(), peerId, StringComparison.Ordinal))
        {
            return senderNickName.Trim();
        }

        if (!string.IsNullOrWhiteSpace(friendName)
            && !IsSyntheticUserLabel(friendName, peerId)
            && !string.Equals(friendName.Trim(), peerId, StringComparison.Ordinal))
        {
            return friendName;
        }

        if (!string.IsNullOrWhiteSpace(senderNickName))
        {
            return senderNickName.Trim();
        }

        // A local DB context is opened and disposed on each call, and only after the earlier
        // sources gave nothing usable.
        if (DatabaseKeyManager.IsInitialized)
        {
            try
            {
                using var ctx = LocalDbContext.Open(MobileTcpDebugLoginSettings.LoginUserId);
                if (FriendRepository.TryGetDisplayInfo(
                        ctx.Connection,
                        MobileTcpDebugLoginSettings.LoginUserId,
                        peerId,
                        out var name,
                        out _)
                    && !string.IsNullOrWhiteSpace(name)
                    && !string.Equals(name.Trim(), peerId, StringComparison.Ordinal))
                {
                    return name;
                }
            }
            catch
            {
                // 入库标题回退，不阻断拉取
            }
        }

        if (!string.IsNullOrWhiteSpace(friendName))
        {
            return friendName;
        }

        return L10n.F("Main_UserIdFormat", peerId);
    }

    /// <summary>
    /// Group messages have no block-list check. Typing uses the sender's id and display name.
    /// </summary>
    private void ProcessGroupMessage(ImIncomingGroupMessage incoming)
    {
        if (incoming.MessageType == MobileTcpConst.MsgTypeEdit)
        {
            _host.ProcessIncomingEdit(
                incoming.GroupId,
                true,
                incoming.PlainText,
                incoming.SenderDisplayName);
            return;
        }

        if (incoming.MessageType == MobileTcpConst.MsgTypeFaceReply)
        {
            _host.ProcessIncomingFaceReply(
                incoming.GroupId,
                true,
                incoming.PlainText,
                incoming.FromUserId,
                incoming.ServerTimestamp);
            return;
        }

        if (incoming.MessageType is MobileTcpConst.MsgTypeMultiDeletions or MobileTcpConst.MsgTypeMultiDeletion or MobileTcpConst.MsgTypeRevoke)
        {
            _host.ProcessIncomingMultiDeletions(incoming.GroupId, true, incoming.PlainText);
            return;
        }

        if (incoming.MessageType == MobileTcpConst.MsgTypeRead)
        {
            _host.ProcessIncomingGroupReadReceipt(incoming);
            return;
        }

        if (incoming.MessageType == MobileTcpConst.MsgTypeClearMessage)
        {
            _host.ProcessIncomingClearGroupConversation(incoming.GroupId, incoming.ServerTimestamp);
            if (!string.IsNullOrWhiteSpace(incoming.FingerPrint))
            {
                HistoryMessageQoSReceiveGuard.MarkReceived(incoming.FingerPrint);
            }

            return;
        }

        if (incoming.MessageType == MobileTcpConst.MsgTypeTyping)
        {
            if (incoming.IsSelfMultiDeviceSync)
            {
                return;
            }

            _host.ProcessIncomingTyping(
                incoming.GroupId,
                true,
                incoming.FromUserId,
                incoming.SenderDisplayName);
            return;
        }

        if (!incoming.IsSelfMultiDeviceSync)
        {
            _host.ClearIncomingTypingIfMatch(incoming.GroupId, true, incoming.FromUserId);
        }

        // The group id itself is the message cache key.
        var groupCacheKey = incoming.GroupId;

        _host.EnsureGroupMessagesLoaded(groupCacheKey, out var groupList);

        var isSelfMessage = incoming.IsSelfMultiDeviceSync
            || PeerRelationHelper.IsLocalUser(incoming.FromUserId)
            || IsOwnOutgoingMessage(incoming.FingerPrint, incoming.ParentFingerPrint);
        var groupTimestampMs = ChatMessageDateOrder.EnsureMonotonicForGroup(
            MobileTcpDebugLoginSettings.LoginUserId,
            groupCacheKey,
            ChatMessageDateOrder.ResolveIncomingCandidate(incoming.ServerTimestamp));
        // Unlike the friend path, the time text is formatted by the host from the monotonic
        // timestamp.
        var shortTime = _host.FormatImMessageTime(groupTimestampMs);
        var msg = new Message
        {
            Username = isSelfMessage ? _host.SelfDisplayName : incoming.SenderDisplayName,
            Type = isSelfMessage ? 0 : 1,
            SendTime = shortTime,
            DateMs = groupTimestampMs,
            ExpireTime = ImAutoClearService.ResolveExpireTime(incoming.ValidTime, groupCacheKey, groupTimestampMs, true),
            UsesGroupLayout = !isSelfMessage,
        };
        if (isSelfMessage)
        {
            msg.UserAvatar = _host.SelfAvatar;
        }
        else
        {
            ImAvatarUiHelper.AssignUserAvatar(
                msg,
                incoming.FromUserId,
                _host.ResolveFriendAvatarFileName(incoming.FromUserId),
                incoming.SenderDisplayName,
                _host.UiDispatcher);
        }

        ChatMessageUiHelper.ApplyPayload(msg, incoming.MessageType, incoming.PlainText, false);
        // Metadata gets ProtocolFingerPrint, while the received guard below records FingerPrint;
        // these are separate fields.
        ChatMessageMetadataHelper.Apply(
            msg,
            incoming.MessageType,
            incoming.ProtocolFingerPrint,
            incoming.FromUserId,
            ChatMessageSendStatus.BeReceived,
            ChatMessageReadStatus.NotRead);
        msg.ParentFingerPrint = incoming.ParentFingerPrint;
        ChatMessageQuoteUiHelper.Apply(msg, incoming.QuoteMeta);
        ChatMessageForwardUiHelper.Apply(msg, incoming.ForwardMeta);
        _host.AppendIncomingMessage(groupList, msg);

        var isGroupCurrent = _host.IsCurrentGroupChat(groupCacheKey);
        // Persistence is given the self flag and the localized "Me" label.
        var groupPersistResult = LocalDbService.TryPersistInboundGroupMessageBundle(
            incoming, groupTimestampMs, isGroupCurrent, !isSelfMessage && !isGroupCurrent, isSelfMessage,
            L10n.S("Main_Me"));
        if (!string.IsNullOrWhiteSpace(incoming.FingerPrint))
        {
            HistoryMessageQoSReceiveGuard.MarkReceived(incoming.FingerPrint);
        }
        if (isGroupCurrent)
        {
            _host.SendReadReceipt(groupCacheKey, false, groupList);
        }
        if (groupPersistResult.Succeeded)
        {
            // Group bumps pass IsAtMe from the persisted result; the friend path always passes
            // false.
            _host.BumpInboundConversationList(
                groupPersistResult.DataId,
                groupPersistResult.AlarmType,
                groupPersistResult.Title,
                groupPersistResult.PreviewContent,
                groupPersistResult.AlarmDateMs,
                groupPersistResult.UnreadCount,
                isGroupCurrent,
                groupPersistResult.IsAtMe);
            TryRefreshFaceRepliesUiAfterPendingReplay(isGroupCurrent, groupCacheKey, true, groupPersistResult.ReplayedFaceReplyFingerPrints);
        }
        else
        {
            _host.RefreshConversationList(isGroupCurrent ? groupCacheKey : null);
        }
        if (isGroupCurrent)
        {
            _host.ScrollToEnd();
        }

        if (!isSelfMessage)
        {
            // The title and preview come from the persisted result; if persistence failed, the
            // group id and a freshly built preview are used.
            ImMessagePromptService.NotifyIncoming(
                groupCacheKey,
                groupPersistResult.Succeeded ? groupPersistResult.Title : groupCacheKey,
                groupPersistResult.Succeeded ? groupPersistResult.PreviewContent : ImMessagePreviewHelper.BuildPreview(incoming.PlainText, incoming.MessageType),
                isGroupCurrent,
                false,
                _host.UiDispatcher);
        }
    }

    private void TryRefreshFaceRepliesUiAfterPendingReplay(
        bool isCurrentChat,
        string sessionId,
        bool isGroup,
        IReadOnlyList<string> replayedFingerPrints)
    {
        // Runs only when the chat is open and persistence replayed at least one face reply. Blank
        // fingerprints are skipped.
        if (!isCurrentChat || replayedFingerPrints.Count == 0)
        {
            return;
        }

        foreach (var fingerPrint in replayedFingerPrints)
        {
            if (!string.IsNullOrWhiteSpace(fingerPrint))
            {
                _host.RefreshFaceRepliesUi(sessionId, isGroup, fingerPrint);
            }
        }
    }

    /// <summary>判断一条入站消息是否来自本机自己发出的当前连接消息（防止把自己的消息重复显示为对方消息）。</summary>
    private static bool IsOwnOutgoingMessage(string? fingerPrint, string? parentFingerPrint = null) =>
        MobileTcpDebugLoginService.Instance.IsRegisteredOutgoingFingerprint(fingerPrint);
}
