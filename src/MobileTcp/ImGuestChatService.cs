/*
 * Sends and receives temporary (guest) chat messages over the mobile TCP session. Each public Send
 * method builds a MsgBody4Guest from the logged-in user id, a nickname that falls back to that id,
 * the peer id, a content string and a message type. It then passes the body to SendBodyAsync,
 * which checks the session, encrypts through ApplyEncryptionAsync, wraps the JSON in a protocol
 * packet, registers the fingerprint, sends, and queues the packet for QoS. ParseIncoming works the
 * other way: it filters inbound packets by protocol type, chat type and message type, then
 * decrypts through DecryptBodyMessage. Peer public keys come from a static per-user cache shared
 * by CacheGuestPublicKey and GetGuestPublicKeyAsync, then from the friend service cache, then from
 * an HTTP profile lookup.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PigeonChat.MobileTcp.Models;

namespace PigeonChat.MobileTcp
{
    /// <summary>临时聊天（访客）payload=sm 消息发送；与 <see cref="ImFriendChatService"/> 同栈。</summary>
    public static class ImGuestChatService
    {
        /// <summary>
        /// Maps a peer user id to its RSA public key. CacheGuestPublicKey and successful HTTP
        /// lookups in GetGuestPublicKeyAsync fill it, and nothing here ever removes an entry.
        /// </summary>
        private static readonly Dictionary<string, string> GuestPublicKeyCache = new Dictionary<string, string>();

        /// <summary>发起 guest 聊天前可先预热对方 RSA 公钥。</summary>
        public static void CacheGuestPublicKey(string userId, string? publicKey)
        {
            // Blank ids or keys are ignored rather than stored, so a later lookup falls through to
            // the friend cache or HTTP. A repeated id overwrites the earlier key.
            if (!string.IsNullOrWhiteSpace(userId) && !string.IsNullOrWhiteSpace(publicKey))
                GuestPublicKeyCache[userId] = publicKey;
        }

        /// <summary>
        /// The text becomes the body's message field, which ApplyEncryptionAsync later replaces
        /// with ciphertext. Returns the fingerprint that was used: the given one, or a freshly
        /// generated one when it is null.
        /// </summary>
        public static async Task<string> SendTextAsync(
            string toUserId,
            string plainText,
            string? senderNickName = null,
            QuoteMeta? quoteMeta = null,
            ForwardMeta? forwardMeta = null,
            string? fingerPrint = null,
            CancellationToken cancellationToken = default)
        {
            var senderId = MobileTcpDebugLoginSettings.LoginUserId;
            // A blank or null nickname falls back to the sender's own user id; every Send method
            // below repeats this rule.
            var nick = string.IsNullOrWhiteSpace(senderNickName) ? senderId : senderNickName;
            var body = MsgBody4Guest.CreatePayload(senderId, nick, toUserId, plainText, (int)MobileMessageType.Text);
            // Quote and forward data are attached before SendBodyAsync runs, and there only
            // body.Message and the sync field are touched by encryption.
            body.Apply(quoteMeta, forwardMeta);
            return await SendBodyAsync(body, toUserId, "text", cancellationToken, fingerPrint);
        }

        /// <summary>
        /// Lottie, image, short video, file and contact sends follow the same shape as text, with
        /// the metadata serialized to JSON as the message content.
        /// </summary>
        public static async Task<string> SendLottieAsync(
            string toUserId,
            LottieMeta lottieMeta,
            string? senderNickName = null,
            string? fingerPrint = null,
            QuoteMeta? quoteMeta = null,
            ForwardMeta? forwardMeta = null,
            CancellationToken cancellationToken = default)
        {
            var senderId = MobileTcpDebugLoginSettings.LoginUserId;
            var nick = string.IsNullOrWhiteSpace(senderNickName) ? senderId : senderNickName;
            var body = MsgBody4Guest.CreatePayload(senderId, nick, toUserId, lottieMeta.ToJson(), (int)MobileMessageType.Lottie);
            body.Apply(quoteMeta, forwardMeta);
            return await SendBodyAsync(body, toUserId, "lottie", cancellationToken, fingerPrint);
        }

        /// <summary>
        /// Here fingerPrint is a required parameter, so the caller knows the packet's fingerprint
        /// before sending. A null value would still be replaced by a generated one in
        /// SendBodyAsync.
        /// </summary>
        public static async Task<string> SendImageAsync(
            string toUserId,
            ImageMeta imageMeta,
            string fingerPrint,
            string? senderNickName = null,
            QuoteMeta? quoteMeta = null,
            ForwardMeta? forwardMeta = null,
            CancellationToken cancellationToken = default)
        {
            var senderId = MobileTcpDebugLoginSettings.LoginUserId;
            var nick = string.IsNullOrWhiteSpace(senderNickName) ? senderId : senderNickName;
            var body = MsgBody4Guest.CreatePayload(senderId, nick, toUserId, imageMeta.ToJson(), (int)MobileMessageType.Image);
            body.Apply(quoteMeta, forwardMeta);
            return await SendBodyAsync(body, toUserId, "image", cancellationToken, fingerPrint);
        }

        /// <summary>
        /// Unlike the other media sends, voice takes no quote or forward metadata and never calls
        /// Apply on the body.
        /// </summary>
        public static async Task<string> SendVoiceAsync(
            string toUserId,
            VoiceMeta voiceMeta,
            string fingerPrint,
            string? senderNickName = null,
            CancellationToken cancellationToken = default)
        {
            var senderId = MobileTcpDebugLoginSettings.LoginUserId;
            var nick = string.IsNullOrWhiteSpace(senderNickName) ? senderId : senderNickName;
            var body = MsgBody4Guest.CreatePayload(
                senderId, nick, toUserId,
                voiceMeta.ToJson(),
                (int)MobileMessageType.Voice);
            return await SendBodyAsync(body, toUserId, "voice", cancellationToken, fingerPrint);
        }

        public static async Task<string> SendShortVideoAsync(
            string toUserId,
            FileMeta fileMeta,
            string fingerPrint,
            string? senderNickName = null,
            QuoteMeta? quoteMeta = null,
            ForwardMeta? forwardMeta = null,
            CancellationToken cancellationToken = default)
        {
            var senderId = MobileTcpDebugLoginSettings.LoginUserId;
            var nick = string.IsNullOrWhiteSpace(senderNickName) ? senderId : senderNickName;
            var body = MsgBody4Guest.CreatePayload(senderId, nick, toUserId, fileMeta.ToJson(), (int)MobileMessageType.ShortVideo);
            body.Apply(quoteMeta, forwardMeta);
            return await SendBodyAsync(body, toUserId, "shortvideo", cancellationToken, fingerPrint);
        }

        public static async Task<string> SendFileAsync(
            string toUserId,
            FileMeta fileMeta,
            string fingerPrint,
            string? senderNickName = null,
            QuoteMeta? quoteMeta = null,
            ForwardMeta? forwardMeta = null,
            CancellationToken cancellationToken = default)
        {
            var senderId = MobileTcpDebugLoginSettings.LoginUserId;
            var nick = string.IsNullOrWhiteSpace(senderNickName) ? senderId : senderNickName;
            var body = MsgBody4Guest.CreatePayload(senderId, nick, toUserId, fileMeta.ToJson(), (int)MobileMessageType.File);
            body.Apply(quoteMeta, forwardMeta);
            return await SendBodyAsync(body, toUserId, "file", cancellationToken, fingerPrint);
        }

        public static async Task<string> SendContactAsync(
            string toUserId,
            ContactMeta contactMeta,
            string fingerPrint,
            string? senderNickName = null,
            QuoteMeta? quoteMeta = null,
            ForwardMeta? forwardMeta = null,
            CancellationToken cancellationToken = default)
        {
            var senderId = MobileTcpDebugLoginSettings.LoginUserId;
            var nick = string.IsNullOrWhiteSpace(senderNickName) ? senderId : senderNickName;
            var body = MsgBody4Guest.CreatePayload(senderId, nick, toUserId, contactMeta.ToJson(), (int)MobileMessageType.Contact);
            body.Apply(quoteMeta, forwardMeta);
            return await SendBodyAsync(body, toUserId, "contact", cancellationToken, fingerPrint);
        }

        /// <summary>访客已读回执（ty=94）。</summary>
        public static async Task<string> SendReadReceiptAsync(
            string toUserId,
            long readTimestampMs,
            string? senderNickName = null,
            CancellationToken cancellationToken = default)
        {
            var senderId = MobileTcpDebugLoginSettings.LoginUserId;
            var nick = string.IsNullOrWhiteSpace(senderNickName) ? senderId : senderNickName;
            // ChatReadReceiptService builds the receipt payload with the guest chat type, and it
            // is sent as a ReadSync body. No fingerprint is passed, so SendBodyAsync always
            // generates one.
            var payload = ChatReadReceiptService.BuildReadReceiptPayload(readTimestampMs, toUserId, MobileTcpConst.ChatTypeGuestInt);
            var body = MsgBody4Guest.CreatePayload(senderId, nick, toUserId, payload, (int)MobileMessageType.ReadSync);
            return await SendBodyAsync(body, toUserId, "read", cancellationToken);
        }

        /// <summary>
        /// Edit, face reply and multi-deletion sends are control messages. They carry serialized
        /// data with no quote or forward metadata, and each always gets a generated fingerprint.
        /// </summary>
        public static async Task<string> SendEditAsync(
            string toUserId,
            EditMessageData editData,
            string? senderNickName = null,
            CancellationToken cancellationToken = default)
        {
            var senderId = MobileTcpDebugLoginSettings.LoginUserId;
            var nick = string.IsNullOrWhiteSpace(senderNickName) ? senderId : senderNickName;
            var body = MsgBody4Guest.CreatePayload(senderId, nick, toUserId, editData.ToJson(), (int)MobileMessageType.EditMessage);
            return await SendBodyAsync(body, toUserId, "edit", cancellationToken);
        }

        public static async Task<string> SendFaceReplyAsync(
            string toUserId,
            ReplayFaceData faceReplyData,
            string? senderNickName = null,
            CancellationToken cancellationToken = default)
        {
            var senderId = MobileTcpDebugLoginSettings.LoginUserId;
            var nick = string.IsNullOrWhiteSpace(senderNickName) ? senderId : senderNickName;
            var body = MsgBody4Guest.CreatePayload(senderId, nick, toUserId, faceReplyData.ToJson(), (int)MobileMessageType.FaceReply);
            return await SendBodyAsync(body, toUserId, "face_reply", cancellationToken);
        }

        public static async Task<string> SendMultiDeletionsAsync(
            string toUserId,
            MultiMessagesDelMeta deleteMeta,
            string? senderNickName = null,
            CancellationToken cancellationToken = default)
        {
            var senderId = MobileTcpDebugLoginSettings.LoginUserId;
            var nick = string.IsNullOrWhiteSpace(senderNickName) ? senderId : senderNickName;
            var body = MsgBody4Guest.CreatePayload(senderId, nick, toUserId, deleteMeta.ToJson(), (int)MobileMessageType.MultiMessageDeletions);
            return await SendBodyAsync(body, toUserId, "multi_deletions", cancellationToken);
        }

        /// <summary>
        /// Voip records accept an optional caller fingerprint, unlike the other control-style
        /// sends.
        /// </summary>
        public static async Task<string> SendVoipRecordAsync(
            string toUserId,
            VoipRecordMeta voipMeta,
            string? senderNickName = null,
            string? fingerPrint = null,
            CancellationToken cancellationToken = default)
        {
            var senderId = MobileTcpDebugLoginSettings.LoginUserId;
            var nick = string.IsNullOrWhiteSpace(senderNickName) ? senderId : senderNickName;
            var body = MsgBody4Guest.CreatePayload(senderId, nick, toUserId, voipMeta.ToJson(), (int)MobileMessageType.VoipRecord);
            return await SendBodyAsync(body, toUserId, "voip_record", cancellationToken, fingerPrint);
        }

        /// <summary>
        /// contentJson is placed into the body as given; nothing here checks its shape.
        /// </summary>
        public static async Task<string> SendClearMessageAsync(
            string toUserId,
            string contentJson,
            string? senderNickName = null,
            CancellationToken cancellationToken = default)
        {
            var senderId = MobileTcpDebugLoginSettings.LoginUserId;
            var nick = string.IsNullOrWhiteSpace(senderNickName) ? senderId : senderNickName;
            var body = MsgBody4Guest.CreatePayload(senderId, nick, toUserId, contentJson, (int)MobileMessageType.ClearMessage);
            return await SendBodyAsync(body, toUserId, "clear_msg", cancellationToken);
        }

        public static async Task<string> SendDelConversationAsync(
            string toUserId,
            string contentJson,
            string? senderNickName = null,
            CancellationToken cancellationToken = default)
        {
            var senderId = MobileTcpDebugLoginSettings.LoginUserId;
            var nick = string.IsNullOrWhiteSpace(senderNickName) ? senderId : senderNickName;
            var body = MsgBody4Guest.CreatePayload(senderId, nick, toUserId, contentJson, (int)MobileMessageType.DelConversation);
            return await SendBodyAsync(body, toUserId, "del_conversation", cancellationToken);
        }

        /// <summary>
        /// Shared send path for every public Send method. It returns the fingerprint that
        /// identifies the sent packet.
        /// </summary>
        private static async Task<string> SendBodyAsync(
            MsgBody4Guest body,
            string toUserId,
            string logKind,
            CancellationToken cancellationToken,
            string? fingerPrint = null)
        {
            var session = MobileTcpDebugLoginService.Instance;
            // Fails fast when the session is logged out, has no client, or is disconnected. This
            // happens before any encryption or fingerprint registration.
            if (!session.IsLoggedIn || session.Client == null || !session.Client.IsConnected)
            {
                throw new InvalidOperationException(PigeonChat.Localization.L10n.S("TcpErr_MobileTcpOffline"));
            }

            // Encryption must run before ToJson so the serialized content holds the ciphertext and
            // the sync field. If it throws, nothing is registered or sent.
            await ApplyEncryptionAsync(body, toUserId, cancellationToken);
            var dataContent = body.ToJson();
            // A caller-supplied fingerprint is kept, and otherwise one is generated here; this is
            // the value the method returns.
            fingerPrint ??= Protocal.GenFingerPrint();

            // When useQos is false, the packet is neither flagged for QoS nor handed to
            // QosSendService below.
            var useQos = body.MessageType != (int)MobileMessageType.InputStatus; // 输入状态不走 QoS
            // The packet is addressed to the server user id with the temp-chat A-to-server type,
            // not directly to the peer. The peer id travels inside the body JSON.
            var protocal = ProtocalFactory.CreateCommonData(dataContent, MobileTcpDebugLoginSettings.LoginUserId, MobileTcpConst.ServerUserId, useQos, fingerPrint, UserProtocalsType.Mt42OfTempChatMsgAToServer);
            // The fingerprint is registered before the await and removed again on any send
            // exception, so a failed send leaves no registered fingerprint. The exception is still
            // rethrown to the caller.
            session.RegisterOutgoingFingerprint(fingerPrint);
            try
            {
                await session.Client.SendAsync(protocal, cancellationToken);
            }
            catch
            {
                session.RemoveOutgoingFingerprint(fingerPrint);
                throw;
            }

            if (useQos)
            {
                // A packet is queued only after a successful send, so a cancelled or failed send
                // never reaches the QoS queue.
                QosSendService.Instance.Put(protocal);
            }

            // The log reads "encrypted" only when forced plaintext is off and SyncMessage is set,
            // which ApplyEncryptionAsync does on success.
            var mode = MobileTcpDebugLoginSettings.ForcePlaintextMessages || body.SyncMessage == null ? "plaintext" : "encrypted";
            MobileTcpDebugLoginService.LogStatic(
                $"sent guest {logKind} mode={mode}, to={toUserId}, fp={fingerPrint}, len={dataContent?.Length ?? 0}");
            return fingerPrint;
        }

        /// <summary>对端 type 为 2、typeu=43 且 payload 为 <see cref="MsgBody4Guest"/>。</summary>
        public static ImIncomingFriendMessage? ParseIncoming(Protocal protocal)
        {
            // Packets that are not server-to-B temp chat data, or that have blank content, return
            // null without a drop log. Only rejections after this point are logged.
            if (protocal.Type != 2 || protocal.Typeu != UserProtocalsType.Mt43OfTempChatMsgServerToB ||
                string.IsNullOrWhiteSpace(protocal.DataContent))
            {
                return null;
            }

            // JSON that fails to parse is logged as a drop and yields null rather than throwing.
            var body = MsgBody4Guest.FromJson(protocal.DataContent);
            if (body == null)
            {
                ImParseIncomingDiagnostics.LogFriendDrop(protocal, "guest_json_parse_failed");
                return null;
            }

            // Bodies whose chat type is not among the accepted values are dropped, with the chat
            // type in the log detail.
            if (body.ChatType != 1 && body.ChatType != (int)MobileChatType.User &&
                body.ChatType != (int)MobileChatType.User)
            {
                ImParseIncomingDiagnostics.LogFriendDrop(protocal, "guest_unsupported_chat_type", body.MessageType, $"cy={body.ChatType}");
                return null;
            }

            // Live location and gift types are filtered before the allow-list and logged under
            // their own drop reasons.
            if (MobileTcpConst.IsLiveLocationShareMessageType(body.MessageType))
            {
                ImParseIncomingDiagnostics.LogFriendDrop(protocal, "guest_live_location_ignored", body.MessageType);
                return null;
            }

            if (MobileTcpConst.IsGiftMessageType(body.MessageType))
            {
                ImParseIncomingDiagnostics.LogFriendDrop(protocal, "guest_gift_ignored", body.MessageType);
                return null;
            }

            // Allow-list of the message types a guest chat may deliver. Anything else, including
            // InputStatus and DelConversation, is dropped and logged with its sender and receiver.
            if (body.MessageType != (int)MobileMessageType.Text &&
                body.MessageType != (int)MobileMessageType.EditMessage &&
                body.MessageType != (int)MobileMessageType.ClearMessage &&
                body.MessageType != (int)MobileMessageType.ReadSync &&
                body.MessageType != (int)MobileMessageType.MultiMessageDeletions &&
                body.MessageType != (int)MobileMessageType.UnreadCount &&
                body.MessageType != (int)MobileMessageType.EditRosterReq &&
                body.MessageType != (int)MobileMessageType.FaceReply &&
                body.MessageType != (int)MobileMessageType.Lottie &&
                body.MessageType != (int)MobileMessageType.Image &&
                body.MessageType != (int)MobileMessageType.Voice &&
                body.MessageType != (int)MobileMessageType.File &&
                body.MessageType != (int)MobileMessageType.Contact &&
                body.MessageType != (int)MobileMessageType.VideoCall &&
                body.MessageType != (int)MobileMessageType.ShortVideo &&
                body.MessageType != MobileTcpConst.MsgTypeRichText &&
                body.MessageType != MobileTcpConst.MsgTypeSend &&
                body.MessageType != MobileTcpConst.MsgTypeRedEnvelope &&
                body.MessageType != (int)MobileMessageType.VoipRecord &&
                body.MessageType != MobileTcpConst.MsgTypeSystemInfo &&
                body.MessageType != MobileTcpConst.MsgTypeAutoClearMessage)
            {
                ImParseIncomingDiagnostics.LogFriendDrop(protocal, "guest_unsupported_ty", body.MessageType, "from=" + body.FromUserId + ", to=" + body.ToUserId);
                return null;
            }

            var selfId = MobileTcpDebugLoginSettings.LoginUserId;
            // A body whose sender equals the logged-in user, ignoring case, is treated as this
            // account's own message seen on another device. DecryptBodyMessage then reads it with
            // the account's own key.
            var isSelfMultiDeviceSync = string.Equals(body.FromUserId, selfId, StringComparison.OrdinalIgnoreCase);
            var plain = DecryptBodyMessage(body, isSelfMultiDeviceSync);
            // ClearMessage and ReadSync are kept even when their plaintext is empty, while any
            // other type with an empty or null result is dropped.
            if (string.IsNullOrEmpty(plain) &&
                body.MessageType != (int)MobileMessageType.ClearMessage &&
                body.MessageType != (int)MobileMessageType.ReadSync)
            {
                ImParseIncomingDiagnostics.LogFriendDrop(protocal, "guest_empty_plaintext", body.MessageType, "from=" + body.FromUserId);
                return null;
            }

            // Null ids and fingerprints become empty strings. ChatType is always set to the guest
            // constant whatever the body carried, and ServerTimestamp is taken from the packet.
            return new ImIncomingFriendMessage
            {
                FingerPrint = protocal.FingerPrint ?? string.Empty,
                FromUserId = body.FromUserId ?? string.Empty,
                ToUserId = body.ToUserId ?? string.Empty,
                PlainText = plain ?? string.Empty,
                MessageType = body.MessageType,
                ChatType = MobileTcpConst.ChatTypeGuestInt,
                SenderNickName = body.NickName,
                ServerTimestamp = protocal.Sm,
                IsSelfMultiDeviceSync = isSelfMultiDeviceSync,
                QuoteMeta = QuoteMeta.FromBody(body),
                ForwardMeta = ForwardMeta.FromBody(body),
            };
        }

        /// <summary>发送前用对方公钥加密 body.Message，并用自己的公钥加密多端同步字段。</summary>
        private static async Task ApplyEncryptionAsync(MsgBody4Guest body, string toUserId, CancellationToken ct)
        {
            // With forced plaintext the body is left untouched, so Message goes out as written and
            // the send log reads plaintext.
            if (MobileTcpDebugLoginSettings.ForcePlaintextMessages)
            {
                return;
            }

            if (body.MessageType == (int)MobileMessageType.InputStatus)
            {
                return; // 输入状态是明文信令
            }

            // Without local RSA keys an encrypted send fails with an exception rather than going
            // out as plaintext.
            if (!ImFriendChatService.HasLocalRsaKeys)
            {
                if (!MobileTcpDebugLoginSettings.ForcePlaintextMessages)
                {
                    throw new InvalidOperationException(PigeonChat.Localization.L10n.S("TcpErr_LocalRsaMissing"));
                }
                return;
            }

            // The key lookup may hit the network. A missing key aborts the send with an error that
            // names the peer.
            var theirKey = await GetGuestPublicKeyAsync(toUserId, ct);
            if (string.IsNullOrWhiteSpace(theirKey))
            {
                throw new InvalidOperationException(PigeonChat.Localization.L10n.F("TcpErr_GuestPubkeyMissing", toUserId));
            }

            var plain = body.Message;
            // The same plaintext is encrypted twice: with the peer's key into Message, and with
            // this account's own public key into SyncMessage. DecryptBodyMessage later reads
            // own-device copies from SyncMessage using the private key.
            var encryptedForPeer = RsaEncryptionHelper.EncryptMessage(plain, theirKey);
            var encryptedForSelf = RsaEncryptionHelper.EncryptMessage(plain, MobileTcpDebugLoginSettings.PublicKey);
            // An empty result from either encryption aborts before the body is modified, so the
            // body is never left half-encrypted.
            if (string.IsNullOrEmpty(encryptedForPeer) || string.IsNullOrEmpty(encryptedForSelf))
            {
                throw new InvalidOperationException(PigeonChat.Localization.L10n.S("TcpErr_GuestRsaFailed"));
            }

            body.Message = encryptedForPeer;
            body.SyncMessage = encryptedForSelf;
            MobileTcpDebugLoginService.LogStatic(
                $"guest encrypt ok to={toUserId}, mLen={encryptedForPeer.Length}, sLen={encryptedForSelf.Length} (multi-device sync field).");
        }

        /// <summary>
        /// Returns plaintext where it can. It returns null when an own-device body had a sync field
        /// that failed to decrypt, or when Message itself is null; ParseIncoming then drops the
        /// message unless it is ClearMessage or ReadSync.
        /// </summary>
        private static string? DecryptBodyMessage(MsgBody4Guest body, bool isSelfMultiDevice)
        {
            // Without local keys no decryption is tried and Message is passed through raw.
            if (!ImFriendChatService.HasLocalRsaKeys)
            {
                return body.Message;
            }

            if (body.MessageType == (int)MobileMessageType.InputStatus)
            {
                return body.Message; // 输入状态是明文信令
            }

            if (isSelfMultiDevice)
            {
                // Own messages prefer SyncMessage, which was encrypted with this account's public
                // key. Bodies without it fall back to decrypting Message.
                var ownPayload = string.IsNullOrEmpty(body.SyncMessage) ? body.Message : body.SyncMessage;
                var plainSelf = RsaEncryptionHelper.DecryptMessage(ownPayload, MobileTcpDebugLoginSettings.PrivateKey);
                if (string.IsNullOrEmpty(plainSelf))
                {
                    MobileTcpDebugLoginService.LogStatic(
                        $"guest self multi-device decrypt failed has_s={!string.IsNullOrEmpty(body.SyncMessage)}, ty={body.MessageType}");
                    // If there was no sync field, Message is returned raw after a failed decrypt.
                    // If a sync field existed but failed to decrypt, null is returned so the
                    // message is dropped.
                    return string.IsNullOrEmpty(body.SyncMessage) ? body.Message : null;
                }

                return plainSelf;
            }

            // Peer messages are decrypted only when Message looks encrypted. Plain or
            // undecryptable content is returned as-is rather than dropped.
            if (RsaEncryptionHelper.LooksLikeEncryptedPayload(body.Message))
            {
                var plainPeer = RsaEncryptionHelper.DecryptMessage(body.Message, MobileTcpDebugLoginSettings.PrivateKey);
                if (!string.IsNullOrEmpty(plainPeer))
                {
                    return plainPeer;
                }
            }

            return body.Message;
        }

        private static async Task<string?> GetGuestPublicKeyAsync(string userId, CancellationToken ct)
        {
            // Lookup order is guest cache, then friend key cache, then HTTP profile. Only a
            // non-blank HTTP result is written back into the guest cache.
            if (GuestPublicKeyCache.TryGetValue(userId, out var cached))
            {
                return cached;
            }

            if (ImFriendChatService.TryGetCachedFriendPublicKey(userId, out var fc))
            {
                return fc;
            }

            // Without a login token the network step is skipped and null is returned.
            if (!string.IsNullOrWhiteSpace(MobileTcpDebugLoginSettings.LoginToken))
            {
                try
                {
                    var profile = await ImHttpApi.GetFriendInfoAsync(
                        MobileTcpDebugLoginSettings.LoginUserId,
                        userId,
                        MobileTcpDebugLoginSettings.LoginToken!,
                        ct);
                    if (!string.IsNullOrWhiteSpace(profile?.PublicKey))
                    {
                        GuestPublicKeyCache[userId] = profile.PublicKey;
                        return profile.PublicKey;
                    }
                }
                catch (Exception ex)
                {
                    // Any fetch error, including cancellation, is logged and treated as a missing
                    // key, so ApplyEncryptionAsync then throws its own missing-key error.
                    MobileTcpDebugLoginService.LogStatic("fetch guest public_key failed: " + ex.Message);
                }
            }

            return null;
        }
    }
}
