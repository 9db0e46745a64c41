/*
 * Picks a single content kind for a message by checking its payload fields in a fixed priority
 * order and stopping at the first one that is set, so a message carrying several payloads gets the
 * highest-priority kind.
 */
using PigeonChat.Models;

namespace PigeonChat.MobileTcp;

/// <summary>根据载荷设置 <see cref="Message.ContentKind"/>。</summary>
public static class ChatMessageContentKindHelper
{
    /// <summary>
    /// The priority is location, VoIP record, contact card, attached file, video, voice, image,
    /// then Lottie. For example, a message with both VideoFileName and ImagePhotoName set becomes
    /// Video. Null and empty strings both count as absent.
    /// </summary>
    public static void Assign(Message message)
    {
        if (!string.IsNullOrEmpty(message.LocationPayload))
        {
            message.ContentKind = MessageContentKind.Location;
            return;
        }

        if (!string.IsNullOrEmpty(message.VoipRecordPayload))
        {
            message.ContentKind = MessageContentKind.Voip;
            return;
        }

        if (!string.IsNullOrEmpty(message.ContactCardPayload))
        {
            message.ContentKind = MessageContentKind.Contact;
            return;
        }

        if (!string.IsNullOrEmpty(message.AttachFileName))
        {
            message.ContentKind = MessageContentKind.File;
            return;
        }

        if (!string.IsNullOrEmpty(message.VideoFileName))
        {
            message.ContentKind = MessageContentKind.Video;
            return;
        }

        if (!string.IsNullOrEmpty(message.VoiceFileName))
        {
            message.ContentKind = MessageContentKind.Voice;
            return;
        }

        if (!string.IsNullOrEmpty(message.ImagePhotoName))
        {
            message.ContentKind = MessageContentKind.Image;
            return;
        }

        if (!string.IsNullOrEmpty(message.LottieName))
        {
            message.ContentKind = MessageContentKind.Lottie;
            return;
        }

        // Reached only when every checked payload field is null or empty.
        message.ContentKind = MessageContentKind.Text;
    }
}
