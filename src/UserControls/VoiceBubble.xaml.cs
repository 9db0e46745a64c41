using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;
using PigeonChat.LocalDb;
using PigeonChat.MobileTcp;
using PigeonChat.Models;
using PigeonChat.Themes;
using PigeonChat.Views;

namespace PigeonChat.UserControls;

/// <summary>
/// Plays a message's voice clip through ImVoicePlayer: a click plays, pauses or resumes it and keeps
/// Message.IsVoicePlaying; a clip not on disk is first fetched with ImVoiceService. The waveform
/// comes from VoiceWaveformSampler, kept in VoiceWaveformCache; the played part follows the
/// player's progress (saved in VoiceWaveformProgressStore while paused).
/// </summary>
public partial class VoiceBubble : UserControl
{
    private const int BarCount = 24;

    private readonly DispatcherTimer _progressTimer = new() { Interval = TimeSpan.FromMilliseconds(200) };

    public VoiceBubble()
    {
        InitializeComponent();
        DataContextChanged += (_, _) => _ = LoadWaveformAsync();
        _progressTimer.Tick += (_, _) => PaintProgress();
        Unloaded += (_, _) => _progressTimer.Stop();
    }

    /// <summary>The player's key for a clip: the message's fingerprint, else its server file name.</summary>
    private static string? TokenOf(Message message) =>
        string.IsNullOrWhiteSpace(message.FingerPrint) ? message.VoiceFileName : message.FingerPrint;

    private async void RootBorder_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // In multi-select mode the press already ticked the row; the release must not play.
        if (DataContext is not Message message || message.MultiSelectCheckVisible
            || TokenOf(message) is not { } token || string.IsNullOrWhiteSpace(token))
        {
            return;
        }

        e.Handled = true;
        if (ImVoicePlayer.IsPlaying(token))
        {
            ImVoicePlayer.Pause(token);
            message.IsVoicePlaying = false;
            PaintProgress();
            return;
        }

        if (ImVoicePlayer.IsPaused(token) && ImVoicePlayer.Resume(token))
        {
            message.IsVoicePlaying = true;
            _progressTimer.Start();
            return;
        }

        var path = message.VoiceLocalPath;
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            path = await ImVoiceService.DownloadToCacheAsync(message.VoiceFileName);
            if (path == null)
            {
                AlertWindow.ShowLocalized("TcpErr_VoiceNotFound");
                return;
            }

            message.VoiceLocalPath = path;
            _ = LoadWaveformAsync();
        }

        string plain;
        try
        {
            // Cached clips are sealed on disk; the player reads a plain copy, dropped once it stops.
            plain = await Task.Run(() => LocalMediaCrypto.MaterializePlainTemp(path));
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic("voice open failed: " + ex.Message);
            AlertWindow.ShowLocalized("TcpErr_VoiceNotFound");
            return;
        }

        // Starting this clip stops any other one, whose own callback clears its row.
        ImVoicePlayer.Play(plain, token, () => Dispatcher.BeginInvoke(new Action(() =>
        {
            message.IsVoicePlaying = false;
            LocalMediaCrypto.ScheduleDeleteMaterializedPlainTemp(plain);
        })));
        message.IsVoicePlaying = ImVoicePlayer.IsPlaying(token);
        if (message.IsVoicePlaying)
        {
            _progressTimer.Start();
        }
    }

    /// <summary>
    /// Draws the bars of the bound clip; a clip not downloaded yet gets the sampler's stand-in bars,
    /// drawn from its name, until the click that fetches it.
    /// </summary>
    private async Task LoadWaveformAsync()
    {
        if (DataContext is not Message message)
        {
            WaveformPanel.Children.Clear();
            return;
        }

        var source = message.VoiceLocalPath ?? message.VoiceFileName ?? string.Empty;
        var bars = VoiceWaveformCache.TryGet(source, BarCount);
        if (bars == null)
        {
            bars = await Task.Run(() => Sample(source));
            VoiceWaveformCache.Put(source, BarCount, bars);
        }

        // A recycled row may show another message by now.
        if (DataContext != message)
        {
            return;
        }

        WaveformPanel.Children.Clear();
        foreach (var bar in bars)
        {
            WaveformPanel.Children.Add(new Rectangle
            {
                Width = 2,
                Height = Math.Max(2, bar * WaveformPanel.Height),
                Margin = new Thickness(1, 0, 1, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
        }

        PaintProgress();
        if (message.IsVoicePlaying)
        {
            _progressTimer.Start();
        }
    }

    private static float[] Sample(string source)
    {
        string? plain = null;
        try
        {
            plain = File.Exists(source) ? LocalMediaCrypto.MaterializePlainTemp(source) : source;
            return VoiceWaveformSampler.SampleFromFile(plain, BarCount);
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic("voice waveform load failed: " + ex.Message);
            return VoiceWaveformSampler.SampleFromFile(null, BarCount);
        }
        finally
        {
            if (plain != null)
            {
                LocalMediaCrypto.TryDeleteMaterializedPlainTemp(plain);
            }
        }
    }

    /// <summary>Colours the played bars; the timer stops once the clip no longer plays.</summary>
    private void PaintProgress()
    {
        if (DataContext is not Message message)
        {
            _progressTimer.Stop();
            return;
        }

        var progress = ImVoicePlayer.TryGetProgress01(TokenOf(message)) ?? 0;
        var played = (int)Math.Round(progress * WaveformPanel.Children.Count);
        for (var i = 0; i < WaveformPanel.Children.Count; i++)
        {
            ThemeBrushes.Set((Rectangle)WaveformPanel.Children[i], Shape.FillProperty, i < played ? ThemeBrushes.Accent : ThemeBrushes.TextSecondary);
        }

        if (!message.IsVoicePlaying)
        {
            _progressTimer.Stop();
        }
    }
}
