/*
 * Plays one voice clip at a time through static state guarded by one lock, keyed by a
 * caller-supplied token for the clip. Play either resumes a paused clip with the same token, or
 * tears down the current playback and opens a new reader and output device, seeking to a saved
 * fraction of the clip. Pause writes the current fraction to VoiceWaveformProgressStore, so
 * TryGetProgress01 can still report it after the playback objects are gone. The end of playback is
 * detected both by the device's PlaybackStopped event and by a 400 ms dispatcher timer. Both paths
 * call StopInternal, which saves or clears progress, disposes the device and reader, and invokes
 * the stored stop callback.
 */
using System;
using System.Windows.Threading;
using NAudio.Wave;

namespace PigeonChat.MobileTcp;

/// <summary>
/// 聊天气泡语音播放：传入本地 m4a/wav 绝对路径。
/// 波形进度与播放器解耦（见 VoiceWaveformProgressStore），避免切窗口后暂停态丢失。
/// </summary>
public static class ImVoicePlayer
{
    /// <summary>
    /// Every public member, the device event handler and the timer tick take this lock before
    /// touching any field below.
    /// </summary>
    private static readonly object Sync = new();
    private static IWavePlayer? _output;
    private static WaveStream? _reader;
    /// <summary>
    /// Null when nothing is loaded; it stays set while a clip is paused, because the device and
    /// reader are kept alive for resuming.
    /// </summary>
    private static string? _activeToken;
    private static string? _localFilePath;
    private static Action? _onStopped;
    private static DispatcherTimer? _watchdog;
    private static bool _isPaused;

    /// <summary>
    /// Unlike ActiveToken, this yields null for a paused clip, so it names only a clip that is
    /// actually sounding.
    /// </summary>
    public static string? PlayingToken
    {
        get
        {
            lock (Sync)
                return _isPaused ? null : _activeToken;
        }
    }

    public static string? ActiveToken
    {
        get
        {
            lock (Sync)
                return _activeToken;
        }
    }

    public static bool IsPlaying(string? token)
    {
        if (string.IsNullOrEmpty(token)) return false;
        lock (Sync)
        {
            return !_isPaused &&
                   string.Equals(_activeToken, token, StringComparison.Ordinal) &&
                   _output != null;
        }
    }

    public static bool IsPaused(string? token)
    {
        if (string.IsNullOrEmpty(token)) return false;
        lock (Sync)
        {
            // A paused clip counts only while both the device and the reader are still alive,
            // which is what Play and Resume need to continue it in place.
            return _isPaused &&
                   string.Equals(_activeToken, token, StringComparison.Ordinal) &&
                   _output != null &&
                   _reader != null;
        }
    }

    /// <summary>当前或已保存的播放进度 0~1</summary>
    public static double? TryGetProgress01(string? token)
    {
        if (string.IsNullOrEmpty(token)) return null;
        lock (Sync)
        {
            // The live position is read only when the requested token is the loaded one; any other
            // token, or a read error, falls through to the saved value.
            if (string.Equals(_activeToken, token, StringComparison.Ordinal) && _reader != null)
            {
                try
                {
                    return ReadProgress01Unlocked();
                }
                catch
                {
                    // 回落到已保存进度
                }
            }
        }

        var saved = VoiceWaveformProgressStore.Get(token);
        // A saved value of zero or less comes back as null.
        return saved > 0d ? saved : null;
    }

    /// <param name="startProgress01">null：沿用已保存进度（暂停/切窗）；0：从头播</param>
    public static void Play(string localFilePath, string token, Action? onStopped = null,
        double? startProgress01 = null)
    {
        if (string.IsNullOrWhiteSpace(localFilePath) || string.IsNullOrWhiteSpace(token))
            return;

        lock (Sync)
        {
            // 同一语音：从程序内暂停恢复
            if (_isPaused &&
                string.Equals(_activeToken, token, StringComparison.Ordinal) &&
                _output != null &&
                _reader != null)
            {
                try
                {
                    // A resume keeps the earlier callback when this call passes none.
                    _onStopped = onStopped ?? _onStopped;
                    _output.Play();
                    _isPaused = false;
                    StartWatchdog();
                    return;
                }
                catch (Exception ex)
                {
                    MobileTcpDebugLoginService.LogStatic("voice resume failed: " + ex.Message);
                    // 继续走重新打开
                }
            }

            // Whatever was loaded is stopped first and its callback fires. Its progress is kept
            // unless it had reached 98%, so switching clips lets the old one resume later.
            StopInternal(notifyStopped: true, clearProgress: false);

            try
            {
                WaveStream reader;
                try
                {
                    // Media Foundation is tried first, and AudioFileReader is used only if it
                    // throws.
                    reader = new MediaFoundationReader(localFilePath);
                }
                catch
                {
                    reader = new AudioFileReader(localFilePath);
                }

                // Example: with a null start and 0.4 saved for a 30 s clip, the reader seeks to 12
                // s. Values at or below 0.001, or at or above 0.999, leave the reader at its
                // opening position. An explicit 0 therefore plays from the start.
                var restoreProgress = startProgress01 ?? VoiceWaveformProgressStore.Get(token);
                if (restoreProgress > 0.001 && restoreProgress < 0.999)
                {
                    try
                    {
                        var total = reader.TotalTime;
                        if (total.TotalSeconds > 0.05)
                            reader.CurrentTime = TimeSpan.FromSeconds(total.TotalSeconds * restoreProgress);
                    }
                    catch (Exception seekEx)
                    {
                        MobileTcpDebugLoginService.LogStatic("voice seek failed: " + seekEx.Message);
                    }
                }

                IWavePlayer output;
                try
                {
                    // WASAPI shared mode with 50 ms latency; if building it throws, WaveOut is
                    // used instead.
                    output = new WasapiPlayerBuilder()
                        .WithSharedMode()
                        .WithLatency(50)
                        .Build();
                }
                catch
                {
                    output = new WaveOut();
                }

                output.PlaybackStopped += Output_PlaybackStopped;
                output.Init(reader);

                // State is published only after Init has accepted the reader, so the fields never
                // point at a half-built device.
                _reader = reader;
                _output = output;
                _activeToken = token;
                _localFilePath = localFilePath;
                _onStopped = onStopped;
                _isPaused = false;
                output.Play();
                StartWatchdog();
            }
            catch (Exception ex)
            {
                // On failure the state is reset and this call's own callback is invoked, so the
                // caller sees a stop even though nothing played.
                MobileTcpDebugLoginService.LogStatic("voice play failed: " + ex.Message);
                DisposePlayback();
                _activeToken = null;
                _localFilePath = null;
                _isPaused = false;
                _onStopped = null;
                try { onStopped?.Invoke(); } catch { /* */ }
            }
        }
    }

    /// <summary>
    /// Returns the paused fraction 0–1, or null when nothing is loaded, the token names another
    /// clip, or pausing throws. A null or empty token matches whatever is loaded.
    /// </summary>
    public static double? Pause(string? token = null)
    {
        lock (Sync)
        {
            if (_output == null || _reader == null || _activeToken == null)
                return null;
            if (!string.IsNullOrEmpty(token) && !string.Equals(_activeToken, token, StringComparison.Ordinal))
                return null;

            if (_isPaused)
                return ReadProgress01Unlocked();

            try
            {
                var progress = ReadProgress01Unlocked();
                // The fraction is stored before the device pauses, so a later Play with a null
                // start can restore it even after the device has been torn down.
                VoiceWaveformProgressStore.Put(_activeToken, progress);
                _output.Pause();
                _isPaused = true;
                StopWatchdog();
                return progress;
            }
            catch (Exception ex)
            {
                MobileTcpDebugLoginService.LogStatic("voice pause failed: " + ex.Message);
                return null;
            }
        }
    }

    /// <summary>
    /// Resumes only a clip still held in memory. Unlike Play, it never reopens the file, and it
    /// returns false when nothing is paused.
    /// </summary>
    public static bool Resume(string? token = null)
    {
        lock (Sync)
        {
            if (!_isPaused || _output == null || _activeToken == null)
                return false;
            if (!string.IsNullOrEmpty(token) && !string.Equals(_activeToken, token, StringComparison.Ordinal))
                return false;

            try
            {
                _output.Play();
                _isPaused = false;
                StartWatchdog();
                return true;
            }
            catch (Exception ex)
            {
                MobileTcpDebugLoginService.LogStatic("voice resume failed: " + ex.Message);
                return false;
            }
        }
    }

    /// <param name="clearProgress">true：彻底停掉并清除进度；false：停掉但保留进度</param>
    public static void Stop(bool clearProgress = true)
    {
        lock (Sync)
        {
            StopInternal(notifyStopped: true, clearProgress: clearProgress);
        }
    }

    /// <summary>
    /// The caller must hold Sync. Example: 7.5 s into a 30 s clip gives 0.25. A total of 1 ms or
    /// less gives 0, which avoids dividing by a near-zero length.
    /// </summary>
    private static double ReadProgress01Unlocked()
    {
        if (_reader == null) return 0d;
        var totalSec = _reader.TotalTime.TotalSeconds;
        if (totalSec <= 0.001) return 0d;
        return Math.Clamp(_reader.CurrentTime.TotalSeconds / totalSec, 0, 1);
    }

    /// <summary>
    /// A stop that arrives while paused or after StopInternal is ignored. Any other stop is treated
    /// as the clip finishing, so its saved progress is cleared.
    /// </summary>
    private static void Output_PlaybackStopped(object? sender, StoppedEventArgs e)
    {
        lock (Sync)
        {
            if (_activeToken == null || _isPaused)
                return;
            StopInternal(notifyStopped: true, clearProgress: true);
        }
    }

    /// <summary>
    /// The caller must hold Sync. The callback therefore runs inside the lock; because Monitor is
    /// reentrant, it may call back into this class on the same thread.
    /// </summary>
    private static void StopInternal(bool notifyStopped, bool clearProgress)
    {
        StopWatchdog();
        if (_activeToken != null && _reader != null)
        {
            try
            {
                var progress = ReadProgress01Unlocked();
                // Example: stopping at 0.99 removes the entry so the next play starts over, while
                // stopping at 0.5 saves 0.5.
                if (clearProgress || progress >= 0.98)
                    VoiceWaveformProgressStore.Remove(_activeToken);
                else
                    VoiceWaveformProgressStore.Put(_activeToken, progress);
            }
            catch
            {
                // If the position can't be read, the existing saved entry is left alone unless
                // clearProgress asks for removal.
                if (clearProgress)
                    VoiceWaveformProgressStore.Remove(_activeToken);
            }
        }

        // The callback is taken and all fields are cleared before disposal and invocation, so a
        // callback that starts new playback finds an empty player.
        var cb = _onStopped;
        _onStopped = null;
        _activeToken = null;
        _localFilePath = null;
        _isPaused = false;
        DisposePlayback();

        if (notifyStopped)
        {
            try { cb?.Invoke(); } catch { /* */ }
        }
    }

    private static void DisposePlayback()
    {
        try
        {
            if (_output != null)
            {
                // The handler is detached before Stop, so stopping here can't re-enter
                // Output_PlaybackStopped.
                _output.PlaybackStopped -= Output_PlaybackStopped;
                try { _output.Stop(); } catch { /* */ }
                _output.Dispose();
            }
        }
        catch
        {
            // ignore
        }
        finally
        {
            _output = null;
        }

        try
        {
            _reader?.Dispose();
        }
        catch
        {
            // ignore
        }
        finally
        {
            _reader = null;
        }
    }

    /// <summary>
    /// The timer ticks on the dispatcher of the thread that called Play or Resume. It is a backstop
    /// for when PlaybackStopped does not arrive.
    /// </summary>
    private static void StartWatchdog()
    {
        StopWatchdog();
        _watchdog = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(400)
        };
        _watchdog.Tick += (_, _) =>
        {
            lock (Sync)
            {
                // The timer shuts itself off once nothing is playing, so a paused or stopped
                // player has no live timer.
                if (_output == null || _activeToken == null || _isPaused)
                {
                    StopWatchdog();
                    return;
                }

                try
                {
                    if (_output.PlaybackState == PlaybackState.Stopped)
                        StopInternal(notifyStopped: true, clearProgress: true);
                }
                catch
                {
                    StopInternal(notifyStopped: true, clearProgress: true);
                }
            }
        };
        _watchdog.Start();
    }

    private static void StopWatchdog()
    {
        if (_watchdog == null) return;
        _watchdog.Stop();
        _watchdog = null;
    }
}
