/*
 * Maps each payload by message type to a cache path and deletes the file there if it exists.
 * Images and locations read the text as JSON metadata, while voice, files and short videos resolve
 * a file name from it, and the matching media service then builds the full path. Blank text,
 * unknown types and names that do not resolve are skipped. Each deletion sits in its own try, so a
 * failure is logged and the loop moves on to the next payload.
 */
using System.Collections.Generic;
using System.IO;
using PigeonChat.MobileTcp.Models;

namespace PigeonChat.MobileTcp;

/// <summary>
/// 删除会话 / 消息前清理本机缓存的媒体文件（图片、语音、文件、短视频、位置预览图），
/// 由消息行的 (msgType, text) 找到缓存路径。
/// </summary>
public static class ConversationMediaCleanup
{
    public static void DeleteCachedMediaForPayloads(IReadOnlyList<(int MsgType, string? Text)> payloads)
    {
        foreach (var (msgType, text) in payloads)
        {
            if (string.IsNullOrWhiteSpace(text))
                continue;

            try
            {
                var path = ResolveCachePath(msgType, text);
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                    File.Delete(path);
            }
            catch (Exception ex)
            {
                // One file that cannot be removed does not stop the others.
                MobileTcpDebugLoginService.LogStatic("conversation media delete failed: " + ex.Message);
            }
        }
    }

    private static string? ResolveCachePath(int msgType, string text)
    {
        switch (msgType)
        {
            case MobileTcpConst.MsgTypeImage:
                var photo = ImageMeta.FromJson(text)?.PhotoName;
                return string.IsNullOrWhiteSpace(photo) ? null : ImImageService.ResolveCachePath(photo);
            case MobileTcpConst.MsgTypeVoice:
                var voice = VoiceMeta.ResolveFileName(text);
                return string.IsNullOrWhiteSpace(voice) ? null : ImVoiceService.ResolveCachePath(voice);
            case MobileTcpConst.MsgTypeFile:
                var file = FileMeta.ResolveFileName(text);
                return string.IsNullOrWhiteSpace(file) ? null : ImFileService.ResolveCachePath(file);
            case MobileTcpConst.MsgTypeShortVideo:
                // Short videos take their name through FileMeta, as plain files do, but resolve it
                // against the video service's cache.
                var video = FileMeta.ResolveFileName(text);
                return string.IsNullOrWhiteSpace(video) ? null : ImShortVideoService.ResolveVideoCachePath(video);
            case MobileTcpConst.MsgTypeLocation:
                var preview = LocationMeta.FromJson(text)?.PreviewImgFileName;
                return string.IsNullOrWhiteSpace(preview) ? null : ImLocationService.ResolveCachePath(preview);
            default:
                // Any other type returns null and leaves the disk untouched.
                return null;
        }
    }
}
