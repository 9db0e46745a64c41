/*
 * Sends and receives group chat messages over the mobile TCP session. Each public Send method
 * builds a MsgBody4Group with a message type and payload, then hands it to SendBodyAsync.
 * SendBodyAsync checks the connection, applies the valid time and RSA encryption with the group
 * public key, wraps the JSON in an Mt44 protocol addressed to the server user, and sends it,
 * tracking QoS for every type except typing. ParseIncoming works the other way: it filters
 * protocols and message types, decrypts with the group private key and builds an
 * ImIncomingGroupMessage. Both directions share a static key cache that is filled from the local
 * SQLite group repository when a lookup misses.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PigeonChat.Localization;
using PigeonChat.LocalDb;
using PigeonChat.MobileTcp.Models;
using PigeonChat.Services;

namespace PigeonChat.MobileTcp
{
    /// <summary>
    /// Stateless apart from GroupKeyCache. Every send reads the sender id from
    /// MobileTcpDebugLoginSettings.LoginUserId, so a user must be logged in before any method here
    /// is called.
    /// </summary>
    public static class ImGroupChatService
    {
        /// <summary>群系统提示（ty 90），如建群提示。</summary>
        public const int MessageTypeSystemHint = MobileTcpConst.MsgTypeSystemInfo;

        /// <summary>
        /// Holds the public and private key of each group. It is written and read only through
        /// PeerSessionIdHelper's alias helpers, so new code should use those helpers and not index
        /// the dictionary directly. Nothing in this class removes entries.
        /// </summary>
        private static readonly Dictionary<string, (string PublicKey, string PrivateKey)> GroupKeyCache =
            new Dictionary<string, (string PublicKey, string PrivateKey)>();

        public static void CacheGroupKeys(string groupId, string publicKey, string privateKey)
        {
            // A blank group id is ignored. Null or blank keys are still stored: GetGroupKeysAsync
            // treats a blank public key as a miss, and TryGetCachedPrivateKey treats a blank
            // private key as a miss, so a half-filled entry does not block a database lookup.
            if (string.IsNullOrWhiteSpace(groupId))
            {
                return;
            }

            PeerSessionIdHelper.PutUnderCanonicalAliases(GroupKeyCache, groupId, (publicKey, privateKey));
        }

        /// <summary>
        /// With no connection, the lookup checks the cache and then opens the logged-in user's
        /// database, but only if DatabaseKeyManager is initialized.
        /// </summary>
        public static string TryResolveGroupPrivateKey(string groupId) =>
            ResolveGroupPrivateKey(groupId, null, null);

        /// <summary>
        /// If the connection is non-null and accountUid is non-blank, only that connection is
        /// queried after the cache. A miss there returns null without falling back to the default
        /// database.
        /// </summary>
        public static string TryResolveGroupPrivateKey(string groupId, Microsoft.Data.Sqlite.SqliteConnection connection, string accountUid) =>
            ResolveGroupPrivateKey(groupId, connection, accountUid);

        /// <summary>
        /// Encrypts the body with the group RSA public key unless <see cref="MobileTcpDebugLoginSettings.ForcePlaintextMessages"/> is set.
        /// </summary>
        public static async Task<string> SendTextAsync(
            string groupId,
            string plainText,
            string senderDisplayName,
            QuoteMeta quoteMeta = null,
            ForwardMeta forwardMeta = null,
            string[] atUserIds = null,
            string fingerPrint = null,
            CancellationToken cancellationToken = default)
        {
            // A blank fingerprint is replaced with a new one. The returned string is the
            // fingerprint actually used, which lets callers keep track of a generated value.
            var self = MobileTcpDebugLoginSettings.LoginUserId;
            fingerPrint = string.IsNullOrWhiteSpace(fingerPrint) ? Protocal.GenFingerPrint() : fingerPrint;
            // The @ ids go into the body here. The check below only decides whether to log them.
            var body = MsgBody4Group.CreateText(self, senderDisplayName, groupId, plainText, atUserIds);
            body.Apply(quoteMeta, forwardMeta);
            if (atUserIds != null && atUserIds.Length > 0)
            {
                MobileTcpDebugLoginService.LogStatic($"group send text gid={groupId}, at=[{string.Join(",", atUserIds)}]");
            }

            return await SendBodyAsync(body, groupId, fingerPrint, "text", cancellationToken);
        }

        public static Task<string> SendTypingAsync(string groupId, string senderDisplayName, CancellationToken cancellationToken = default)
        {
            // Typing gets a fresh fingerprint and no parent fingerprint. SendBodyAsync leaves
            // typing unencrypted and does not queue it for QoS resend.
            var self = MobileTcpDebugLoginSettings.LoginUserId;
            var fp = Protocal.GenFingerPrint();
            var body = MsgBody4Group.CreatePayload(self, senderDisplayName, groupId, ImTypingService.BuildWirePayload(), MobileTcpConst.MsgTypeTyping);
            return SendBodyAsync(body, groupId, fp, "typing", cancellationToken, assignParentFingerPrint: false);
        }

        public static async Task<string> SendEditAsync(string groupId, EditMessageData editData, string senderDisplayName, CancellationToken cancellationToken = default)
        {
            // Edits get a fresh fingerprint, and assignParentFingerPrint is false, so the body's
            // parent fingerprint is left as CreatePayload set it. The edit is still encrypted and
            // QoS-tracked.
            var self = MobileTcpDebugLoginSettings.LoginUserId;
            var fp = Protocal.GenFingerPrint();
            var body = MsgBody4Group.CreatePayload(self, senderDisplayName, groupId, editData.ToJson(), MobileTcpConst.MsgTypeEdit);
            return await SendBodyAsync(body, groupId, fp, "edit", cancellationToken, assignParentFingerPrint: false);
        }

        public static async Task<string> SendMultiDeletionsAsync(string groupId, MultiMessagesDelMeta deleteMeta, string senderDisplayName, CancellationToken cancellationToken = default)
        {
            // Deletion notices follow the same path as edits: new fingerprint, no parent
            // fingerprint assigned, encrypted, QoS-tracked.
            var self = MobileTcpDebugLoginSettings.LoginUserId;
            var fp = Protocal.GenFingerPrint();
            var body = MsgBody4Group.CreatePayload(self, senderDisplayName, groupId, deleteMeta.ToJson(), MobileTcpConst.MsgTypeMultiDeletions);
            return await SendBodyAsync(body, groupId, fp, "multi_deletions", cancellationToken, assignParentFingerPrint: false);
        }

        public static async Task<string> SendFaceReplyAsync(string groupId, ReplayFaceData faceReplyData, string senderDisplayName, CancellationToken cancellationToken = default)
        {
            // Face replies follow the edit path as well. Only the payload JSON and the message
            // type differ.
            var self = MobileTcpDebugLoginSettings.LoginUserId;
            var fp = Protocal.GenFingerPrint();
            var body = MsgBody4Group.CreatePayload(self, senderDisplayName, groupId, faceReplyData.ToJson(), MobileTcpConst.MsgTypeFaceReply);
            return await SendBodyAsync(body, groupId, fp, "face_reply", cancellationToken, assignParentFingerPrint: false);
        }

        public static async Task<string> SendLottieAsync(
            string groupId,
            LottieMeta lottieMeta,
            string senderDisplayName,
            string fingerPrint = null,
            QuoteMeta quoteMeta = null,
            ForwardMeta forwardMeta = null,
            CancellationToken cancellationToken = default)
        {
            // Like text, a blank fingerprint is generated here. The fingerprint also becomes the
            // parent fingerprint because the default assignParentFingerPrint is true.
            var self = MobileTcpDebugLoginSettings.LoginUserId;
            fingerPrint = string.IsNullOrWhiteSpace(fingerPrint) ? Protocal.GenFingerPrint() : fingerPrint;
            var body = MsgBody4Group.CreatePayload(self, senderDisplayName, groupId, lottieMeta.ToJson(), MobileTcpConst.MsgTypeLottie);
            body.Apply(quoteMeta, forwardMeta);
            return await SendBodyAsync(body, groupId, fingerPrint, "lottie", cancellationToken);
        }

        public static async Task<string> SendImageAsync(
            string groupId,
            ImageMeta imageMeta,
            string senderDisplayName,
            string fingerPrint,
            QuoteMeta quoteMeta = null,
            ForwardMeta forwardMeta = null,
            CancellationToken cancellationToken = default)
        {
            // The caller's fingerprint is used without a blank check, unlike the text and lottie
            // senders. It becomes both the protocol fingerprint and the parent fingerprint.
            var self = MobileTcpDebugLoginSettings.LoginUserId;
            var body = MsgBody4Group.CreatePayload(self, senderDisplayName, groupId, imageMeta.ToJson(), MobileTcpConst.MsgTypeImage);
            body.Apply(quoteMeta, forwardMeta);
            return await SendBodyAsync(body, groupId, fingerPrint, "image", cancellationToken);
        }

        public static async Task<string> SendVoiceAsync(
            string groupId,
            VoiceMeta voiceMeta,
            string senderDisplayName,
            string fingerPrint,
            CancellationToken cancellationToken = default)
        {
            // Voice takes no quote or forward metadata. Otherwise it matches the image path,
            // including passing the caller's fingerprint through unchanged.
            var self = MobileTcpDebugLoginSettings.LoginUserId;
            var body = MsgBody4Group.CreatePayload(self, senderDisplayName, groupId, voiceMeta.ToJson(), MobileTcpConst.MsgTypeVoice);
            return await SendBodyAsync(body, groupId, fingerPrint, "voice", cancellationToken);
        }

        public static async Task<string> SendShortVideoAsync(
            string groupId,
            FileMeta fileMeta,
            string senderDisplayName,
            string fingerPrint,
            QuoteMeta quoteMeta = null,
            ForwardMeta forwardMeta = null,
            CancellationToken cancellationToken = default)
        {
            // Short video serializes a FileMeta like the file sender below. Only the message type
            // tells the two apart on the wire.
            var self = MobileTcpDebugLoginSettings.LoginUserId;
            var body = MsgBody4Group.CreatePayload(self, senderDisplayName, groupId, fileMeta.ToJson(), MobileTcpConst.MsgTypeShortVideo);
            body.Apply(quoteMeta, forwardMeta);
            return await SendBodyAsync(body, groupId, fingerPrint, "shortvideo", cancellationToken);
        }

        public static async Task<string> SendFileAsync(
            string groupId,
            FileMeta fileMeta,
            string senderDisplayName,
            string fingerPrint,
            QuoteMeta quoteMeta = null,
            ForwardMeta forwardMeta = null,
            CancellationToken cancellationToken = default)
        {
            // Same flow as short video, with MsgTypeFile as the type.
            var self = MobileTcpDebugLoginSettings.LoginUserId;
            var body = MsgBody4Group.CreatePayload(self, senderDisplayName, groupId, fileMeta.ToJson(), MobileTcpConst.MsgTypeFile);
            body.Apply(quoteMeta, forwardMeta);
            return await SendBodyAsync(body, groupId, fingerPrint, "file", cancellationToken);
        }

        public static async Task<string> SendContactAsync(
            string groupId,
            ContactMeta contactMeta,
            string senderDisplayName,
            string fingerPrint,
            QuoteMeta quoteMeta = null,
            ForwardMeta forwardMeta = null,
            CancellationToken cancellationToken = default)
        {
            // The contact card travels as the JSON of ContactMeta. Quote and forward data are
            // applied before SendBodyAsync encrypts the message.
            var self = MobileTcpDebugLoginSettings.LoginUserId;
            var body = MsgBody4Group.CreatePayload(self, senderDisplayName, groupId, contactMeta.ToJson(), MobileTcpConst.MsgTypeContact);
            body.Apply(quoteMeta, forwardMeta);
            return await SendBodyAsync(body, groupId, fingerPrint, "contact", cancellationToken);
        }

        /// <summary>
        /// 入会语音聊天记录（ty=101）。
        /// </summary>
        public static async Task<string> SendGroupVoipRecordAsync(
            string groupId,
            GroupVoipRecordMeta voipMeta,
            string senderDisplayName,
            string fingerPrint = null,
            CancellationToken cancellationToken = default)
        {
            // A blank fingerprint is generated here, the same as for text and lottie.
            var self = MobileTcpDebugLoginSettings.LoginUserId;
            fingerPrint = string.IsNullOrWhiteSpace(fingerPrint) ? Protocal.GenFingerPrint() : fingerPrint;
            var body = MsgBody4Group.CreatePayload(self, senderDisplayName, groupId, voipMeta.ToJson(), MobileTcpConst.MsgTypeGroupVoipRecord);
            return await SendBodyAsync(body, groupId, fingerPrint, "group_voip_record", cancellationToken);
        }

        /// <summary>
        /// 发送群聊已读回执（ty=94）。
        /// </summary>
        public static Task<string> SendReadReceiptAsync(
            string groupId,
            string senderDisplayName,
            long readTimestampMs,
            CancellationToken cancellationToken = default)
        {
            // The payload carries the read timestamp and the group chat type. ParseIncoming
            // accepts read receipts even when their plaintext is empty.
            var self = MobileTcpDebugLoginSettings.LoginUserId;
            var payload = ChatReadReceiptService.BuildReadReceiptPayload(
                readTimestampMs,
                groupId,
                MobileTcpConst.ChatTypeGroupInt);
            var body = MsgBody4Group.CreatePayload(self, senderDisplayName, groupId, payload, MobileTcpConst.MsgTypeRead);
            var fp = Protocal.GenFingerPrint();
            return SendBodyAsync(body, groupId, fp, "read", cancellationToken, assignParentFingerPrint: false);
        }

        /// <summary>
        /// 发送群聊清理指定消息通知（ty=93）。
        /// </summary>
        public static Task<string> SendClearMessageAsync(
            string groupId,
            string contentJson,
            string senderDisplayName,
            CancellationToken cancellationToken = default)
        {
            // contentJson is sent as given. Unlike the read receipt, the default
            // assignParentFingerPrint stays true, so the new fingerprint also becomes the parent
            // fingerprint.
            var self = MobileTcpDebugLoginSettings.LoginUserId;
            var body = MsgBody4Group.CreatePayload(self, senderDisplayName, groupId, contentJson, MobileTcpConst.MsgTypeClearMessage);
            var fp = Protocal.GenFingerPrint();
            return SendBodyAsync(body, groupId, fp, "clear_msg", cancellationToken);
        }

        /// <summary>
        /// The order of steps matters. The valid time and encryption must change the body before
        /// ToJson, and the fingerprint must be registered before sending. Because encryption
        /// replaces body.Message in place, passing the same body in twice would encrypt ciphertext.
        /// </summary>
        private static async Task<string> SendBodyAsync(
            MsgBody4Group body,
            string groupId,
            string fingerPrint,
            string logKind,
            CancellationToken cancellationToken,
            bool assignParentFingerPrint = true)
        {
            // Every group message is addressed to the server user, never to the group. The group
            // id travels inside the body.
            const string defaultReceiver = MobileTcpConst.ServerUserId;
            var session = MobileTcpDebugLoginService.Instance;
            // The method fails fast with a localized error when there is no login, no client, or a
            // disconnected client. Nothing is registered or queued in that case.
            if (!session.IsLoggedIn || session.Client == null || !session.Client.IsConnected)
            {
                throw new InvalidOperationException(L10n.S("TcpErr_MobileTcpOffline"));
            }

            if (assignParentFingerPrint)
            {
                body.ParentFingerPrint = fingerPrint;
            }

            // The valid time is set before serialization, so it is part of the JSON that goes out.
            ImAutoClearService.ApplyValidTime(body, groupId);
            await ApplyEncryptionAsync(body, groupId, cancellationToken);
            var dataContent = body.ToJson();
            var fromUid = MobileTcpDebugLoginSettings.LoginUserId;
            // Typing is the only type sent without QoS. It is sent fire-and-forget and never put
            // in the resend queue.
            var useQos = body.MessageType != MobileTcpConst.MsgTypeTyping;
            var protocal = ProtocalFactory.CreateCommonData(dataContent, fromUid, defaultReceiver, useQos, fingerPrint, UserProtocalsType.Mt44OfGroupChatMsgAToServer);
            // The fingerprint is registered before the send. If SendAsync throws, it is removed
            // again before the exception is rethrown, so a failed send leaves no fingerprint
            // registered and no QoS entry.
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

            // Queued for QoS only after SendAsync has returned without error.
            if (useQos)
            {
                QosSendService.Instance.Put(protocal);
            }

            // The mode is worked out from the body after encryption. A typing body or a
            // forced-plaintext body reports "plaintext", and an RSA-encrypted body reports
            // "encrypted". The value is used only for the log line.
            var mode = MobileTcpDebugLoginSettings.ForcePlaintextMessages ||
                       !RsaEncryptionHelper.LooksLikeEncryptedPayload(body.Message)
                ? "plaintext"
                : "encrypted";
            MobileTcpDebugLoginService.LogStatic($"sent group {logKind} mode={mode}, gid={groupId}, to={defaultReceiver}, fp={fingerPrint}, len={dataContent?.Length ?? 0}");
            return fingerPrint;
        }

        public static ImIncomingGroupMessage ParseIncoming(Protocal protocal)
        {
            // Drop logging for the early rejections below happens only for Mt44 and Mt45. Other
            // Typeu values, such as -1, are dropped silently until the chat type is known.
            var releaseGroupDiag = protocal.Typeu == UserProtocalsType.Mt44OfGroupChatMsgAToServer ||
                                   protocal.Typeu == UserProtocalsType.Mt45OfGroupChatMsgServerToB;
            // Only protocol type 2 with non-blank data content can hold a group body.
            if (protocal.Type != 2 || string.IsNullOrWhiteSpace(protocal.DataContent))
            {
                return null;
            }

            // Typeu -1 is accepted alongside the two group message types. Any other Typeu belongs
            // to another handler and returns null.
            if (protocal.Typeu != UserProtocalsType.Mt44OfGroupChatMsgAToServer &&
                protocal.Typeu != UserProtocalsType.Mt45OfGroupChatMsgServerToB &&
                protocal.Typeu != -1)
            {
                return null;
            }

            // FromJson returning null is treated as a parse failure, not as an empty message.
            var body = MsgBody4Group.FromJson(protocal.DataContent);
            var diagDecided = releaseGroupDiag;
            if (body == null)
            {
                if (diagDecided)
                {
                    ImParseIncomingDiagnostics.LogGroupDrop(protocal, "json_parse_failed");
                }
                return null;
            }

            // A body whose chat type is not group, for example a friend message sent under an
            // accepted Typeu, is rejected here.
            if (body.ChatType != MobileTcpConst.ChatTypeGroupInt)
            {
                if (diagDecided)
                {
                    ImParseIncomingDiagnostics.LogGroupDrop(protocal, "wrong_chat_type", body.MessageType, $"cy={body.ChatType}");
                }
                return null;
            }

            // Once the body is known to be a group message, every later drop is logged, whatever
            // the Typeu was.
            diagDecided = true;

            // Live location and gift types are rejected by name before the whitelist, so they get
            // their own drop reasons in the log.
            if (MobileTcpConst.IsLiveLocationShareMessageType(body.MessageType))
            {
                ImParseIncomingDiagnostics.LogGroupDrop(
                    protocal,
                    "live_location_share_ignored",
                    body.MessageType,
                    $"gid={body.ToGroupId}, from={body.FromUserId}");
                return null;
            }

            if (MobileTcpConst.IsGiftMessageType(body.MessageType))
            {
                ImParseIncomingDiagnostics.LogGroupDrop(
                    protocal,
                    "gift_ignored",
                    body.MessageType,
                    $"gid={body.ToGroupId}, from={body.FromUserId}");
                return null;
            }

            // This is the whitelist of group message types. Any type not listed, including the
            // system hint type, is logged as unsupported_ty and returns null.
            if (body.MessageType != MobileTcpConst.MsgTypeText &&
                body.MessageType != MobileTcpConst.MsgTypeEdit &&
                body.MessageType != MobileTcpConst.MsgTypeRead &&
                body.MessageType != MobileTcpConst.MsgTypeMultiDeletions &&
                body.MessageType != MobileTcpConst.MsgTypeMultiDeletion &&
                body.MessageType != MobileTcpConst.MsgTypeRevoke &&
                body.MessageType != MobileTcpConst.MsgTypeFaceReply &&
                body.MessageType != MobileTcpConst.MsgTypeLottie &&
                body.MessageType != MobileTcpConst.MsgTypeImage &&
                body.MessageType != MobileTcpConst.MsgTypeVoice &&
                body.MessageType != MobileTcpConst.MsgTypeFile &&
                body.MessageType != MobileTcpConst.MsgTypeContact &&
                body.MessageType != MobileTcpConst.MsgTypeLocation &&
                body.MessageType != MobileTcpConst.MsgTypeShortVideo &&
                body.MessageType != MobileTcpConst.MsgTypeRichText &&
                body.MessageType != MobileTcpConst.MsgTypeSend &&
                body.MessageType != MobileTcpConst.MsgTypeRedEnvelope &&
                body.MessageType != MobileTcpConst.MsgTypeGroupVoipRecord &&
                body.MessageType != MobileTcpConst.MsgTypeClearMessage &&
                body.MessageType != MobileTcpConst.MsgTypeTyping)
            {
                ImParseIncomingDiagnostics.LogGroupDrop(
                    protocal,
                    "unsupported_ty",
                    body.MessageType,
                    $"gid={body.ToGroupId}, from={body.FromUserId}");
                return null;
            }

            var self = MobileTcpDebugLoginSettings.LoginUserId;
            // The body's sender and group id take priority. The protocol's From and To are used
            // only when the body leaves them null.
            var from = body.FromUserId ?? protocal.From;
            var gid = body.ToGroupId ?? protocal.To;
            if (string.IsNullOrWhiteSpace(from) || string.IsNullOrWhiteSpace(gid))
            {
                ImParseIncomingDiagnostics.LogGroupDrop(
                    protocal,
                    "missing_sender_or_group",
                    body.MessageType,
                    $"gid={gid ?? "?"}, from={from ?? "?"}");
                return null;
            }

            // The comparison with the login id is ordinal. A match marks a copy of the user's own
            // message synced from another device.
            var isSelfMultiDevice = string.Equals(from, self, StringComparison.Ordinal);
            // Plaintext falls back to the raw message when decryption is not possible, so the text
            // may still be ciphertext after this line.
            var plainText = DecryptBodyMessage(body, gid, isSelfMultiDevice);
            // Read receipts, clear notices and typing may arrive with an empty message. Every
            // other type is dropped when no text remains.
            if (string.IsNullOrEmpty(plainText) && body.MessageType != MobileTcpConst.MsgTypeRead &&
                body.MessageType != MobileTcpConst.MsgTypeClearMessage &&
                body.MessageType != MobileTcpConst.MsgTypeTyping)
            {
                ImParseIncomingDiagnostics.LogGroupDrop(
                    protocal,
                    "empty_plaintext",
                    body.MessageType,
                    $"gid={gid}, encrypted={RsaEncryptionHelper.LooksLikeEncryptedPayload(body.Message)}");
                return null;
            }

            // For messages from other users, text that still looks encrypted is logged as
            // decrypt_failed together with whether a private key exists. The message is still
            // returned, with the ciphertext as PlainText.
            if (!isSelfMultiDevice && RsaEncryptionHelper.LooksLikeEncryptedPayload(plainText) &&
                body.MessageType != MobileTcpConst.MsgTypeTyping)
            {
                var hasGroupKey = !string.IsNullOrWhiteSpace(TryResolveGroupPrivateKey(gid));
                ImParseIncomingDiagnostics.LogGroupDrop(
                    protocal,
                    "decrypt_failed",
                    body.MessageType,
                    $"gid={gid}, has_group_private_key={hasGroupKey}");
            }

            // FingerPrint and ProtocolFingerPrint both hold the protocol fingerprint.
            // ParentFingerPrint falls back to it when the body has none. The display name falls
            // back to the sender id, and an empty @ list becomes null.
            return new ImIncomingGroupMessage
            {
                FingerPrint = protocal.FingerPrint ?? string.Empty,
                ProtocolFingerPrint = protocal.FingerPrint ?? string.Empty,
                ParentFingerPrint = !string.IsNullOrWhiteSpace(body.ParentFingerPrint)
                    ? body.ParentFingerPrint
                    : protocal.FingerPrint ?? string.Empty,
                FromUserId = from,
                GroupId = gid,
                SenderDisplayName = string.IsNullOrWhiteSpace(body.NickName) ? from : body.NickName,
                PlainText = plainText,
                MessageType = body.MessageType,
                ServerTimestamp = protocal.Sm,
                IsSelfMultiDeviceSync = isSelfMultiDevice,
                QuoteMeta = QuoteMeta.FromBody(body),
                ForwardMeta = ForwardMeta.FromBody(body),
                ValidTime = body.ValidTime,
                AtUserIds = body.At is { Length: > 0 } ? body.At : null
            };
        }

        private static async Task ApplyEncryptionAsync(MsgBody4Group body, string groupId, CancellationToken cancellationToken)
        {
            // With forced plaintext, or for typing, the message is left unencrypted. SyncMessage
            // is still cleared on this path.
            if (MobileTcpDebugLoginSettings.ForcePlaintextMessages ||
                body.MessageType == MobileTcpConst.MsgTypeTyping)
            {
                body.SyncMessage = string.Empty;
                return;
            }

            // The local RSA keys must exist, even though only the group public key is used below.
            if (!ImFriendChatService.HasLocalRsaKeys)
            {
                throw new InvalidOperationException(L10n.S("TcpErr_LocalRsaMissingGroup"));
            }

            // A missing or blank public key throws a localized error naming the group. The message
            // is never sent unencrypted as a fallback.
            var (publicKey, _) = await GetGroupKeysAsync(groupId, cancellationToken);
            if (string.IsNullOrWhiteSpace(publicKey))
            {
                throw new InvalidOperationException(L10n.F("TcpErr_GroupPubkeyMissing", groupId));
            }

            // An empty cipher is treated as failure and throws. Any exception from EncryptMessage
            // itself propagates to the sender.
            var cipher = RsaEncryptionHelper.EncryptMessage(body.Message, publicKey);
            if (string.IsNullOrEmpty(cipher))
            {
                throw new InvalidOperationException(L10n.S("TcpErr_GroupRsaFailed"));
            }

            body.Message = cipher;
            // SyncMessage is emptied on every path, so only the encrypted Message goes out.
            body.SyncMessage = string.Empty;
        }

        private static string DecryptBodyMessage(MsgBody4Group body, string groupId, bool isSelfMultiDevice)
        {
            // Typing payloads are never encrypted, so they are returned as they arrive.
            if (body.MessageType == MobileTcpConst.MsgTypeTyping)
            {
                return body.Message;
            }

            // Decryption is tried only when a private key resolves, the message is non-blank, and
            // it looks encrypted. There is no try/catch here, so an exception from DecryptMessage
            // reaches ParseIncoming's caller.
            var privateKey = TryResolveGroupPrivateKey(groupId);
            if (!string.IsNullOrWhiteSpace(privateKey) &&
                !string.IsNullOrWhiteSpace(body.Message) &&
                RsaEncryptionHelper.LooksLikeEncryptedPayload(body.Message))
            {
                var plain = RsaEncryptionHelper.DecryptMessage(body.Message, privateKey);
                if (!string.IsNullOrEmpty(plain))
                {
                    return plain;
                }
            }

            // When there is no key, the text is not ciphertext, or decryption returns empty, the
            // raw message is returned unchanged.
            return body.Message;
        }

        private static async Task<(string PublicKey, string PrivateKey)> GetGroupKeysAsync(string groupId, CancellationToken cancellationToken)
        {
            // A cached entry counts only when its public key is non-blank. An entry holding just a
            // private key still triggers the database lookup.
            if (PeerSessionIdHelper.TryGetUnderCanonicalAliases(GroupKeyCache, groupId, out var cached) &&
                !string.IsNullOrWhiteSpace(cached.PublicKey))
            {
                return cached;
            }

            // This is the only cancellation check. The database query that follows is synchronous.
            cancellationToken.ThrowIfCancellationRequested();
            // The logged-in user's database is opened without a try/catch, so an open or query
            // failure propagates to the sender. A hit also refreshes the cache.
            if (DatabaseKeyManager.IsInitialized)
            {
                using var db = LocalDbContext.Open(MobileTcpDebugLoginSettings.LoginUserId);
                var uid = MobileTcpDebugLoginSettings.LoginUserId;
                if (GroupRepository.TryGetKeys(db.Connection, uid, groupId, out var publicKey, out var privateKey))
                {
                    CacheGroupKeys(groupId, publicKey, privateKey);
                    return (publicKey, privateKey);
                }
            }

            // A miss returns nulls, which ApplyEncryptionAsync turns into the group public key
            // error.
            return (null, null);
        }

        private static string ResolveGroupPrivateKey(
            string groupId,
            Microsoft.Data.Sqlite.SqliteConnection connection,
            string accountUid)
        {
            // The lookup order is: blank id, then cache, then the caller's connection if one is
            // given, then the default database. Each step returns as soon as it has an answer.
            if (string.IsNullOrWhiteSpace(groupId))
            {
                return null;
            }

            if (TryGetCachedPrivateKey(groupId, out var cached))
            {
                return cached;
            }

            // A connection alone is not enough: a blank accountUid sends the lookup on to the
            // default database branch instead.
            if (connection is not null && !string.IsNullOrWhiteSpace(accountUid))
            {
                if (GroupRepository.TryGetKeys(connection, accountUid, groupId, out var publicKey, out var privateKey))
                {
                    CacheGroupKeys(groupId, publicKey, privateKey);
                    return privateKey;
                }

                return null;
            }

            // Without an initialized key manager the local database cannot be used, so the lookup
            // ends with null.
            if (!DatabaseKeyManager.IsInitialized)
            {
                return null;
            }

            // Failures while opening or querying are logged and turned into null. This lets
            // ParseIncoming and ResolveStoredPlainText keep going without a key.
            try
            {
                using var db = LocalDbContext.Open(MobileTcpDebugLoginSettings.LoginUserId);
                var uid = MobileTcpDebugLoginSettings.LoginUserId;
                if (GroupRepository.TryGetKeys(db.Connection, uid, groupId, out var publicKey, out var privateKey))
                {
                    CacheGroupKeys(groupId, publicKey, privateKey);
                    return privateKey;
                }
            }
            catch (Exception ex)
            {
                MobileTcpDebugLoginService.LogStatic("load group private_key failed: " + ex.Message);
            }

            return null;
        }

        private static bool TryGetCachedPrivateKey(string groupId, out string privateKey)
        {
            privateKey = null;
            // A miss, or an entry with a blank private key, returns false with privateKey set to
            // null.
            if (!PeerSessionIdHelper.TryGetUnderCanonicalAliases(GroupKeyCache, groupId, out var cached) ||
                string.IsNullOrWhiteSpace(cached.PrivateKey))
            {
                return false;
            }

            privateKey = cached.PrivateKey;
            return true;
        }

        /// <summary>
        /// Public cipher stored in SQLite: RSA-decrypt when the body is ciphertext, otherwise show plain text as-is.
        /// </summary>
        public static string ResolveStoredPlainText(string groupId, int msgType, string storedText)
        {
            // Blank stored text becomes an empty string, and typing is returned as stored. For
            // example, null gives "" and a typing payload is never decrypted.
            if (string.IsNullOrWhiteSpace(storedText) ||
                msgType == MobileTcpConst.MsgTypeTyping)
            {
                return storedText ?? string.Empty;
            }

            // Stored text that does not look encrypted is shown exactly as saved.
            if (!RsaEncryptionHelper.LooksLikeEncryptedPayload(storedText))
            {
                return storedText;
            }

            // Stored ciphertext with no resolvable key is returned as is, so the caller sees the
            // ciphertext, not an error.
            var key = TryResolveGroupPrivateKey(groupId);
            if (string.IsNullOrWhiteSpace(key))
            {
                return storedText;
            }

            // Unlike DecryptBodyMessage, an exception or an empty result from decryption falls
            // back to the stored text.
            try
            {
                var plain = RsaEncryptionHelper.DecryptMessage(storedText, key);
                return string.IsNullOrEmpty(plain) ? storedText : plain;
            }
            catch
            {
                return storedText;
            }
        }
    }
}
