/*
 * Process-wide cache of computed waveform bars, keyed by file path and bar count and usable from
 * several threads through ConcurrentDictionary. A miss or an invalid argument returns null, and
 * invalid Put calls are ignored.
 */
using System.Collections.Concurrent;

namespace PigeonChat.MobileTcp;

public static class VoiceWaveformCache
{
    private static readonly ConcurrentDictionary<string, float[]> Cache = new(StringComparer.OrdinalIgnoreCase);

    public static float[]? TryGet(string path, int barCount)
    {
        if (string.IsNullOrWhiteSpace(path) || barCount <= 0)
        {
            return null;
        }

        var key = MakeKey(path, barCount);
        return Cache.TryGetValue(key, out var bars) ? bars : null;
    }

    public static void Put(string path, int barCount, float[] bars)
    {
        if (string.IsNullOrWhiteSpace(path) || barCount <= 0 || bars is null || bars.Length == 0)
        {
            return;
        }

        // A copy is stored so later changes to the caller's array do not reach the cache; TryGet
        // hands back the stored instance itself.
        Cache[MakeKey(path, barCount)] = (float[])bars.Clone();
    }

    /// <summary>
    /// The path is trimmed and the key compared case-insensitively, so " A.amr " and "a.amr" with
    /// 64 bars share one entry.
    /// </summary>
    private static string MakeKey(string path, int barCount) => $"{path.Trim()}|{barCount}";
}
