/*
 * Sends outgoing chat messages and signals over the mobile TCP connection by routing each one to
 * the group, guest or friend chat service, and records sent messages in the local database with a
 * matching conversation-list entry. Every public method checks IsOnline first: the
 * result-returning ones fail with the offline text, while typing just returns. Messages are stored
 * by PersistOutgoing either before the network send, so a thrown send can mark that row SendFailed
 * by fingerprint, or after it, under the fingerprint the send returns. Exceptions are caught and
 * turned into user-facing text by MapSendError instead of propagating. IsGuestTarget picks the
 * non-group route and the list alarm type.
 */
using System;
using System.Threading.Tasks;
using PigeonChat.LocalDb;
using PigeonChat.Localization;
using PigeonChat.Models;
using PigeonChat.MobileTcp;
using PigeonChat.MobileTcp.Models;
using PigeonChat.Utils;

namespace PigeonChat.Services;

/// <summary>
/// TCP 发消息统一入口：发送前后写本地库并更新会话列表。
/// </summary>
public sealed class ChatSendService : IChatSendService
{
    /// <summary>
    /// All three conditions must hold; a null Client makes the `?.IsConnected ?? false` part false,
    /// so a missing client counts as offline.
    /// </summary>
    public bool IsOnline =>
        MobileTcpDebugLoginSettings.Enabled
        && MobileTcpDebugLoginService.Instance.IsLoggedIn
        && (MobileTcpDebugLoginService.Instance.Client?.IsConnected ?? false);

    /// <summary>
    /// The only send here that makes its own fingerprint: it writes the row first, then sends, and
    /// on success returns that fingerprint.
    /// </summary>
    public async Task<ChatSendResult> SendTextAsync(
        ChatSendTarget target,
        string text,
        string senderDisplayName,
        QuoteMeta? quoteMeta = null,
        ForwardMeta? forwardMeta = null,
        long? dateMs = null,
        string[]? atUserIds = null)
    {
        if (!IsOnline)
            return ChatSendResult.Fail(L10n.S("TcpErr_MobileTcpOffline"));

        // Two limits are checked, one through IsOutgoingTextTooLong and one on the UTF-8 byte size
        // with 12288 passed as the limit; failing either returns before anything is written or
        // sent.
        if (ChatMessageTextHelper.IsOutgoingTextTooLong(text)
            || ChatMessageTextHelper.IsOutgoingTextTooLargeUtf8(text, 12288))
            return ChatSendResult.Fail(L10n.S("TcpErr_TextTooLong"));

        // The same fingerprint keys the local row and the network send, so the failure update in
        // the catch finds the row written just below.
        var fingerPrint = Protocal.GenFingerPrint();
        var stamp = ResolveOutgoingDateMs(dateMs);
        // The row is written before the send so the message appears at once; it is left as written
        // on success and marked SendFailed only if the send throws.
        PersistOutgoing(target, text, fingerPrint, senderDisplayName, MobileTcpConst.MsgTypeText, quoteMeta, forwardMeta, stamp);

        try
        {
            // Route order used by every send here: group first, then guest (which IsGuestTarget
            // only reports for non-groups), and friend for the rest.
            if (target.IsGroup)
            {
                await ImGroupChatService.SendTextAsync(
                    target.SessionId, text, senderDisplayName, quoteMeta, forwardMeta,
                    atUserIds: target.IsGroup ? atUserIds : null,
                    fingerPrint: fingerPrint).ConfigureAwait(false);
            }
            else if (IsGuestTarget(target))
            {
                await ImGuestChatService.SendTextAsync(
                    target.SessionId, text, senderDisplayName, quoteMeta, forwardMeta, fingerPrint: fingerPrint).ConfigureAwait(false);
            }
            else
            {
                // The friend service takes no sender display name, unlike the group and guest
                // calls.
                await ImFriendChatService.SendTextAsync(target.SessionId, text, quoteMeta, forwardMeta, fingerPrint: fingerPrint).ConfigureAwait(false);
            }

            return ChatSendResult.Ok(fingerPrint);
        }
        catch (Exception ex)
        {
            // The row is marked failed, and the caller still gets a Fail result with the mapped
            // message.
            LocalDbService.TryUpdateOutgoingSendStatus(
                MobileTcpDebugLoginSettings.LoginUserId,
                fingerPrint,
                ChatMessageSendStatus.SendFailed);
            return ChatSendResult.Fail(MapSendError(ex));
        }
    }

    /// <summary>
    /// Uploads the voice file, sends, and only then writes the row, under the fingerprint the
    /// service returns. If the upload or send throws, nothing has been written, so the catch has no
    /// row to mark.
    /// </summary>
    public async Task<ChatSendResult> SendVoiceAsync(
        ChatSendTarget target,
        VoiceMeta voiceMeta,
        string localCachePath,
        string pathSegment,
        string senderDisplayName,
        string fingerPrint,
        long? dateMs = null)
    {
        if (!IsOnline)
            return ChatSendResult.Fail(L10n.S("TcpErr_MobileTcpOffline"));

        try
        {
            // The stamp is fixed before the upload, so a slow upload does not move the message's
            // time on the timeline.
            var stamp = ResolveOutgoingDateMs(dateMs);
            await ImVoiceService.UploadVoiceAsync(localCachePath, pathSegment).ConfigureAwait(false);
            // The stored body is the JSON form of the voice metadata, and the preview is built
            // from it with the voice message type.
            var payload = voiceMeta.ToJson();

            string outFp;
            if (target.IsGroup)
                outFp = await ImGroupChatService.SendVoiceAsync(
                    target.SessionId, voiceMeta, senderDisplayName, fingerPrint).ConfigureAwait(false);
            else if (IsGuestTarget(target))
                outFp = await ImGuestChatService.SendVoiceAsync(
                    target.SessionId, voiceMeta, fingerPrint, senderDisplayName).ConfigureAwait(false);
            else
                outFp = await ImFriendChatService.SendVoiceAsync(target.SessionId, voiceMeta, fingerPrint).ConfigureAwait(false);

            PersistOutgoing(target, payload, outFp, senderDisplayName, MobileTcpConst.MsgTypeVoice, dateMs: stamp);
            return ChatSendResult.Ok(outFp);
        }
        catch (Exception ex)
        {
            return ChatSendResult.Fail(MapSendError(ex));
        }
    }

    /// <summary>
    /// When skipUpload is true no upload happens and only the message is written and sent. The row
    /// is written after the upload and before the send.
    /// </summary>
    public async Task<ChatSendResult> SendImageAsync(
        ChatSendTarget target,
        ImageMeta imageMeta,
        string localCachePath,
        string pathSegment,
        string senderDisplayName,
        string fingerPrint,
        bool skipUpload = false,
        long? dateMs = null,
        QuoteMeta? quoteMeta = null,
        ForwardMeta? forwardMeta = null)
    {
        if (!IsOnline)
            return ChatSendResult.Fail(L10n.S("TcpErr_MobileTcpOffline"));

        var stamp = ResolveOutgoingDateMs(dateMs);
        var payload = imageMeta.ToJson();
        // Tracks whether a row exists, so the catch marks SendFailed only then; an upload failure
        // leaves no row behind.
        var persisted = false;
        try
        {
            if (!skipUpload)
                await ImImageService.UploadChatImageAsync(localCachePath, pathSegment).ConfigureAwait(false);

            // Written under the caller's fingerprint, which is also passed to the send below, so
            // the failure update can find this row.
            PersistOutgoing(target, payload, fingerPrint, senderDisplayName, MobileTcpConst.MsgTypeImage, quoteMeta, forwardMeta, stamp);
            persisted = true;

            string outFp;
            if (target.IsGroup)
                outFp = await ImGroupChatService.SendImageAsync(
                    target.SessionId, imageMeta, senderDisplayName, fingerPrint, quoteMeta, forwardMeta).ConfigureAwait(false);
            else if (IsGuestTarget(target))
                outFp = await ImGuestChatService.SendImageAsync(
                    target.SessionId, imageMeta, fingerPrint, senderDisplayName, quoteMeta, forwardMeta).ConfigureAwait(false);
            else
                outFp = await ImFriendChatService.SendImageAsync(target.SessionId, imageMeta, fingerPrint, quoteMeta, forwardMeta).ConfigureAwait(false);

            // Returns the fingerprint reported by the service.
            return ChatSendResult.Ok(outFp);
        }
        catch (Exception ex)
        {
            if (persisted)
            {
                LocalDbService.TryUpdateOutgoingSendStatus(
                    MobileTcpDebugLoginSettings.LoginUserId,
                    fingerPrint,
                    ChatMessageSendStatus.SendFailed);
            }

            return ChatSendResult.Fail(MapSendError(ex));
        }
    }

    /// <summary>
    /// Sends a short-video message from existing file metadata with no upload step; otherwise it
    /// follows the image flow of write, send, and mark failed on error.
    /// </summary>
    public async Task<ChatSendResult> SendShortVideoForwardAsync(
        ChatSendTarget target,
        FileMeta fileMeta,
        string senderDisplayName,
        string fingerPrint,
        long? dateMs = null,
        QuoteMeta? quoteMeta = null,
        ForwardMeta? forwardMeta = null)
    {
        if (!IsOnline)
            return ChatSendResult.Fail(L10n.S("TcpErr_MobileTcpOffline"));

        var payload = fileMeta.ToJson();
        var stamp = ResolveOutgoingDateMs(dateMs);
        var persisted = false;
        try
        {
            // Once this returns the row exists, and the flag below lets the catch mark it
            // SendFailed if the send throws.
            PersistOutgoing(target, payload, fingerPrint, senderDisplayName, MobileTcpConst.MsgTypeShortVideo, quoteMeta, forwardMeta, stamp);
            persisted = true;

            string outFp;
            if (target.IsGroup)
                outFp = await ImGroupChatService.SendShortVideoAsync(
                    target.SessionId, fileMeta, senderDisplayName, fingerPrint, quoteMeta, forwardMeta).ConfigureAwait(false);
            else if (IsGuestTarget(target))
                outFp = await ImGuestChatService.SendShortVideoAsync(
                    target.SessionId, fileMeta, fingerPrint, senderDisplayName, quoteMeta, forwardMeta).ConfigureAwait(false);
            else
                outFp = await ImFriendChatService.SendShortVideoAsync(target.SessionId, fileMeta, fingerPrint, quoteMeta, forwardMeta).ConfigureAwait(false);

            return ChatSendResult.Ok(outFp);
        }
        catch (Exception ex)
        {
            if (persisted)
            {
                LocalDbService.TryUpdateOutgoingSendStatus(
                    MobileTcpDebugLoginSettings.LoginUserId,
                    fingerPrint,
                    ChatMessageSendStatus.SendFailed);
            }

            return ChatSendResult.Fail(MapSendError(ex));
        }
    }

    /// <summary>
    /// Uploads the thumbnail, then the video, schedules the local video to be sealed, writes the
    /// row, and sends. The stamp actually saved is returned in the result alongside the
    /// fingerprint.
    /// </summary>
    public async Task<ChatSendResult> SendShortVideoAsync(
        ChatSendTarget target,
        FileMeta fileMeta,
        PreparedOutgoingShortVideo prepared,
        string pathSegment,
        string senderDisplayName,
        string fingerPrint,
        IProgress<FileDownloadProgress>? uploadProgress = null,
        long? dateMs = null,
        StreamPauseGate? uploadPauseGate = null,
        System.Threading.CancellationToken cancellationToken = default)
    {
        if (!IsOnline)
            return ChatSendResult.Fail(L10n.S("TcpErr_MobileTcpOffline"));

        var payload = fileMeta.ToJson();
        var persisted = false;
        try
        {
            // A zero-progress report goes out before any upload; TotalBytes is null when
            // FileLength is 0 or less, so the size shows as unknown rather than as 0.
            uploadProgress?.Report(new FileDownloadProgress
            {
                BytesReceived = 0,
                TotalBytes = prepared.FileLength > 0 ? prepared.FileLength : null,
                Percent = 0,
                BytesPerSecond = 0
            });

            // The thumbnail goes first, keyed by the file's MD5; a cancellation or failure here
            // throws into the catch before the video upload or any write.
            await ImShortVideoService.UploadThumbAsync(
                prepared.ThumbLocalPath,
                pathSegment,
                prepared.FileMd5,
                cancellationToken).ConfigureAwait(false);

            // Progress, the pause gate and the cancellation token apply only to the video upload,
            // which is also given the fingerprint.
            await ImShortVideoService.UploadVideoAsync(
                prepared.LocalVideoPath,
                pathSegment,
                uploadProgress,
                cancellationToken,
                uploadPauseGate,
                fingerPrint).ConfigureAwait(false);

            // 用户侧已落地：上传成功后封存本地视频明文
            LocalMediaCrypto.ScheduleSealInPlace(prepared.LocalVideoPath);

            // Passing null makes PersistOutgoing stamp the row with the server clock at this
            // moment, after both uploads have finished; the dateMs argument plays no part in this
            // method.
            var savedStamp = PersistOutgoing(target, payload, fingerPrint, senderDisplayName, MobileTcpConst.MsgTypeShortVideo, dateMs: null);
            persisted = true;

            string outFp;
            if (target.IsGroup)
                outFp = await ImGroupChatService.SendShortVideoAsync(
                    target.SessionId, fileMeta, senderDisplayName, fingerPrint).ConfigureAwait(false);
            else if (IsGuestTarget(target))
                outFp = await ImGuestChatService.SendShortVideoAsync(
                    target.SessionId, fileMeta, fingerPrint, senderDisplayName).ConfigureAwait(false);
            else
                outFp = await ImFriendChatService.SendShortVideoAsync(target.SessionId, fileMeta, fingerPrint).ConfigureAwait(false);

            return ChatSendResult.Ok(outFp, savedStamp);
        }
        catch (Exception ex)
        {
            // This method marks failure through ChatMessageQosDeliveryHelper.ApplySendFailed
            // rather than LocalDbService, and it also logs the full exception text.
            if (persisted)
                ChatMessageQosDeliveryHelper.ApplySendFailed(fingerPrint);

            MobileTcpDebugLoginService.LogStatic($"SendShortVideoAsync error: {ex}");

            return ChatSendResult.Fail(MapSendError(ex));
        }
    }

    /// <summary>
    /// The fingerprint is optional and passed on as given, possibly null; the row is written only
    /// after a successful send, under the fingerprint the service returns, so a failed send leaves
    /// nothing stored.
    /// </summary>
    public async Task<ChatSendResult> SendLottieAsync(
        ChatSendTarget target,
        LottieMeta lottieMeta,
        string senderDisplayName,
        long? dateMs = null,
        string? fingerPrint = null,
        QuoteMeta? quoteMeta = null,
        ForwardMeta? forwardMeta = null)
    {
        if (!IsOnline)
            return ChatSendResult.Fail(L10n.S("TcpErr_MobileTcpOffline"));

        try
        {
            var payload = lottieMeta.ToJson();
            var stamp = ResolveOutgoingDateMs(dateMs);
            string outFp;
            if (target.IsGroup)
                outFp = await ImGroupChatService.SendLottieAsync(
                    target.SessionId, lottieMeta, senderDisplayName, fingerPrint, quoteMeta, forwardMeta).ConfigureAwait(false);
            else if (IsGuestTarget(target))
                outFp = await ImGuestChatService.SendLottieAsync(
                    target.SessionId, lottieMeta, senderDisplayName, fingerPrint, quoteMeta, forwardMeta).ConfigureAwait(false);
            else
                outFp = await ImFriendChatService.SendLottieAsync(
                    target.SessionId, lottieMeta, fingerPrint, quoteMeta, forwardMeta).ConfigureAwait(false);

            PersistOutgoing(target, payload, outFp, senderDisplayName, MobileTcpConst.MsgTypeLottie, quoteMeta, forwardMeta, stamp);
            return ChatSendResult.Ok(outFp);
        }
        catch (Exception ex)
        {
            return ChatSendResult.Fail(MapSendError(ex));
        }
    }

    /// <summary>
    /// Contact card: written under the caller's fingerprint before the send and marked SendFailed
    /// if the send throws, the same flow as the image without an upload.
    /// </summary>
    public async Task<ChatSendResult> SendContactAsync(
        ChatSendTarget target,
        ContactMeta contactMeta,
        string senderDisplayName,
        string fingerPrint,
        long? dateMs = null,
        QuoteMeta? quoteMeta = null,
        ForwardMeta? forwardMeta = null)
    {
        if (!IsOnline)
            return ChatSendResult.Fail(L10n.S("TcpErr_MobileTcpOffline"));

        var payload = contactMeta.ToJson();
        var stamp = ResolveOutgoingDateMs(dateMs);
        var persisted = false;
        try
        {
            PersistOutgoing(target, payload, fingerPrint, senderDisplayName, MobileTcpConst.MsgTypeContact, quoteMeta, forwardMeta, stamp);
            persisted = true;

            string outFp;
            if (target.IsGroup)
                outFp = await ImGroupChatService.SendContactAsync(
                    target.SessionId, contactMeta, senderDisplayName, fingerPrint, quoteMeta, forwardMeta).ConfigureAwait(false);
            else if (IsGuestTarget(target))
                outFp = await ImGuestChatService.SendContactAsync(
                    target.SessionId, contactMeta, fingerPrint, senderDisplayName, quoteMeta, forwardMeta).ConfigureAwait(false);
            else
                outFp = await ImFriendChatService.SendContactAsync(
                    target.SessionId, contactMeta, fingerPrint, quoteMeta, forwardMeta).ConfigureAwait(false);

            return ChatSendResult.Ok(outFp);
        }
        catch (Exception ex)
        {
            if (persisted)
            {
                LocalDbService.TryUpdateOutgoingSendStatus(
                    MobileTcpDebugLoginSettings.LoginUserId,
                    fingerPrint,
                    ChatMessageSendStatus.SendFailed);
            }

            return ChatSendResult.Fail(MapSendError(ex));
        }
    }

    /// <summary>
    /// The record of a finished call, which only friends place. Like text it is saved before the
    /// send under the caller's fingerprint, so the caller's own chat and list show it; a failed
    /// send marks that row.
    /// </summary>
    public async Task<ChatSendResult> SendVoipRecordAsync(
        ChatSendTarget target,
        VoipRecordMeta voipMeta,
        string senderDisplayName,
        string fingerPrint,
        long? dateMs = null)
    {
        if (!IsOnline)
            return ChatSendResult.Fail(L10n.S("TcpErr_MobileTcpOffline"));

        // Written outside the try, so the row exists before the send starts; PersistOutgoing still
        // chooses the group, guest or friend storage from the target.
        PersistOutgoing(target, voipMeta.ToJson(), fingerPrint, senderDisplayName, MobileTcpConst.MsgTypeVoipRecord,
            dateMs: ResolveOutgoingDateMs(dateMs));
        try
        {
            // Always sent through the friend service; target.IsGroup is not consulted for the send
            // itself.
            var outFp = await ImFriendChatService.SendVoipRecordAsync(target.SessionId, voipMeta, fingerPrint).ConfigureAwait(false);
            return ChatSendResult.Ok(outFp);
        }
        catch (Exception ex)
        {
            LocalDbService.TryUpdateOutgoingSendStatus(
                MobileTcpDebugLoginSettings.LoginUserId,
                fingerPrint,
                ChatMessageSendStatus.SendFailed);
            return ChatSendResult.Fail(MapSendError(ex));
        }
    }

    /// <summary>
    /// Like the image send but with progress, pause and cancellation on the upload, and it returns
    /// the stamp actually saved.
    /// </summary>
    public async Task<ChatSendResult> SendFileAsync(
        ChatSendTarget target,
        FileMeta fileMeta,
        string localCachePath,
        string pathSegment,
        string senderDisplayName,
        string fingerPrint,
        bool skipUpload = false,
        long? dateMs = null,
        IProgress<FileDownloadProgress>? uploadProgress = null,
        StreamPauseGate? uploadPauseGate = null,
        System.Threading.CancellationToken cancellationToken = default,
        QuoteMeta? quoteMeta = null,
        ForwardMeta? forwardMeta = null)
    {
        if (!IsOnline)
            return ChatSendResult.Fail(L10n.S("TcpErr_MobileTcpOffline"));

        var payload = fileMeta.ToJson();
        // The caller's dateMs is kept only when no upload runs; PersistOutgoing still swaps a null
        // or non-positive value for the server clock.
        var stamp = dateMs;
        var persisted = false;
        try
        {
            if (!skipUpload)
            {
                // Initial zero report; as with the video send, TotalBytes is null for a FileLength
                // of 0 or less.
                uploadProgress?.Report(new FileDownloadProgress
                {
                    BytesReceived = 0,
                    TotalBytes = fileMeta.FileLength > 0 ? fileMeta.FileLength : null,
                    Percent = 0,
                    BytesPerSecond = 0
                });

                await ImFileService.UploadFileAsync(
                    localCachePath,
                    pathSegment,
                    uploadProgress,
                    cancellationToken,
                    uploadPauseGate,
                    fingerPrint).ConfigureAwait(false);
                // After an upload the caller's time is dropped, so the row gets the server-clock
                // time once the upload is done.
                stamp = null;
            }

            // The returned stamp may differ from the one passed in, because PersistOutgoing
            // resolves it and runs it through the monotonic-order helper.
            var savedStamp = PersistOutgoing(
                target,
                payload,
                fingerPrint,
                senderDisplayName,
                MobileTcpConst.MsgTypeFile,
                quoteMeta,
                forwardMeta,
                stamp);
            persisted = true;

            string outFp;
            if (target.IsGroup)
            {
                outFp = await ImGroupChatService.SendFileAsync(
                    target.SessionId,
                    fileMeta,
                    senderDisplayName,
                    fingerPrint,
                    quoteMeta,
                    forwardMeta).ConfigureAwait(false);
            }
            else if (IsGuestTarget(target))
            {
                outFp = await ImGuestChatService.SendFileAsync(
                    target.SessionId,
                    fileMeta,
                    fingerPrint,
                    senderDisplayName,
                    quoteMeta,
                    forwardMeta).ConfigureAwait(false);
            }
            else
            {
                outFp = await ImFriendChatService.SendFileAsync(
                    target.SessionId,
                    fileMeta,
                    fingerPrint,
                    quoteMeta,
                    forwardMeta).ConfigureAwait(false);
            }

            // The saved stamp goes back to the caller with the fingerprint.
            return ChatSendResult.Ok(outFp, savedStamp);
        }
        catch (Exception ex)
        {
            if (persisted)
            {
                LocalDbService.TryUpdateOutgoingSendStatus(
                    MobileTcpDebugLoginSettings.LoginUserId,
                    fingerPrint,
                    ChatMessageSendStatus.SendFailed);
            }

            return ChatSendResult.Fail(MapSendError(ex));
        }
    }

    /// <summary>
    /// Sends an edit to an existing message without writing anything locally here; a success result
    /// carries no fingerprint.
    /// </summary>
    public async Task<ChatSendResult> SendEditAsync(
        ChatSendTarget target,
        EditMessageData editData,
        string senderDisplayName)
    {
        if (!IsOnline)
            return ChatSendResult.Fail(L10n.S("TcpErr_MobileTcpOffline"));

        try
        {
            // The friend edit call takes no sender display name.
            if (target.IsGroup)
                await ImGroupChatService.SendEditAsync(target.SessionId, editData, senderDisplayName).ConfigureAwait(false);
            else if (IsGuestTarget(target))
                await ImGuestChatService.SendEditAsync(target.SessionId, editData, senderDisplayName).ConfigureAwait(false);
            else
                await ImFriendChatService.SendEditAsync(target.SessionId, editData).ConfigureAwait(false);

            return ChatSendResult.Ok();
        }
        catch (Exception ex)
        {
            return ChatSendResult.Fail(MapSendError(ex));
        }
    }

    /// <summary>
    /// Sends a face reply with the same routing as the edit and no local write; failures become a
    /// Fail result with mapped text.
    /// </summary>
    public async Task<ChatSendResult> SendFaceReplyAsync(
        ChatSendTarget target,
        ReplayFaceData faceReplyData,
        string senderDisplayName)
    {
        if (!IsOnline)
            return ChatSendResult.Fail(L10n.S("TcpErr_MobileTcpOffline"));

        try
        {
            if (target.IsGroup)
                await ImGroupChatService.SendFaceReplyAsync(target.SessionId, faceReplyData, senderDisplayName).ConfigureAwait(false);
            else if (IsGuestTarget(target))
                await ImGuestChatService.SendFaceReplyAsync(target.SessionId, faceReplyData, senderDisplayName).ConfigureAwait(false);
            else
                await ImFriendChatService.SendFaceReplyAsync(target.SessionId, faceReplyData).ConfigureAwait(false);

            return ChatSendResult.Ok();
        }
        catch (Exception ex)
        {
            return ChatSendResult.Fail(MapSendError(ex));
        }
    }

    /// <summary>
    /// Best effort: it reports nothing to the caller and swallows every exception after logging it.
    /// </summary>
    public async Task SendTypingAsync(ChatSendTarget target, string senderDisplayName)
    {
        // A blank session id, like being offline, sends nothing.
        if (!IsOnline || string.IsNullOrWhiteSpace(target.SessionId))
            return;

        // Guest sessions never get a typing signal.
        if (!target.IsGroup && IsGuestTarget(target))
            return;

        try
        {
            if (target.IsGroup)
            {
                // If the member count cannot be read (database not ready, no stored row, or an
                // error), no typing is sent; otherwise ImTypingService decides from the count.
                if (!TryGetGroupMemberCount(target.SessionId, out var memberCount)
                    || !ImTypingService.ShouldSendForGroupMemberCount(memberCount))
                    return;

                await ImGroupChatService.SendTypingAsync(target.SessionId, senderDisplayName).ConfigureAwait(false);
                return;
            }

            await ImFriendChatService.SendTypingAsync(target.SessionId).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Only the exception message is logged, not the stack trace.
            MobileTcpDebugLoginService.LogStatic($"send typing failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Reads the group's member count from the locally stored member-grid metadata and returns
    /// false instead of throwing.
    /// </summary>
    private static bool TryGetGroupMemberCount(string groupId, out int memberCount)
    {
        // Zeroed first so the early-return paths leave a defined value of 0.
        memberCount = 0;
        if (!DatabaseKeyManager.IsInitialized || string.IsNullOrWhiteSpace(groupId))
            return false;

        try
        {
            var userId = MobileTcpDebugLoginSettings.LoginUserId;
            // A context is opened for this one read and disposed when the method exits.
            using var ctx = LocalDbContext.Open(userId);
            return GroupRepository.TryGetMemberGridMeta(
                ctx.Connection,
                userId,
                groupId,
                out _,
                out _,
                out memberCount);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Sends a multi-message deletion for the session with the usual routing; nothing is written
    /// locally here.
    /// </summary>
    public async Task<ChatSendResult> SendMultiDeletionsAsync(
        ChatSendTarget target,
        MultiMessagesDelMeta deleteMeta,
        string senderDisplayName)
    {
        if (!IsOnline)
            return ChatSendResult.Fail(L10n.S("TcpErr_MobileTcpOffline"));

        try
        {
            if (target.IsGroup)
            {
                await ImGroupChatService.SendMultiDeletionsAsync(
                    target.SessionId,
                    deleteMeta,
                    senderDisplayName).ConfigureAwait(false);
            }
            else if (IsGuestTarget(target))
            {
                await ImGuestChatService.SendMultiDeletionsAsync(
                    target.SessionId,
                    deleteMeta,
                    senderDisplayName).ConfigureAwait(false);
            }
            else
            {
                await ImFriendChatService.SendMultiDeletionsAsync(target.SessionId, deleteMeta).ConfigureAwait(false);
            }

            return ChatSendResult.Ok();
        }
        catch (Exception ex)
        {
            return ChatSendResult.Fail(MapSendError(ex));
        }
    }

    /// <summary>
    /// Checked in order: a frame-too-large exception, or a message containing "frame body is too
    /// large", maps to the text-too-long string; a message containing "not connected", or one equal
    /// to the offline string, maps to the offline string. Any other non-blank message is returned
    /// as is, and a blank one falls back to the offline string. Example: "Socket not connected"
    /// gives the offline text, while "Server busy" is returned unchanged.
    /// </summary>
    internal static string MapSendError(Exception ex)
    {
        if (ex is MobileTcpFrameTooLargeException || ex.Message.Contains(
                "frame body is too large",
                StringComparison.OrdinalIgnoreCase))
            return L10n.S("TcpErr_TextTooLong");

        if (ex.Message.Contains("not connected", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(ex.Message, L10n.S("TcpErr_MobileTcpOffline"), StringComparison.Ordinal))
            return L10n.S("TcpErr_MobileTcpOffline");

        if (!string.IsNullOrWhiteSpace(ex.Message))
            return ex.Message;

        return L10n.S("TcpErr_MobileTcpOffline");
    }

    /// <summary>沿用时间线 dateMs 落库 + 列表预览（便于重连补发与排序）。</summary>
    private static long ResolveOutgoingDateMs(long? dateMs) =>
        dateMs is null || dateMs <= 0 ? ServerClock.NowMs() : dateMs.Value;

    /// <summary>
    /// Writes one outgoing message row plus the conversation-list entry and returns the stamp
    /// actually stored, which callers put into their results.
    /// </summary>
    private static long PersistOutgoing(
        ChatSendTarget target,
        string payload,
        string fingerPrint,
        string senderDisplayName,
        int msgType,
        QuoteMeta? quoteMeta = null,
        ForwardMeta? forwardMeta = null,
        long? dateMs = null)
    {
        var userId = MobileTcpDebugLoginSettings.LoginUserId;
        // Null or a value of 0 or less becomes the server clock's current time.
        var stamp = ResolveOutgoingDateMs(dateMs);
        // The stamp goes through a per-group or per-peer ordering helper, and the value it returns
        // is the one used for both the row and the list entry.
        stamp = target.IsGroup
            ? ChatMessageDateOrder.EnsureMonotonicForGroup(userId, target.SessionId, stamp)
            : ChatMessageDateOrder.EnsureMonotonicForPeer(userId, target.SessionId, stamp);

        if (target.IsGroup)
        {
            LocalDbService.TryPersistOutgoingGroupMessage(
                userId,
                target.SessionId,
                payload,
                fingerPrint,
                senderDisplayName,
                msgType,
                quoteMeta,
                forwardMeta,
                stamp);
            // In a group the preview starts with the localized "me" label and ": ", e.g. "Me: "
            // followed by the built preview.
            var me = L10n.S("Main_Me");
            // Unread count is 0 because the message is the user's own; the fingerprint ties the
            // list entry to the row.
            LocalDbService.TryUpsertConversationAlarm(new ConversationAlarmRecord
            {
                AlarmType = MobileTcpConst.AlarmTypeGroupChat,
                DataId = target.SessionId,
                Title = target.DisplayName,
                PreviewContent = me + ": " + ImMessagePreviewHelper.BuildPreview(payload, msgType),
                DateMs = stamp,
                UnreadCount = 0,
                FingerPrint = fingerPrint
            });
        }
        else
        {
            // Friend and guest messages share this table; only the list entry's alarm type tells
            // them apart.
            LocalDbService.TryPersistOutgoingFriendMessage(
                userId,
                target.SessionId,
                payload,
                fingerPrint,
                senderDisplayName,
                msgType,
                quoteMeta,
                forwardMeta,
                stamp);
            // 陌生会话 alarmType=8 须落库，否则会话列表不显示
            var alarmType = IsGuestTarget(target) ? MobileTcpConst.AlarmTypeGuestChat : target.AlarmType;
            // The title comes from the stored remark or nickname when available, and the preview
            // has no sender prefix.
            LocalDbService.TryUpsertConversationAlarm(new ConversationAlarmRecord
            {
                AlarmType = alarmType,
                DataId = target.SessionId,
                Title = ResolveFriendOutgoingTitle(target),
                PreviewContent = ImMessagePreviewHelper.BuildPreview(payload, msgType),
                DateMs = stamp,
                UnreadCount = 0,
                FingerPrint = fingerPrint
            });
        }

        return stamp;
    }

    /// <summary>单聊发送落库：优先备注名，其次调用方 displayName，尊重用户设置的备注。</summary>
    private static string ResolveFriendOutgoingTitle(ChatSendTarget target)
    {
        // Fallback chain: a blank peer id returns DisplayName (or an empty string if that is
        // null); otherwise a stored remark or nickname wins; then the trimmed DisplayName; then
        // the peer id. Example: peer "u1" with stored name "u1" and DisplayName " Ann " gives
        // "Ann".
        var peerId = target.SessionId?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(peerId))
            return target.DisplayName ?? string.Empty;

        if (DatabaseKeyManager.IsInitialized)
        {
            try
            {
                using var ctx = LocalDbContext.Open(MobileTcpDebugLoginSettings.LoginUserId);
                // A stored name that is blank or equal to the peer id is not used, so the next
                // fallback applies.
                if (FriendRepository.TryGetDisplayInfo(
                        ctx.Connection,
                        MobileTcpDebugLoginSettings.LoginUserId,
                        peerId,
                        out var remarkOrNickname,
                        out _)
                    && !string.IsNullOrWhiteSpace(remarkOrNickname)
                    && !string.Equals(remarkOrNickname.Trim(), peerId, StringComparison.Ordinal))
                {
                    return remarkOrNickname.Trim();
                }
            }
            catch
            {
                // 回退调用方 displayName
            }
        }

        // A blank DisplayName falls back to the trimmed peer id.
        return string.IsNullOrWhiteSpace(target.DisplayName) ? peerId : target.DisplayName.Trim();
    }

    /// <summary>
    /// Checked in order: groups and known friends are never guests; the guest alarm type or
    /// presence in the tracker makes a guest; otherwise a stored guest alarm for the session
    /// decides.
    /// </summary>
    private static bool IsGuestTarget(ChatSendTarget target)
    {
        if (target.IsGroup)
            return false;

        if (PeerRelationHelper.IsFriend(target.SessionId))
            return false;

        if (target.AlarmType == MobileTcpConst.AlarmTypeGuestChat
            || GuestChatSessionTracker.Contains(target.SessionId))
            return true;

        // Without an initialized database or with a blank id, the target is treated as a friend.
        if (!DatabaseKeyManager.IsInitialized || string.IsNullOrWhiteSpace(target.SessionId))
            return false;

        try
        {
            var userId = MobileTcpDebugLoginSettings.LoginUserId;
            using var ctx = LocalDbContext.Open(userId);
            // A guest-chat alarm row for this session marks it as a guest; any error returns
            // false, so the friend route is used.
            return ConversationRepository.HasAlarm(ctx.Connection, userId, MobileTcpConst.AlarmTypeGuestChat, target.SessionId);
        }
        catch
        {
            return false;
        }
    }
}
