/*
 * Resolves a sticker name to its .json or .png file in the default sticker folder under the
 * application directory. It returns an empty string when the name is blank or the file does not
 * exist.
 */
using System;
using System.Collections.Concurrent;
using System.IO;

namespace PigeonChat.Utils;

/// <summary>Lottie 资源路径（无 JSON 时可退化为单帧 PNG）。</summary>
public static class LottiePaths
{
    public const string DefaultGroupRelativeDir = "Assets/Lottie/lottie_default";

    /// <summary>
    /// Each name is resolved once per process. A miss is cached as an empty string too, so a file
    /// added later is not seen until the process restarts.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> JsonPathCache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<string, string> PngPathCache = new(StringComparer.OrdinalIgnoreCase);

    public static string JsonPath(string lottieName)
    {
        if (string.IsNullOrWhiteSpace(lottieName))
        {
            return string.Empty;
        }

        return JsonPathCache.GetOrAdd(lottieName, ResolveJsonPath);
    }

    public static string PngPath(string lottieName)
    {
        if (string.IsNullOrWhiteSpace(lottieName))
        {
            return string.Empty;
        }

        return PngPathCache.GetOrAdd(lottieName, ResolvePngPath);
    }

    private static string ResolveJsonPath(string lottieName)
    {
        var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, DefaultGroupRelativeDir, lottieName + ".json");
        return File.Exists(path) ? path : string.Empty;
    }

    private static string ResolvePngPath(string lottieName)
    {
        var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, DefaultGroupRelativeDir, lottieName + ".png");
        return File.Exists(path) ? path : string.Empty;
    }
}
