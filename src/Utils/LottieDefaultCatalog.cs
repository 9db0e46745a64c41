/*
 * Builds a fixed, ordered list of default sticker entries once, on first use of the class, pairing
 * each bracketed display name with a generated file name. Each file name comes from the entry's
 * position in DisplayNames. Other code looks entries up by Name, so inserting, removing or
 * reordering names shifts every file name after that point.
 */
using System;
using System.Collections.Generic;
using PigeonChat.Models;

namespace PigeonChat.Utils;

/// <summary>与默认表情包 <c>index.json</c> 顺序一致，用于从首页推荐映射到 Lottie 文件名。</summary>
public static class LottieDefaultCatalog
{
    /// <summary>
    /// Position matters here, because an entry's index alone determines its file name.
    /// </summary>
    private static readonly string[] DisplayNames =
    {
        "[Exploding Head]",
        "[Partying Face]",
        "[Smiling Face with Heart-Eyes]",
        "[Winking Face]",
        "[Smirking Face]",
        "[Kissing Face]",
        "[Face Screaming in Fear]",
        "[Smiling Face]",
        "[Sleeping Face]",
        "[Grinning Squinting Face]",
        "[Rolling on the Floor Laughing]",
        "[Zany Face]",
        "[Face with Symbols on Mouth]",
        "[Face with Steam From Nose]",
        "[Hot Face]",
        "[Smiling Face with Halo]",
        "[Yawning Face]",
        "[Upside-Down Face]",
        "[Face with Hand Over Mouth]",
        "[Lying Face]",
        "[Disguised Face]",
        "[Frowning Face]",
        "[Hatching Chick]",
        "[Zipper-Mouth Face]",
        "[Saluting Face]",
        "[Face with Raised Eyebrow]",
        "[Shaking Face]",
        "[Money-Mouth Face]",
        "[Smiling Face with Hearts]",
        "[Sneezing Face]",
        "[Handshake]",
        "[Love-You Gesture]",
        "[Victory Hand]",
        "[Raised Hand]",
        "[Backhand Index Pointing Up]",
        "[Backhand Index Pointing Down]",
        "[Backhand Index Pointing Left]",
        "[OK Hand]",
        "[Clapping Hands]",
        "[Thumbs Up]",
        "[Folded Hands]",
        "[Palms Up Together]",
        "[Oncoming Fist]",
        "[Pinching Hand]",
        "[Backhand Index Pointing Right]",
        "[Alien]",
        "[Rose]"
    };

    /// <summary>
    /// Filled once by the static constructor and not changed afterwards, so every caller sees the
    /// same list instance.
    /// </summary>
    public static IReadOnlyList<LottieEntry> Entries { get; }

    static LottieDefaultCatalog()
    {
        var list = new List<LottieEntry>(DisplayNames.Length);
        for (var i = 0; i < DisplayNames.Length; i++)
        {
            // Numbering starts at 2. Index 0 ([Exploding Head]) becomes lottie_default_2, and
            // index 9 ([Grinning Squinting Face]) becomes lottie_default_11.
            var n = i + 2;
            list.Add(new LottieEntry
            {
                Name = $"lottie_default_{n}",
                DisplayName = DisplayNames[i]
            });
        }

        Entries = list;
    }
}
