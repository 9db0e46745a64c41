/*
 * Forwards a batch of stored chat messages to one send target and reports how many sends succeeded
 * and how many failed. ForwardMessagesAsync walks the messages in order and gives each one a
 * timestamp one millisecond after the previous. For each message it builds a ForwardMeta naming
 * the original source, then ForwardOneAsync picks a per-type sender from the resolved message
 * type. The per-type helpers rebuild the media metadata from the message fields or from its JSON
 * Content. Anything they cannot rebuild, or any type without a case, becomes a failed
 * ChatSendResult instead of a send.
 */
using System.IO;
using PigeonChat.LocalDb;
using PigeonChat.Models;
using PigeonChat.MobileTcp.Models;
using PigeonChat.Services;

namespace PigeonChat.MobileTcp;

/// <summary>
/// 消息 forward 标记构建与转发判定（对齐 Utils.gForwardSentCmsgbodys）
/// </summary>
public static class ChatMessageForwardHelper
{
    /// <summary>
    /// Messages are awaited one at a time, so sends go out in list order. A failed result is
    /// counted and logged, and the loop moves on to the next message.
    /// </summary>
    public static async Task<(int OkCount, int FailCount)> ForwardMessagesAsync(
        IChatSendService sendService,
        ChatSendTarget target,
        IReadOnlyList<Message> messagesAsc,
        string senderDisplayName,
        long baseDateMs)
    {
        int ok = 0;
        int fail = 0;
        // A baseDateMs of zero or less means no timestamp was given, so ServerClock.NowMs()
        // supplies the base.
        long dateMs = baseDateMs > 0 ? baseDateMs : ServerClock.NowMs();

        for (int i = 0; i < messagesAsc.Count; i++)
        {
            var message = messagesAsc[i];
            // 与 Android SendMassage 一致：每条独立 CreateTime，避免 multiSNewFriend 把相同 localId 去重丢行
            long dm = dateMs + i;
            var meta = CreateForwardMeta(message);
            var result = await ForwardOneAsync(
                    sendService, target, message, senderDisplayName, dm, meta);
            if (result.Success)
                ok++;
            else
            {
                fail++;
                MobileTcpDebugLoginService.LogStatic(
                    $"forward fail ty={ChatMessageMenuRules.ResolveMsgType(message)}, err={result.ErrorMessage}");
            }
        }

        return (ok, fail);
    }

    /// <summary>
    /// When the message is itself a forward that still carries its origin, that origin is passed
    /// on, so forwarding again keeps the first source. Otherwise the trimmed sender id and the
    /// source fingerprint are used. Values that are blank end up as null.
    /// </summary>
    private static ForwardMeta CreateForwardMeta(Message message)
    {
        var fromUid = message.IsForward && !string.IsNullOrWhiteSpace(message.ForwardFromUid)
            ? message.ForwardFromUid
            : message.SenderId?.Trim();
        var fromFp = message.IsForward && !string.IsNullOrWhiteSpace(message.ForwardFromFp)
            ? message.ForwardFromFp
            : ResolveSourceFingerPrint(message);

        return new ForwardMeta
        {
            IsForward = true,
            ForwardFromUid = string.IsNullOrWhiteSpace(fromUid) ? null : fromUid,
            ForwardFromFp = string.IsNullOrWhiteSpace(fromFp) ? null : fromFp
        };
    }

    /// <summary>
    /// ParentFingerPrint takes precedence over FingerPrint. The method returns null when both are
    /// blank.
    /// </summary>
    private static string ResolveSourceFingerPrint(Message message)
    {
        if (!string.IsNullOrWhiteSpace(message.ParentFingerPrint))
            return message.ParentFingerPrint.Trim();
        if (!string.IsNullOrWhiteSpace(message.FingerPrint))
            return message.FingerPrint.Trim();
        return null;
    }

    /// <summary>
    /// Dispatches on ChatMessageMenuRules.ResolveMsgType. Types without a case, such as voice,
    /// complete at once with an "unsupported_ty_" failure and send nothing.
    /// </summary>
    private static Task<ChatSendResult> ForwardOneAsync(
        IChatSendService sendService,
        ChatSendTarget target,
        Message message,
        string senderDisplayName,
        long dateMs,
        ForwardMeta forwardMeta)
    {
        int ty = ChatMessageMenuRules.ResolveMsgType(message);
        switch (ty)
        {
            case MobileTcpConst.ChatMsgTypeText:
                return sendService.SendTextAsync(
                    target,
                    message.Content ?? string.Empty,
                    senderDisplayName,
                    null,
                    forwardMeta,
                    dateMs,
                    null);
            case MobileTcpConst.ChatMsgTypeLottie:
                return ForwardLottieAsync(sendService, target, message, senderDisplayName, dateMs, forwardMeta);
            case MobileTcpConst.ChatMsgTypeImage:
                return ForwardImageAsync(sendService, target, message, senderDisplayName, dateMs, forwardMeta);
            case MobileTcpConst.ChatMsgTypeFile:
                return ForwardFileAsync(sendService, target, message, senderDisplayName, dateMs, forwardMeta);
            case MobileTcpConst.ChatMsgTypeVideo:
                return ForwardShortVideoAsync(sendService, target, message, senderDisplayName, dateMs, forwardMeta);
            case MobileTcpConst.ChatMsgTypeContact:
                return ForwardContactAsync(sendService, target, message, senderDisplayName, dateMs, forwardMeta);
            default:
                return Task.FromResult(ChatSendResult.Fail($"unsupported_ty_{ty}"));
        }
    }

    private static Task<ChatSendResult> ForwardLottieAsync(
        IChatSendService sendService,
        ChatSendTarget target,
        Message message,
        string senderDisplayName,
        long dateMs,
        ForwardMeta forwardMeta)
    {
        // The Content JSON is tried first. If that gives nothing, LottieName is passed as both
        // arguments to FromEntry.
        LottieMeta lottie = null;
        if (!string.IsNullOrWhiteSpace(message.Content))
            lottie = LottieMeta.FromJson(message.Content);
        if (lottie == null && !string.IsNullOrWhiteSpace(message.LottieName))
            lottie = LottieMeta.FromEntry(message.LottieName, message.LottieName);
        if (lottie == null)
            return Task.FromResult(ChatSendResult.Fail("lottie_meta_missing"));
        return sendService.SendLottieAsync(target, lottie, senderDisplayName, dateMs, null, null, forwardMeta);
    }

    private static Task<ChatSendResult> ForwardImageAsync(
        IChatSendService sendService,
        ChatSendTarget target,
        Message message,
        string senderDisplayName,
        long dateMs,
        ForwardMeta forwardMeta)
    {
        ImageMeta meta = null;
        if (!string.IsNullOrWhiteSpace(message.ImagePhotoName))
        {
            // Stored image fields win over the Content JSON. A non-positive dimension becomes 500,
            // so a width of 0 and a height of 300 give 500x300.
            meta = new ImageMeta
            {
                PhotoName = message.ImagePhotoName,
                PhotoWidth = message.ImageWidth > 0 ? message.ImageWidth : 500,
                PhotoHeight = message.ImageHeight > 0 ? message.ImageHeight : 500
            };
        }
        else
        {
            meta = ImageMeta.FromJson(message.Content);
        }

        if (meta == null || string.IsNullOrWhiteSpace(meta.PhotoName))
            return Task.FromResult(ChatSendResult.Fail("image_meta_missing"));

        // The local path is found and copied into the send cache before sending. Each forward also
        // gets a new fingerprint from Protocal.GenFingerPrint.
        var localPath = ResolveForwardImageLocalPath(meta, message);
        EnsureForwardImageCache(meta, localPath);
        var fp = Protocal.GenFingerPrint();
        return sendService.SendImageAsync(
            target,
            meta,
            localPath ?? string.Empty,
            meta.PhotoName ?? string.Empty,
            senderDisplayName,
            fp,
            true,
            dateMs,
            null,
            forwardMeta);
    }

    /// <summary>
    /// 转发图片时优先使用已在发送缓存中的本地文件，避免仅 URL 模式下无本地路径导致重发后丢失。
    /// </summary>
    private static string ResolveForwardImageLocalPath(ImageMeta meta, Message message)
    {
        // Three candidates are tried in order: the message's own ImageLocalPath, the cache path
        // for PhotoName, and then a base name inside the send cache directory.
        if (!string.IsNullOrWhiteSpace(message.ImageLocalPath)
            && File.Exists(message.ImageLocalPath))
        {
            return message.ImageLocalPath;
        }

        var sendCache = ImImageService.ResolveCachePath(meta.PhotoName);
        if (File.Exists(sendCache))
            return sendCache;

        var seg = ImImageService.GetLocalFileNameFromPathSegment(meta.PhotoName);
        var underscore = seg.IndexOf('_');
        // The underscore must be neither first nor last. A segment "abc_photo.jpg" then gives
        // "photo.jpg" in the send cache directory.
        if (underscore > 0 && underscore < seg.Length - 1)
        {
            var baseName = seg.Substring(underscore + 1);
            var baseCached = Path.Combine(ImImageService.GetSendCacheDirectory(), baseName);
            if (File.Exists(baseCached))
                return baseCached;
        }

        return null;
    }

    /// <summary>
    /// Copies the found file to the cache path for PhotoName only when that cache file is missing,
    /// and it never overwrites. A copy error is logged and swallowed, so the forward still goes
    /// ahead with localPath.
    /// </summary>
    private static void EnsureForwardImageCache(ImageMeta meta, string localPath)
    {
        if (string.IsNullOrWhiteSpace(localPath) || !File.Exists(localPath))
            return;
        var cached = ImImageService.ResolveCachePath(meta.PhotoName);
        if (string.IsNullOrWhiteSpace(cached) || File.Exists(cached))
            return;
        try
        {
            var dir = Path.GetDirectoryName(cached);
            if (!string.IsNullOrWhiteSpace(dir))
                Directory.CreateDirectory(dir);
            File.Copy(localPath, cached, overwrite: false);
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic($"forward image cache copy failed: {ex.Message}");
        }
    }

    private static Task<ChatSendResult> ForwardFileAsync(
        IChatSendService sendService,
        ChatSendTarget target,
        Message message,
        string senderDisplayName,
        long dateMs,
        ForwardMeta forwardMeta)
    {
        // The sources are tried in order: AttachFilePayload JSON, then Content JSON, then the
        // stored attachment fields. AttachFileDisplayName goes into FilePath.
        var meta = FileMeta.FromJson(message.AttachFilePayload) ?? FileMeta.FromJson(message.Content);
        if (meta == null || string.IsNullOrWhiteSpace(meta.FileName))
        {
            if (string.IsNullOrWhiteSpace(message.AttachFileName))
                return Task.FromResult(ChatSendResult.Fail("file_meta_missing"));
            meta = new FileMeta
            {
                FileName = message.AttachFileName,
                FileMd5 = message.AttachFileMd5,
                FileLength = message.AttachFileLength,
                FilePath = message.AttachFileDisplayName
            };
        }

        var fp = Protocal.GenFingerPrint();
        // An empty string is passed as the local file path, so the send works from meta alone.
        return sendService.SendFileAsync(
            target, meta, string.Empty, meta.FileName ?? string.Empty, senderDisplayName, fp, true, dateMs,
            null, null, CancellationToken.None, null, forwardMeta);
    }

    private static Task<ChatSendResult> ForwardShortVideoAsync(
        IChatSendService sendService,
        ChatSendTarget target,
        Message message,
        string senderDisplayName,
        long dateMs,
        ForwardMeta forwardMeta)
    {
        // The lookup order matches files: VideoPayload, then Content, then the stored video
        // fields, which also carry size and duration.
        var meta = FileMeta.FromJson(message.VideoPayload) ?? FileMeta.FromJson(message.Content);
        if (meta == null || string.IsNullOrWhiteSpace(meta.FileName))
        {
            if (string.IsNullOrWhiteSpace(message.VideoFileName))
                return Task.FromResult(ChatSendResult.Fail("video_meta_missing"));
            meta = new FileMeta
            {
                FileName = message.VideoFileName,
                FileMd5 = message.VideoFileMd5,
                FileLength = message.VideoFileLength,
                VideoWidth = message.VideoWidth,
                VideoHeight = message.VideoHeight,
                DurationMs = message.VideoDurationMs
            };
        }

        var fp = Protocal.GenFingerPrint();
        return sendService.SendShortVideoForwardAsync(
            target, meta, senderDisplayName, fp, dateMs, null, forwardMeta);
    }

    private static Task<ChatSendResult> ForwardContactAsync(
        IChatSendService sendService,
        ChatSendTarget target,
        Message message,
        string senderDisplayName,
        long dateMs,
        ForwardMeta forwardMeta)
    {
        // The ?? only falls back to Content when the payload is null. An empty payload is parsed
        // as it is.
        if (!ContactMeta.TryParse(message.ContactCardPayload ?? message.Content, out var meta))
            return Task.FromResult(ChatSendResult.Fail("contact_meta_missing"));

        var fp = Protocal.GenFingerPrint();
        return sendService.SendContactAsync(
            target, meta, senderDisplayName, fp, dateMs, null, forwardMeta);
    }
}
