/*
 * Fills a chat message's display fields from a raw payload. A Lottie-type message with a parsable
 * payload gets the animation names and shows the display name, else the name, else empty; anything
 * else shows the payload itself.
 */
using PigeonChat.MobileTcp.Models;

namespace PigeonChat.MobileTcp;

public static class LottieMessageUiHelper
{
    public static void ApplyPayload(PigeonChat.Models.Message message, int msgType, string? payload, bool playWhenShown = false)
    {
        if (msgType == MobileTcpConst.MsgTypeLottie && LottieMeta.TryParse(payload, out var meta))
        {
            message.LottieName = meta.LottieName;
            message.LottieDisplayName = meta.LottieDisplayName;
            message.Content = meta.LottieDisplayName ?? meta.LottieName ?? string.Empty;
            // The flag is only ever set here, never cleared.
            if (playWhenShown)
            {
                message.PlayLottieWhenShown = true;
            }

            return;
        }

        message.Content = payload ?? string.Empty;
    }
}
