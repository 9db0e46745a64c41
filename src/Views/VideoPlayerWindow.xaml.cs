/*
 * Plays a video in a window from an http(s) address or a local file. A local file goes through
 * LocalMediaCrypto, which may hand back a decrypted temporary copy. That copy's path is kept and
 * passed for scheduled deletion when the window closes. Show builds the window, logs the failure
 * and gives up if construction throws, and sets the owner only when it is visible. A 250 ms timer
 * moves the slider and time label. A drag flag stops the timer from moving the slider while the
 * user drags it, and the seek happens when the drag ends.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using PigeonChat.LocalDb;
using PigeonChat.MobileTcp;

namespace PigeonChat.Views;

/// <summary>
/// 视频播放窗口（聊天短视频与朋友圈视频共用）。A local file is played from a plain copy when it
/// is stored sealed; an http(s) address is streamed as it is.
/// </summary>
public partial class VideoPlayerWindow : Window
{
    private readonly DispatcherTimer _positionTimer;
    /// <summary>
    /// Set only when the playable path is a materialized temporary copy, so the source file itself
    /// is never passed for deletion.
    /// </summary>
    private readonly string? _plainTempPath;
    /// <summary>
    /// Play state used by the toggle button and the space key.
    /// </summary>
    private bool _playing;
    /// <summary>
    /// True while the slider thumb is being dragged; UpdatePosition then leaves the slider value
    /// alone.
    /// </summary>
    private bool _dragging;

    private VideoPlayerWindow(string pathOrUrl)
    {
        InitializeComponent();
        // For a URL this gives the text after the last slash.
        Title = Path.GetFileName(pathOrUrl);
        Uri source;
        // The scheme check ignores case; anything without an http(s) prefix is treated as a local
        // path.
        if (pathOrUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            pathOrUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            source = new Uri(pathOrUrl, UriKind.Absolute);
        }
        else
        {
            // MediaElement cannot read a sealed cache file, so it gets a decrypted copy; the copy is
            // removed again when the window closes.
            var playable = LocalMediaCrypto.MaterializePlainTempForPlayback(pathOrUrl);
            if (LocalMediaCrypto.IsMaterializedPlainTemp(playable))
            {
                _plainTempPath = playable;
            }

            // The full path turns a relative path into a valid absolute file URI.
            source = new Uri(Path.GetFullPath(playable), UriKind.Absolute);
        }

        // Started in Play and stopped only on close; Pause leaves it running, so the label stays
        // current after a seek.
        _positionTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _positionTimer.Tick += (_, _) => UpdatePosition();
        Player.Source = source;
        Loaded += (_, _) => Play();
        Closed += VideoPlayerWindow_Closed;
    }

    /// <summary>
    /// Opens a player for a local file or an http(s) address. A local file that cannot be read
    /// is logged and no window opens.
    /// </summary>
    public static void Show(string pathOrUrl, Window? owner)
    {
        if (string.IsNullOrWhiteSpace(pathOrUrl))
        {
            return;
        }

        VideoPlayerWindow window;
        try
        {
            // Trimmed before the constructor, so the scheme check and the file path see no
            // surrounding spaces.
            window = new VideoPlayerWindow(pathOrUrl.Trim());
        }
        catch (Exception ex)
        {
            // Any constructor failure, such as a malformed address, is logged, and no window is
            // shown.
            MobileTcpDebugLoginService.LogStatic("video player open failed: " + ex.Message);
            return;
        }

        // A hidden owner is not used; the window is centred on the screen instead.
        if (owner != null && owner.IsVisible)
        {
            window.Owner = owner;
        }
        else
        {
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        window.Show();
        window.Activate();
    }

    private void Play()
    {
        Player.Play();
        _playing = true;
        PlayPauseButton.Content = "⏸";
        _positionTimer.Start();
    }

    private void Pause()
    {
        Player.Pause();
        _playing = false;
        PlayPauseButton.Content = "▶";
    }

    private void PlayPause_Click(object sender, RoutedEventArgs e)
    {
        if (_playing)
        {
            Pause();
        }
        else
        {
            Play();
        }
    }

    private void Player_MediaOpened(object sender, RoutedEventArgs e)
    {
        // When the duration is unknown, the slider maximum keeps its default value.
        if (Player.NaturalDuration.HasTimeSpan)
        {
            PositionSlider.Maximum = Player.NaturalDuration.TimeSpan.TotalSeconds;
        }

        UpdatePosition();
    }

    private void Player_MediaEnded(object sender, RoutedEventArgs e)
    {
        // Back to the start, paused, so a second click replays the video.
        Player.Position = TimeSpan.Zero;
        Pause();
        UpdatePosition();
    }

    private void Player_MediaFailed(object sender, ExceptionRoutedEventArgs e)
    {
        // The failure is logged and playback paused; the window stays open.
        MobileTcpDebugLoginService.LogStatic("video player failed: " + e.ErrorException?.Message);
        Pause();
    }

    private void PositionSlider_DragStarted(object sender, DragStartedEventArgs e) => _dragging = true;

    private void PositionSlider_DragCompleted(object sender, DragCompletedEventArgs e)
    {
        _dragging = false;
        // Seeks once, when the drag ends, in seconds to match the slider scale set in MediaOpened.
        Player.Position = TimeSpan.FromSeconds(PositionSlider.Value);
    }

    private void UpdatePosition()
    {
        var position = Player.Position;
        if (!_dragging)
        {
            PositionSlider.Value = position.TotalSeconds;
        }

        var total = Player.NaturalDuration.HasTimeSpan ? Player.NaturalDuration.TimeSpan : TimeSpan.Zero;
        // The mm:ss format drops hours, so 1:02:05 shows as 02:05.
        TimeText.Text = $"{position:mm\\:ss} / {total:mm\\:ss}";
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
        }
        else if (e.Key == Key.Space)
        {
            // Space toggles playback, and Handled stops any further handling of that key press.
            PlayPause_Click(sender, e);
            e.Handled = true;
        }
    }

    private void VideoPlayerWindow_Closed(object? sender, EventArgs e)
    {
        // The timer is stopped first, so no tick reads the player after it is closed.
        _positionTimer.Stop();
        Player.Stop();
        Player.Close();
        if (_plainTempPath != null)
        {
            // Deletion is scheduled only after the player has been stopped and closed.
            LocalMediaCrypto.ScheduleDeleteMaterializedPlainTemp(_plainTempPath);
        }
    }
}
