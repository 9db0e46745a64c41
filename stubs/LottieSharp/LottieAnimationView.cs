// Stand-in for the LottieSharp package (not served here): keeps FileName and plays for the animation's length without drawing it.
using System.IO;
using System.Text.Json;
using System.Windows.Controls;
using System.Windows.Threading;

namespace LottieSharp.WPF;

/// <summary>
/// Draws nothing. PlayAnimation reads the length of the Lottie JSON named by FileName (frames
/// "op" - "ip" at "fr" frames per second) and raises OnStop once that time has passed; a file
/// that cannot be read stops at once.
/// </summary>
public class LottieAnimationView : Control
{
    private const double MaxSeconds = 60;

    private DispatcherTimer? _playTimer;

    public event EventHandler? OnStop;

    public string? FileName { get; set; }

    public void PlayAnimation()
    {
        // Starting again while playing begins a new run, as a replay does.
        _playTimer?.Stop();

        var length = ReadLength(FileName);
        if (length <= TimeSpan.Zero)
        {
            OnStop?.Invoke(this, EventArgs.Empty);
            return;
        }

        var timer = new DispatcherTimer(DispatcherPriority.Normal, Dispatcher) { Interval = length };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            if (ReferenceEquals(_playTimer, timer))
                _playTimer = null;
            OnStop?.Invoke(this, EventArgs.Empty);
        };
        _playTimer = timer;
        timer.Start();
    }

    private static TimeSpan ReadLength(string? fileName)
    {
        if (string.IsNullOrEmpty(fileName) || !File.Exists(fileName))
            return TimeSpan.Zero;

        try
        {
            using var stream = File.OpenRead(fileName);
            using var doc = JsonDocument.Parse(stream);
            var root = doc.RootElement;
            if (!root.TryGetProperty("fr", out var fr) || !fr.TryGetDouble(out var frameRate) || frameRate <= 0)
                return TimeSpan.Zero;

            var inPoint = root.TryGetProperty("ip", out var ip) && ip.TryGetDouble(out var i) ? i : 0;
            var outPoint = root.TryGetProperty("op", out var op) && op.TryGetDouble(out var o) ? o : inPoint;
            var seconds = (outPoint - inPoint) / frameRate;
            // A broken header could give any number; a sticker plays for a minute at most.
            return seconds > 0 ? TimeSpan.FromSeconds(Math.Min(seconds, MaxSeconds)) : TimeSpan.Zero;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return TimeSpan.Zero;
        }
    }
}
