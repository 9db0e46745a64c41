using System;
using System.Collections.Generic;

namespace PigeonChat.Localization;

/// <summary>简体中文文本。</summary>
internal static partial class L10nTexts
{
    internal static readonly IReadOnlyDictionary<string, string> ZhCn = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["App_Title"] = "PigeonChat",
    };
}
