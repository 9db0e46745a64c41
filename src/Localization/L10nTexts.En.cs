using System;
using System.Collections.Generic;

namespace PigeonChat.Localization;

/// <summary>English texts, the default language every other table falls back to.</summary>
internal static partial class L10nTexts
{
    internal static readonly IReadOnlyDictionary<string, string> En = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["App_Title"] = "PigeonChat",
    };
}
