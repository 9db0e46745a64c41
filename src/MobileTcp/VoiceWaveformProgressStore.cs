/*
 * Holds one progress fraction per token in a process-wide concurrent map. Tokens are compared
 * ordinally, and every method ignores blank tokens.
 */
using System.Collections.Concurrent;

namespace PigeonChat.MobileTcp;

/// <summary>进度联动虚线波形按读秒真实播放进度（0-1）。</summary>
public static class VoiceWaveformProgressStore
{
    private static readonly ConcurrentDictionary<string, double> Progress = new(StringComparer.Ordinal);

    public static void Put(string token, double progress01)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return;
        }

        // Values are clamped, so 1.3 is stored as 1 and -0.2 as 0. Get returns 0 for an unknown
        // token, the same as no progress.
        Progress[token] = Math.Clamp(progress01, 0, 1);
    }

    public static double Get(string token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return 0;
        }

        return Progress.TryGetValue(token, out var value) ? value : 0;
    }

    public static void Remove(string token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return;
        }

        Progress.TryRemove(token, out _);
    }
}
