/*
 * Sets a message's type and rebuilds its type-specific fields and display Content from a raw
 * payload string. It first resets every typed field, then parses the payload with the meta parser
 * for that type and fills the matching fields. It also writes a localized or formatted summary
 * into Content and picks up files already present in the local caches. A payload that fails to
 * parse usually ends in the final branch, which shows the payload itself; location has its own
 * unsupported text instead. ChatMessageContentKindHelper.Assign runs last, after all fields are
 * settled.
 */
using System.IO;
using System.Text.Json.Nodes;
using PigeonChat.Localization;
using PigeonChat.Models;
using PigeonChat.MobileTcp.Models;

namespace PigeonChat.MobileTcp;

public static class ChatMessageUiHelper
{
    public static void ApplyPayload(Message message, int msgType, string? payload, bool playLottieWhenShown = false)
    {
        // The previous video and thumbnail paths are saved before the reset, so a video message
        // applied again can keep files it already has.
        var prevThumb = message.VideoThumbLocalPath;
        var prevVideo = message.VideoLocalPath;

        message.MsgType = msgType;
        message.LottieName = null;
        message.LottieDisplayName = null;
        message.PlayLottieWhenShown = false;
        message.ImagePhotoName = null;
        message.ImageWidth = 0;
        message.ImageHeight = 0;
        message.ImageLocalPath = null;
        message.VoiceFileName = null;
        message.VoiceDurationSec = 0;
        message.VoiceLocalPath = null;
        message.VoicePayload = null;
        message.IsVoicePlaying = false;
        message.VideoFileName = null;
        message.VideoFileMd5 = null;
        message.VideoFileLength = 0;
        message.VideoWidth = 0;
        message.VideoHeight = 0;
        message.VideoDurationMs = 0;
        message.VideoPayload = null;
        // Only non-video types drop the local video and thumbnail paths. The video branch decides
        // them again from the saved values.
        if (msgType != MobileTcpConst.ChatMsgTypeVideo)
        {
            message.VideoThumbLocalPath = null;
            message.VideoLocalPath = null;
        }
        message.AttachFileName = null;
        message.AttachFileDisplayName = null;
        message.AttachFileMd5 = null;
        message.AttachFileLength = 0;
        message.AttachFileLocalPath = null;
        message.AttachFilePayload = null;
        message.ContactCardPayload = null;
        message.ContactCardUid = null;
        message.ContactCardNickName = null;
        message.ContactCardDesc = null;
        message.ContactCardType = 0;
        message.ContactCardAvatar = null;
        message.LocationPayload = null;
        message.LocationTitle = null;
        message.LocationContent = null;
        message.LocationLatitude = 0;
        message.LocationLongitude = 0;
        message.LocationPreviewFileName = null;
        message.LocationPreviewLocalPath = null;
        message.VoipRecordPayload = null;
        message.VoipType = 0;
        message.VoipRecordType = 0;
        message.VoipDurationSec = 0;

        // The voice branch runs whenever the type matches, without a TryParse guard. Content shows
        // the seconds followed by two apostrophes, so 5 becomes 5''.
        if (msgType == MobileTcpConst.ChatMsgTypeVoice)
        {
            var voiceFileName = VoiceMeta.ResolveFileName(payload);
            var voiceDurationSec = VoiceMeta.ResolveDurationSecForUi(payload);
            message.VoiceFileName = voiceFileName;
            message.VoiceDurationSec = voiceDurationSec;
            message.VoicePayload = payload;
            message.Content = $"{voiceDurationSec}''";
            // VoiceLocalPath is set only when the cached file exists; otherwise it stays null from
            // the reset.
            var voiceCachePath = ImVoiceService.ResolveCachePath(voiceFileName);
            if (File.Exists(voiceCachePath))
            {
                message.VoiceLocalPath = voiceCachePath;
            }
        }
        else if (msgType == MobileTcpConst.ChatMsgTypeLottie && LottieMeta.TryParse(payload, out var lottieMeta))
        {
            message.LottieName = lottieMeta.LottieName;
            message.LottieDisplayName = lottieMeta.LottieDisplayName;
            message.Content = lottieMeta.LottieDisplayName ?? lottieMeta.LottieName ?? string.Empty;
            // The play flag is raised only on request, since the reset above has already cleared
            // it.
            if (playLottieWhenShown)
            {
                message.PlayLottieWhenShown = true;
            }
        }
        else if (msgType == MobileTcpConst.ChatMsgTypeImage && ImageMeta.TryParse(payload, out var imageMeta))
        {
            message.ImagePhotoName = imageMeta.PhotoName;
            // Non-positive image dimensions default to 200, whereas quote rebuilding in
            // ChatMessageQuoteHelper uses 500.
            message.ImageWidth = imageMeta.PhotoWidth > 0 ? imageMeta.PhotoWidth : 200;
            message.ImageHeight = imageMeta.PhotoHeight > 0 ? imageMeta.PhotoHeight : 200;
            message.Content = L10n.S("Preview_Image");
            var cachePath = ImImageService.ResolveCachePath(imageMeta.PhotoName);
            if (File.Exists(cachePath))
            {
                message.ImageLocalPath = cachePath;
            }
        }
        else if (msgType == MobileTcpConst.ChatMsgTypeVideo && FileMeta.TryParse(payload, out var videoMeta))
        {
            message.VideoFileName = videoMeta.FileName;
            message.VideoFileMd5 = videoMeta.FileMd5;
            message.VideoFileLength = videoMeta.FileLength;
            // Video size defaults to 320 by 240. A non-positive duration is recovered from the
            // file name through FileMeta.ResolveDurationMsFromFileName.
            message.VideoWidth = videoMeta.VideoWidth > 0 ? videoMeta.VideoWidth : 320;
            message.VideoHeight = videoMeta.VideoHeight > 0 ? videoMeta.VideoHeight : 240;
            message.VideoDurationMs = videoMeta.DurationMs > 0
                ? videoMeta.DurationMs
                : FileMeta.ResolveDurationMsFromFileName(videoMeta.FileName);
            message.VideoPayload = payload;
            message.Content = L10n.S("Preview_Video");
            // The previous local video path is restored before ReconcileLocalVideoPath examines
            // the message.
            message.VideoLocalPath = prevVideo;
            // If reconciliation returns nothing but the earlier file still exists, the earlier
            // path is kept.
            if (string.IsNullOrWhiteSpace(ImShortVideoService.ReconcileLocalVideoPath(message))
                && !string.IsNullOrWhiteSpace(prevVideo)
                && File.Exists(prevVideo))
            {
                message.VideoLocalPath = prevVideo;
            }

            // Thumbnail order: the expected cache file for this video, then the previous thumbnail
            // if it still exists, otherwise null.
            var expectedThumbPath = ImShortVideoService.ResolveThumbCachePath(
                ImShortVideoService.BuildThumbLocalName(videoMeta.FileName));
            if (File.Exists(expectedThumbPath))
            {
                message.VideoThumbLocalPath = expectedThumbPath;
            }
            else if (!string.IsNullOrWhiteSpace(prevThumb) && File.Exists(prevThumb))
            {
                message.VideoThumbLocalPath = prevThumb;
            }
            else
            {
                message.VideoThumbLocalPath = null;
            }
        }
        else if (msgType == MobileTcpConst.ChatMsgTypeFile && FileMeta.TryParse(payload, out var fileMeta))
        {
            message.AttachFileName = fileMeta.FileName;
            message.AttachFileMd5 = fileMeta.FileMd5;
            message.AttachFileLength = fileMeta.FileLength;
            // The display name prefers the name taken from the path segment, then the raw file
            // name, then the localized generic file label.
            message.AttachFileDisplayName = FileMeta.GetDisplayFileNameFromPathSegment(fileMeta.FileName)
                ?? fileMeta.FileName
                ?? L10n.S("Preview_File");
            message.AttachFilePayload = payload;
            message.Content = L10n.S("Preview_File");
            var cachePath = ImFileService.ResolveCachePath(fileMeta.FileName);
            // A cache file of zero length does not count as downloaded, so the local path stays
            // null.
            if (File.Exists(cachePath) && new FileInfo(cachePath).Length > 0)
            {
                message.AttachFileLocalPath = cachePath;
            }
            else
            {
                message.AttachFileLocalPath = null;
            }
        }
        else if (msgType == MobileTcpConst.ChatMsgTypeContact && ContactMeta.TryParse(payload, out var contactMeta))
        {
            message.ContactCardPayload = payload;
            message.ContactCardUid = contactMeta.Uid;
            message.ContactCardNickName = ContactMeta.ResolveNickName(contactMeta);
            message.ContactCardDesc = ContactMeta.ResolveDesc(contactMeta);
            message.ContactCardType = contactMeta.Type;
            message.ContactCardAvatar = contactMeta.Avatar;
            // Content is the contact type text in square brackets.
            message.Content = "[" + ContactMeta.ResolveTypeText(contactMeta.Type) + "]";
        }
        else if (msgType == MobileTcpConst.ChatMsgTypeVoip && VoipRecordMeta.TryParse(payload, out var voipMeta))
        {
            message.VoipRecordPayload = payload;
            message.VoipType = voipMeta.VoipType;
            message.VoipRecordType = voipMeta.RecordType;
            message.VoipDurationSec = voipMeta.Duration;
            message.Content = VoipRecordMeta.FormatBubbleText(voipMeta);
        }
        else if (msgType == MobileTcpConst.ChatMsgTypeLocation && LocationMeta.TryParse(payload, out var locationMeta))
        {
            message.LocationPayload = payload;
            message.LocationTitle = locationMeta.LocationTitle;
            message.LocationContent = locationMeta.LocationContent;
            message.LocationLatitude = locationMeta.Latitude;
            message.LocationLongitude = locationMeta.Longitude;
            message.LocationPreviewFileName = locationMeta.PreviewImgFileName;
            // Content uses a localized format filled with the resolved title. The preview path is
            // set only when a preview file name exists and its cached file is present.
            message.Content = L10n.F("Preview_LocationWithTitle", LocationMeta.ResolveTitle(locationMeta));
            if (!string.IsNullOrWhiteSpace(locationMeta.PreviewImgFileName))
            {
                var cachePath = ImLocationService.ResolveCachePath(locationMeta.PreviewImgFileName);
                if (File.Exists(cachePath))
                {
                    message.LocationPreviewLocalPath = cachePath;
                }
            }
        }
        else if (msgType == MobileTcpConst.ChatMsgTypeLocation)
        {
            // A location payload that fails to parse shows a fixed unsupported text, not the raw
            // payload.
            message.Content = MobileTcpConst.UnsupportedLocationMessageText;
        }
        else if (msgType == MobileTcpConst.ChatMsgTypeRichText)
        {
            // Rich text, send, red envelope and gift types only get fixed placeholder texts; their
            // payloads are not parsed.
            message.Content = MobileTcpConst.UnsupportedRichTextMessageText;
        }
        else if (msgType == MobileTcpConst.ChatMsgTypeSend)
        {
            message.Content = MobileTcpConst.UnsupportedSendMessageText;
        }
        else if (msgType == MobileTcpConst.ChatMsgTypeRedEnvelope)
        {
            message.Content = MobileTcpConst.UnsupportedRedEnvelopeMessageText;
        }
        else if (MobileTcpConst.IsGiftMessageType(msgType))
        {
            message.Content = L10n.S("Preview_UnsupportedGift");
        }
        else if (msgType == MobileTcpConst.ChatMsgTypeGroupVoip)
        {
            // Group call records are formatted with the logged-in user id taken from the debug
            // login settings.
            message.Content = GroupVoipRecordMeta.FormatDisplayText(payload, MobileTcpDebugLoginSettings.LoginUserId);
        }
        else
        {
            // Any other type shows the payload itself, or an empty string when it is null.
            message.Content = payload ?? string.Empty;
        }

        ChatMessageContentKindHelper.Assign(message);
    }
}
