/*
 * Turns an audio file into a fixed number of bar heights for a voice waveform. The file is decoded
 * through NAudio, mixed to mono and cut into equal time buckets, and each bucket's RMS becomes one
 * bar. The bars are then normalized, smoothed and lifted so quiet bars stay visible. When the file
 * is missing, fails to decode or yields the wrong count, pseudo-random bars seeded from the path
 * are returned instead, so callers always receive barCount values. ResampleByBucketMax fits an
 * existing bar array to another width.
 */
using System.IO;
using NAudio.Wave;

namespace PigeonChat.MobileTcp;

public static class VoiceWaveformSampler
{
    public const int SampleBarCount = 64;

    public static float[] SampleFromFile(string? filePath, int barCount = SampleBarCount)
    {
        // A non-positive count falls back to 64 bars rather than returning an empty array.
        if (barCount <= 0)
        {
            barCount = SampleBarCount;
        }

        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            return FallbackBars(filePath, barCount);
        }

        try
        {
            var bars = DecodeToBars(filePath, barCount);
            if (bars is not null && bars.Length == barCount)
            {
                return bars;
            }
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic("voice waveform sample failed: " + ex.Message);
        }

        return FallbackBars(filePath, barCount);
    }

    private static float[] DecodeToBars(string path, int barCount)
    {
        using var reader = OpenReader(path);
        var provider = reader.ToSampleProvider();
        var channels = Math.Max(1, provider.WaveFormat.Channels);
        var sampleRate = Math.Max(1, provider.WaveFormat.SampleRate);
        // The frames per bar come from the reported duration: 10 s at 16000 Hz with 64 bars gives
        // 160000 frames, or 2500 frames per bar. framesPerBar is kept at 1 or more.
        var totalFrames = (long)Math.Max(1d, reader.TotalTime.TotalSeconds * sampleRate);
        var framesPerBar = Math.Max(1L, totalFrames / barCount);
        var bars = new float[barCount];
        // The buffer holds 4096 whole frames, and the inner loop consumes only complete frames.
        var buffer = new float[4096 * channels];
        long frameIndex = 0;
        var barIndex = 0;
        double sumSquares = 0;
        var sampleCount = 0;

        while (barIndex < barCount)
        {
            var read = provider.Read(buffer);
            if (read <= 0)
            {
                break;
            }

            for (var offset = 0; offset + channels <= read; offset += channels)
            {
                var mono = 0f;
                for (var channel = 0; channel < channels; channel++)
                {
                    mono += buffer[offset + channel];
                }

                mono /= channels;
                sumSquares += mono * mono;
                sampleCount++;
                frameIndex++;
                var barEnd = (barIndex + 1) * framesPerBar;
                // The last bar is never closed inside the loop, so frames beyond the estimated
                // total all add to it; reading stops only when the provider returns no samples.
                if (frameIndex >= barEnd && barIndex < barCount - 1)
                {
                    bars[barIndex] = sampleCount > 0 ? (float)Math.Sqrt(sumSquares / sampleCount) : 0f;
                    barIndex++;
                    sumSquares = 0;
                    sampleCount = 0;
                }
            }
        }

        if (barIndex < barCount)
        {
            // Writes the RMS of the bar still open and zeros any bars not reached when the audio
            // ended early.
            bars[barIndex] = sampleCount > 0 ? (float)Math.Sqrt(sumSquares / sampleCount) : 0f;
            for (var rest = barIndex + 1; rest < barCount; rest++)
            {
                bars[rest] = 0f;
            }
        }

        return AmplifyBars(Smooth(Normalize(bars)));
    }

    private static WaveStream OpenReader(string path)
    {
        try
        {
            // Media Foundation is tried first; if its constructor throws, AudioFileReader is used
            // instead.
            return new MediaFoundationReader(path);
        }
        catch
        {
            return new AudioFileReader(path);
        }
    }

    private static float[] Normalize(float[] raw)
    {
        // Peak starts at 0.02 so near-silent recordings are not stretched to full height. With a
        // loudest bar of 0.01, every bar is divided by 0.02 and reaches at most 0.5.
        var peak = 0.02f;
        foreach (var value in raw)
        {
            if (value > peak)
            {
                peak = value;
            }
        }

        var result = new float[raw.Length];
        for (var i = 0; i < raw.Length; i++)
        {
            result[i] = Math.Min(1f, raw[i] / peak);
        }

        return result;
    }

    private static float[] Smooth(float[] input)
    {
        if (input.Length < 3)
        {
            return input;
        }

        var result = new float[input.Length];
        result[0] = input[0];
        for (var i = 1; i < input.Length - 1; i++)
        {
            // Each inner bar becomes a 1-2-1 weighted average of itself and its neighbours, while
            // both end bars are kept as they are. Input shorter than 3 bars is returned as the
            // same array.
            result[i] = (input[i - 1] + input[i] * 2f + input[i + 1]) * 0.25f;
        }

        result[^1] = input[^1];
        return result;
    }

    private static float[] AmplifyBars(float[] input)
    {
        var result = new float[input.Length];
        for (var i = 0; i < input.Length; i++)
        {
            var value = Math.Clamp(input[i], 0f, 1f);
            // Values under 0.018 become a 0.08 stub. Others get a 0.58 power curve scaled by 0.98
            // and clamped to 0.1–1, so 0.25 becomes about 0.439.
            if (value < 0.018f)
            {
                result[i] = 0.08f;
            }
            else
            {
                var amplified = (float)(Math.Pow(value, 0.58) * 0.98);
                result[i] = Math.Clamp(amplified, 0.1f, 1f);
            }
        }

        return result;
    }

    private static float[] FallbackBars(string? path, int barCount)
    {
        // string.GetHashCode is randomized per process in .NET, so the fallback bars for a path
        // repeat only within one run. A null path seeds 0.
        var random = new Random(path?.GetHashCode(StringComparison.Ordinal) ?? 0);
        var bars = new float[barCount];
        var level = 0.35f;
        for (var i = 0; i < barCount; i++)
        {
            // This is a random walk from 0.35 with steps in [-0.25, 0.25), clamped to 0.12–1, and
            // then smoothed and amplified like decoded bars.
            var delta = (float)((random.NextDouble() - 0.5) * 0.5);
            level = Math.Clamp(level + delta, 0.12f, 1f);
            bars[i] = level;
        }

        return AmplifyBars(Smooth(bars));
    }

    public static float[] ResampleByBucketMax(float[]? source, int targetCount)
    {
        if (source is null || source.Length == 0)
        {
            return Array.Empty<float>();
        }

        if (targetCount <= 0)
        {
            // A non-positive target keeps the source length, so the result is a copy.
            targetCount = source.Length;
        }

        if (source.Length == targetCount)
        {
            return (float[])source.Clone();
        }

        var result = new float[targetCount];
        var sourceLength = source.Length;
        for (var i = 0; i < targetCount; i++)
        {
            // Each output takes the max of source range [start, end): 10 to 4 gives ranges 0–2,
            // 2–5, 5–7 and 7–10. Upsampling 2 to 4 forces one-element ranges, so each source value
            // appears twice.
            var start = (int)Math.Floor((double)(i * sourceLength) / targetCount);
            var end = (int)Math.Floor((double)((i + 1) * sourceLength) / targetCount);
            if (end <= start)
            {
                end = start + 1;
            }

            if (end > sourceLength)
            {
                end = sourceLength;
            }

            var max = 0f;
            for (var j = start; j < end; j++)
            {
                if (source[j] > max)
                {
                    max = source[j];
                }
            }

            result[i] = max;
        }

        return result;
    }
}
