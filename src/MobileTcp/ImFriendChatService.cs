using PigeonChat.Localization;
using PigeonChat.MobileTcp.Models;

namespace PigeonChat.MobileTcp;

/// <summary>
/// 好友单聊（cy=0）消息：payload 为 <see cref="MsgBody4Friend"/>，经 typeu=3（MT03 聊天消息）直接发往对方 uid；
/// 正文用对方公钥加密，"s" 字段用自己公钥加密供本账号其他设备解密。
/// </summary>
public static class ImFriendChatService
{
    /// <summary>Single-chat messages travel as MT03 in both directions.</summary>
    private const int TypeuChattingMessage = UserProtocalsType.Mt03OfChattingMessage;

    /// <summary>Both halves of the account key pair are needed: one encrypts the sync copy, the other decrypts.</summary>
    public static bool HasLocalRsaKeys =>
        !string.IsNullOrWhiteSpace(MobileTcpDebugLoginSettings.PublicKey) &&
        !string.IsNullOrWhiteSpace(MobileTcpDebugLoginSettings.PrivateKey);

    /// <summary>
    /// Looks only at the in-memory friend key cache that the roster sync fills; blank entries
    /// count as missing.
    /// </summary>
    public static bool TryGetCachedFriendPublicKey(string userId, out string? publicKey)
    {
        publicKey = null;
        if (string.IsNullOrWhiteSpace(userId))
            return false;

        lock (MobileTcpDebugLoginSettings.FriendPublicKeys)
        {
            if (MobileTcpDebugLoginSettings.FriendPublicKeys.TryGetValue(userId, out var cached) &&
                !string.IsNullOrWhiteSpace(cached))
            {
                publicKey = cached;
                return true;
            }
        }

        return false;
    }

    /// <summary>Blank ids or keys are ignored so a stale empty key never hides the HTTP fallback.</summary>
    public static void CacheFriendPublicKey(string userId, string? publicKey)
    {
        if (string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(publicKey))
            return;

        lock (MobileTcpDebugLoginSettings.FriendPublicKeys)
        {
            MobileTcpDebugLoginSettings.FriendPublicKeys[userId] = publicKey;
        }
    }

    public static Task<string> SendTextAsync(
        string toUserId,
        string plainText,
        QuoteMeta? quoteMeta = null,
        ForwardMeta? forwardMeta = null,
        string? fingerPrint = null,
        CancellationToken cancellationToken = default) =>
        SendPayloadAsync(toUserId, plainText, MobileTcpConst.MsgTypeText, "text", quoteMeta, forwardMeta, fingerPrint, cancellationToken);

    public static Task<string> SendImageAsync(
        string toUserId,
        ImageMeta imageMeta,
        string fingerPrint,
        QuoteMeta? quoteMeta = null,
        ForwardMeta? forwardMeta = null,
        CancellationToken cancellationToken = default) =>
        SendPayloadAsync(toUserId, imageMeta.ToJson(), MobileTcpConst.MsgTypeImage, "image", quoteMeta, forwardMeta, fingerPrint, cancellationToken);

    /// <summary>Voice carries no quote or forward fields, as in the other chat services.</summary>
    public static Task<string> SendVoiceAsync(
        string toUserId,
        VoiceMeta voiceMeta,
        string fingerPrint,
        CancellationToken cancellationToken = default) =>
        SendPayloadAsync(toUserId, voiceMeta.ToJson(), MobileTcpConst.MsgTypeVoice, "voice", null, null, fingerPrint, cancellationToken);

    public static Task<string> SendFileAsync(
        string toUserId,
        FileMeta fileMeta,
        string fingerPrint,
        QuoteMeta? quoteMeta = null,
        ForwardMeta? forwardMeta = null,
        CancellationToken cancellationToken = default) =>
        SendPayloadAsync(toUserId, fileMeta.ToJson(), MobileTcpConst.MsgTypeFile, "file", quoteMeta, forwardMeta, fingerPrint, cancellationToken);

    public static Task<string> SendShortVideoAsync(
        string toUserId,
        FileMeta fileMeta,
        string fingerPrint,
        QuoteMeta? quoteMeta = null,
        ForwardMeta? forwardMeta = null,
        CancellationToken cancellationToken = default) =>
        SendPayloadAsync(toUserId, fileMeta.ToJson(), MobileTcpConst.MsgTypeShortVideo, "shortvideo", quoteMeta, forwardMeta, fingerPrint, cancellationToken);

    public static Task<string> SendLottieAsync(
        string toUserId,
        LottieMeta lottieMeta,
        string? fingerPrint = null,
        QuoteMeta? quoteMeta = null,
        ForwardMeta? forwardMeta = null,
        CancellationToken cancellationToken = default) =>
        SendPayloadAsync(toUserId, lottieMeta.ToJson(), MobileTcpConst.MsgTypeLottie, "lottie", quoteMeta, forwardMeta, fingerPrint, cancellationToken);

    public static Task<string> SendContactAsync(
        string toUserId,
        ContactMeta contactMeta,
        string fingerPrint,
        QuoteMeta? quoteMeta = null,
        ForwardMeta? forwardMeta = null,
        CancellationToken cancellationToken = default) =>
        SendPayloadAsync(toUserId, contactMeta.ToJson(), MobileTcpConst.MsgTypeContact, "contact", quoteMeta, forwardMeta, fingerPrint, cancellationToken);

    public static Task<string> SendEditAsync(
        string toUserId,
        EditMessageData editData,
        CancellationToken cancellationToken = default) =>
        SendPayloadAsync(toUserId, editData.ToJson(), MobileTcpConst.MsgTypeEdit, "edit", null, null, null, cancellationToken);

    public static Task<string> SendFaceReplyAsync(
        string toUserId,
        ReplayFaceData faceReplyData,
        CancellationToken cancellationToken = default) =>
        SendPayloadAsync(toUserId, faceReplyData.ToJson(), MobileTcpConst.MsgTypeFaceReply, "face_reply", null, null, null, cancellationToken);

    /// <summary>The record of a finished call (ty=9), which the call window hands on.</summary>
    public static Task<string> SendVoipRecordAsync(
        string toUserId,
        VoipRecordMeta voipMeta,
        string? fingerPrint = null,
        CancellationToken cancellationToken = default) =>
        SendPayloadAsync(toUserId, voipMeta.ToJson(), MobileTcpConst.MsgTypeVoipRecord, "voip_record", null, null, fingerPrint, cancellationToken);

    /// <summary>Typing (ty=97) goes out in plaintext and without QoS.</summary>
    public static Task<string> SendTypingAsync(string toUserId, CancellationToken cancellationToken = default) =>
        SendPayloadAsync(toUserId, ImTypingService.BuildWirePayload(), MobileTcpConst.MsgTypeTyping, "typing", null, null, null, cancellationToken);

    public static Task<string> SendMultiDeletionsAsync(
        string toUserId,
        MultiMessagesDelMeta deleteMeta,
        CancellationToken cancellationToken = default) =>
        SendPayloadAsync(toUserId, deleteMeta.ToJson(), MobileTcpConst.MsgTypeMultiDeletions, "multi_deletions", null, null, null, cancellationToken);

    /// <summary>好友已读回执（ty=94）；chatType 0 与 ParseIncoming 给好友消息的 ChatType 一致。</summary>
    public static Task<string> SendReadReceiptAsync(
        string toUserId,
        long readTimestampMs,
        CancellationToken cancellationToken = default)
    {
        var payload = ChatReadReceiptService.BuildReadReceiptPayload(readTimestampMs, toUserId, MobileTcpConst.ChatTypeFriendInt);
        return SendPayloadAsync(toUserId, payload, MobileTcpConst.MsgTypeRead, "read", null, null, null, cancellationToken);
    }

    /// <summary>双向清空聊天记录通知（ty=93）。</summary>
    public static Task<string> SendClearMessageAsync(
        string toUserId,
        string contentJson,
        CancellationToken cancellationToken = default) =>
        SendPayloadAsync(toUserId, contentJson, MobileTcpConst.MsgTypeClearMessage, "clear_msg", null, null, null, cancellationToken);

    /// <summary>删除会话通知（ty=95），正文为 <see cref="DelConversationData"/> JSON。</summary>
    public static Task<string> SendDelConversationAsync(
        string toUserId,
        string contentJson,
        CancellationToken cancellationToken = default) =>
        SendPayloadAsync(toUserId, contentJson, MobileTcpConst.MsgTypeDeleteConversation, "del_conversation", null, null, null, cancellationToken);

    /// <summary>删除好友通知（ty=96），正文为 <see cref="DelFriendData"/>。</summary>
    public static Task<string> SendDelFriendAsync(
        string toUserId,
        string friendId,
        long delTimeStampMs,
        CancellationToken cancellationToken = default) =>
        SendPayloadAsync(toUserId, DelFriendData.Create(friendId, delTimeStampMs).ToJson(), MobileTcpConst.MsgTypeDeleteFriend,
            "del_friend", null, null, null, cancellationToken);

    /// <summary>
    /// A blank fingerprint is replaced with a fresh one; the value returned is the one the
    /// message went out with.
    /// </summary>
    private static async Task<string> SendPayloadAsync(
        string toUserId,
        string payload,
        int messageType,
        string logKind,
        QuoteMeta? quoteMeta,
        ForwardMeta? forwardMeta,
        string? fingerPrint,
        CancellationToken cancellationToken)
    {
        var session = MobileTcpDebugLoginService.Instance;
        if (!session.IsLoggedIn || session.Client == null || !session.Client.IsConnected)
            throw new InvalidOperationException(L10n.S("TcpErr_MobileTcpOffline"));

        var fromUid = MobileTcpDebugLoginSettings.LoginUserId;
        var body = MsgBody4Friend.CreatePayload(fromUid, toUserId, payload, messageType);
        body.Apply(quoteMeta, forwardMeta);
        ImAutoClearService.ApplyValidTime(body, toUserId);
        // Encryption must run before ToJson, or the plaintext would be serialized onto the wire.
        await ApplyEncryptionAsync(body, toUserId, cancellationToken).ConfigureAwait(false);
        var dataContent = body.ToJson();
        fingerPrint = string.IsNullOrWhiteSpace(fingerPrint) ? Protocal.GenFingerPrint() : fingerPrint;

        var useQos = messageType != MobileTcpConst.MsgTypeTyping;
        var protocal = ProtocalFactory.CreateCommonData(dataContent, fromUid, toUserId, useQos, fingerPrint, TypeuChattingMessage);
        // Registered before the send so an echo arriving during SendAsync is recognised; removed
        // again when the send throws.
        session.RegisterOutgoingFingerprint(fingerPrint);
        try
        {
            await session.Client.SendAsync(protocal, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            session.RemoveOutgoingFingerprint(fingerPrint);
            throw;
        }

        if (useQos)
            QosSendService.Instance.Put(protocal);

        var mode = body.SyncMessage == null ? "plaintext" : "encrypted";
        MobileTcpDebugLoginService.LogStatic(
            $"sent friend {logKind} mode={mode}, to={toUserId}, fp={fingerPrint}, len={dataContent?.Length ?? 0}");
        return fingerPrint;
    }

    /// <summary>对端 type 为 2、typeu=3 且 payload 为 cy=0 的 <see cref="MsgBody4Friend"/>。</summary>
    public static ImIncomingFriendMessage? ParseIncoming(Protocal protocal)
    {
        // Other frames return null without a log entry, so the guest and group parsers can try them.
        if (protocal.Type != 2 || protocal.Typeu != TypeuChattingMessage ||
            string.IsNullOrWhiteSpace(protocal.DataContent))
        {
            return null;
        }

        var body = MsgBody4Friend.FromJson(protocal.DataContent);
        if (body == null)
        {
            ImParseIncomingDiagnostics.LogFriendDrop(protocal, "json_parse_failed");
            return null;
        }

        if (body.ChatType != MobileTcpConst.ChatTypeFriendInt)
        {
            ImParseIncomingDiagnostics.LogFriendDrop(protocal, "wrong_chat_type", body.MessageType, $"cy={body.ChatType}");
            return null;
        }

        if (MobileTcpConst.IsLiveLocationShareMessageType(body.MessageType))
        {
            ImParseIncomingDiagnostics.LogFriendDrop(protocal, "live_location_ignored", body.MessageType);
            return null;
        }

        if (MobileTcpConst.IsGiftMessageType(body.MessageType))
        {
            ImParseIncomingDiagnostics.LogFriendDrop(protocal, "gift_ignored", body.MessageType);
            return null;
        }

        if (!IsSupportedMessageType(body.MessageType))
        {
            ImParseIncomingDiagnostics.LogFriendDrop(protocal, "unsupported_ty", body.MessageType, "from=" + body.FromUserId);
            return null;
        }

        // Ids in the body win; the protocol's From and To fill in only when the body leaves them out.
        var from = body.FromUserId ?? protocal.From;
        var to = body.ToUserId ?? protocal.To;
        if (string.IsNullOrWhiteSpace(from))
        {
            ImParseIncomingDiagnostics.LogFriendDrop(protocal, "missing_sender", body.MessageType);
            return null;
        }

        var isSelfMultiDeviceSync = string.Equals(from, MobileTcpDebugLoginSettings.LoginUserId, StringComparison.Ordinal);
        var plain = DecryptBodyMessage(body, isSelfMultiDeviceSync);
        // Read receipts, clear notices and typing may be empty; any other empty text is dropped.
        if (string.IsNullOrEmpty(plain) &&
            body.MessageType != MobileTcpConst.MsgTypeRead &&
            body.MessageType != MobileTcpConst.MsgTypeClearMessage &&
            body.MessageType != MobileTcpConst.MsgTypeTyping)
        {
            ImParseIncomingDiagnostics.LogFriendDrop(protocal, "empty_plaintext", body.MessageType, "from=" + from);
            return null;
        }

        return new ImIncomingFriendMessage
        {
            FingerPrint = protocal.FingerPrint ?? string.Empty,
            FromUserId = from,
            ToUserId = to ?? string.Empty,
            PlainText = plain ?? string.Empty,
            MessageType = body.MessageType,
            ChatType = MobileTcpConst.ChatTypeFriendInt,
            ServerTimestamp = protocal.Sm,
            IsSelfMultiDeviceSync = isSelfMultiDeviceSync,
            QuoteMeta = QuoteMeta.FromBody(body),
            ForwardMeta = ForwardMeta.FromBody(body),
            ValidTime = body.ValidTime
        };
    }

    /// <summary>
    /// Allow-list of single-chat types: content types plus the control types the message
    /// coordinator handles (edit, reaction, deletions, read, clear, conversation and friend
    /// deletion, typing, auto-clear). A new type must be added here or it is dropped.
    /// </summary>
    private static bool IsSupportedMessageType(int messageType) => messageType is
        MobileTcpConst.MsgTypeText or
        MobileTcpConst.MsgTypeImage or
        MobileTcpConst.MsgTypeVoice or
        MobileTcpConst.MsgTypeFile or
        MobileTcpConst.MsgTypeShortVideo or
        MobileTcpConst.MsgTypeContact or
        MobileTcpConst.MsgTypeLocation or
        MobileTcpConst.MsgTypeVoipRecord or
        MobileTcpConst.MsgTypeRichText or
        MobileTcpConst.MsgTypeLottie or
        MobileTcpConst.MsgTypeFaceReply or
        MobileTcpConst.MsgTypeSend or
        MobileTcpConst.MsgTypeRedEnvelope or
        MobileTcpConst.MsgTypeSystemInfo or
        MobileTcpConst.MsgTypeRevoke or
        MobileTcpConst.MsgTypeEdit or
        MobileTcpConst.MsgTypeClearMessage or
        MobileTcpConst.MsgTypeRead or
        MobileTcpConst.MsgTypeDeleteConversation or
        MobileTcpConst.MsgTypeDeleteFriend or
        MobileTcpConst.MsgTypeTyping or
        MobileTcpConst.MsgTypeAutoClearMessage or
        MobileTcpConst.MsgTypeMultiDeletion or
        MobileTcpConst.MsgTypeMultiDeletions;

    /// <summary>
    /// Message is encrypted with the friend's public key and the "s" copy with our own, so our
    /// other devices can read what we sent. Typing and forced plaintext leave both as they are.
    /// </summary>
    private static async Task ApplyEncryptionAsync(MsgBody4Friend body, string toUserId, CancellationToken cancellationToken)
    {
        if (MobileTcpDebugLoginSettings.ForcePlaintextMessages || body.MessageType == MobileTcpConst.MsgTypeTyping)
            return;

        if (!HasLocalRsaKeys)
            throw new InvalidOperationException(L10n.S("TcpErr_LocalRsaMissing"));

        var theirKey = await GetFriendPublicKeyAsync(toUserId, cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(theirKey))
            throw new InvalidOperationException(L10n.F("TcpErr_FriendPubkeyMissing", toUserId));

        var encryptedForPeer = RsaEncryptionHelper.EncryptMessage(body.Message, theirKey);
        var encryptedForSelf = RsaEncryptionHelper.EncryptMessage(body.Message, MobileTcpDebugLoginSettings.PublicKey);
        // Either failure aborts before the body changes, so it is never sent half encrypted.
        if (string.IsNullOrEmpty(encryptedForPeer) || string.IsNullOrEmpty(encryptedForSelf))
            throw new InvalidOperationException(L10n.S("TcpErr_FriendRsaFailed"));

        body.Message = encryptedForPeer;
        body.SyncMessage = encryptedForSelf;
    }

    private static string? DecryptBodyMessage(MsgBody4Friend body, bool isSelfMultiDevice)
    {
        if (!HasLocalRsaKeys || body.MessageType == MobileTcpConst.MsgTypeTyping)
            return body.Message;

        if (isSelfMultiDevice)
        {
            // A copy from our other device is read from "s"; older copies without it use "m".
            var ownPayload = string.IsNullOrEmpty(body.SyncMessage) ? body.Message : body.SyncMessage;
            if (!RsaEncryptionHelper.LooksLikeEncryptedPayload(ownPayload))
                return ownPayload;

            var plainSelf = RsaEncryptionHelper.DecryptMessage(ownPayload, MobileTcpDebugLoginSettings.PrivateKey);
            return string.IsNullOrEmpty(plainSelf) ? null : plainSelf;
        }

        // Plaintext, or a payload that fails to decrypt, is passed on as received.
        if (RsaEncryptionHelper.LooksLikeEncryptedPayload(body.Message))
        {
            var plainPeer = RsaEncryptionHelper.DecryptMessage(body.Message, MobileTcpDebugLoginSettings.PrivateKey);
            if (!string.IsNullOrEmpty(plainPeer))
                return plainPeer;
        }

        return body.Message;
    }

    /// <summary>
    /// Lookup order: the key cache (filled from the roster), then the friend-info HTTP query. Only
    /// a non-blank fetched key is cached, so a failed fetch is retried on the next send.
    /// </summary>
    private static async Task<string?> GetFriendPublicKeyAsync(string userId, CancellationToken cancellationToken)
    {
        if (TryGetCachedFriendPublicKey(userId, out var cached))
            return cached;

        var accountUid = MobileTcpDebugLoginSettings.LoginUserId;
        if (string.IsNullOrWhiteSpace(MobileTcpDebugLoginSettings.LoginToken))
            return null;

        try
        {
            var profile = await ImHttpApi.GetFriendInfoAsync(accountUid, userId, MobileTcpDebugLoginSettings.LoginToken, cancellationToken)
                .ConfigureAwait(false);
            CacheFriendPublicKey(userId, profile?.PublicKey);
            return profile?.PublicKey;
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic("fetch friend public_key failed: " + ex.Message);
            return null;
        }
    }
}
