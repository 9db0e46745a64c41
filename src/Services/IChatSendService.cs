/*
 * Contract for sending outgoing content to a ChatSendTarget: text, Lottie, image, file, short
 * video, voice, contact card, edits, multi-deletions, face replies and typing. Every send except
 * typing returns a ChatSendResult, and typing returns a plain Task. Image, file and voice sends
 * take a local cache path and a path segment.
 */
using PigeonChat.MobileTcp;
using PigeonChat.MobileTcp.Models;
using PigeonChat.Models;

namespace PigeonChat.Services;

public interface IChatSendService
{
    bool IsOnline { get; }

    /// <summary>
    /// Text takes no fingerprint, but it is the only send with atUserIds. Lottie's fingerprint is
    /// optional, while the media and contact sends require one.
    /// </summary>
    Task<ChatSendResult> SendTextAsync(
        ChatSendTarget target,
        string text,
        string? senderDisplayName,
        QuoteMeta? quoteMeta = null,
        ForwardMeta? forwardMeta = null,
        long? dateMs = null,
        string[]? atUserIds = null);

    Task<ChatSendResult> SendLottieAsync(
        ChatSendTarget target,
        LottieMeta lottieMeta,
        string? senderDisplayName,
        long? dateMs = null,
        string? fingerPrint = null,
        QuoteMeta? quoteMeta = null,
        ForwardMeta? forwardMeta = null);

    Task<ChatSendResult> SendImageAsync(
        ChatSendTarget target,
        ImageMeta imageMeta,
        string localCachePath,
        string pathSegment,
        string? senderDisplayName,
        string fingerPrint,
        bool skipUpload = false,
        long? dateMs = null,
        QuoteMeta? quoteMeta = null,
        ForwardMeta? forwardMeta = null);

    /// <summary>
    /// The only send that accepts upload progress, a pause gate and cancellation together with
    /// quote and forward metadata.
    /// </summary>
    Task<ChatSendResult> SendFileAsync(
        ChatSendTarget target,
        FileMeta fileMeta,
        string localCachePath,
        string pathSegment,
        string? senderDisplayName,
        string fingerPrint,
        bool skipUpload = false,
        long? dateMs = null,
        IProgress<FileDownloadProgress>? uploadProgress = null,
        StreamPauseGate? uploadPauseGate = null,
        CancellationToken cancellationToken = default,
        QuoteMeta? quoteMeta = null,
        ForwardMeta? forwardMeta = null);

    /// <summary>
    /// Takes a PreparedOutgoingShortVideo instead of a local cache path and has no skipUpload flag.
    /// It carries no quote or forward metadata.
    /// </summary>
    Task<ChatSendResult> SendShortVideoAsync(
        ChatSendTarget target,
        FileMeta fileMeta,
        PreparedOutgoingShortVideo prepared,
        string pathSegment,
        string? senderDisplayName,
        string fingerPrint,
        IProgress<FileDownloadProgress>? uploadProgress = null,
        long? dateMs = null,
        StreamPauseGate? uploadPauseGate = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Needs only the file meta, with no cache path, prepared video or upload parameters. Unlike
    /// SendShortVideoAsync, it accepts quote and forward metadata.
    /// </summary>
    Task<ChatSendResult> SendShortVideoForwardAsync(
        ChatSendTarget target,
        FileMeta fileMeta,
        string? senderDisplayName,
        string fingerPrint,
        long? dateMs = null,
        QuoteMeta? quoteMeta = null,
        ForwardMeta? forwardMeta = null);

    /// <summary>
    /// Voice sends accept neither quote nor forward metadata.
    /// </summary>
    Task<ChatSendResult> SendVoiceAsync(
        ChatSendTarget target,
        VoiceMeta voiceMeta,
        string localCachePath,
        string pathSegment,
        string? senderDisplayName,
        string fingerPrint,
        long? dateMs = null);

    Task<ChatSendResult> SendContactAsync(
        ChatSendTarget target,
        ContactMeta contactMeta,
        string? senderDisplayName,
        string fingerPrint,
        long? dateMs = null,
        QuoteMeta? quoteMeta = null,
        ForwardMeta? forwardMeta = null);

    /// <summary>
    /// Edit, multi-deletion and face-reply sends carry only their payload and sender name, with no
    /// fingerprint or date.
    /// </summary>
    Task<ChatSendResult> SendEditAsync(
        ChatSendTarget target,
        EditMessageData editData,
        string? senderDisplayName);

    Task<ChatSendResult> SendMultiDeletionsAsync(
        ChatSendTarget target,
        MultiMessagesDelMeta deleteMeta,
        string? senderDisplayName);

    Task<ChatSendResult> SendFaceReplyAsync(
        ChatSendTarget target,
        ReplayFaceData faceReplyData,
        string? senderDisplayName);

    Task SendTypingAsync(ChatSendTarget target, string? senderDisplayName);
}
