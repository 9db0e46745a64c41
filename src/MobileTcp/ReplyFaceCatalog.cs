using PigeonChat.MobileTcp.Models;
using PigeonChat.Utils;

namespace PigeonChat.MobileTcp;

/// <summary>
/// 消息菜单顶部的回应表情：取自默认 Lottie 表情包，FileName 即回应里发送的 faceName，
/// 与 ChatMessageFaceReplyHelper 按 faceName 取 PNG 的方式一致。
/// </summary>
public static class ReplyFaceCatalog
{
    /// <summary>
    /// Thumbs up, heart eyes, laughing, party, scream and folded hands, in menu order. FaceId is
    /// the position in this list.
    /// </summary>
    private static readonly string[] FaceNames =
    {
        "lottie_default_41",
        "lottie_default_4",
        "lottie_default_12",
        "lottie_default_3",
        "lottie_default_8",
        "lottie_default_42"
    };

    public static IReadOnlyList<ReplyFaceEntry> Entries { get; } = FaceNames
        .Select((name, i) => new ReplyFaceEntry
        {
            FaceId = i,
            FileName = name,
            PngPath = LottiePaths.PngPath(name)
        })
        .ToArray();
}
