/*
 * Records microphone audio into a temporary 16-bit WAV file and, on stop, turns it into an AAC
 * .m4a file for sending; the WAV is kept only when encoding fails. Start builds a WASAPI recorder
 * on a helper thread with a five-second limit, opens a WaveFileWriter, and appends each captured
 * buffer to it from the DataAvailable handler. StopAndEncode stops capture and closes the writer
 * so the file is complete. It then rejects cancelled, empty or sub-second recordings before
 * encoding. The returned VoiceRecordResult carries the status, file path, clamped duration and
 * extension.
 */
using System;
using System.IO;
using System.Threading;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using PigeonChat.LocalDb;

namespace PigeonChat.MobileTcp;

/// <summary>
/// 微信/QQ 风格录音：Start 开始，松开后 StopAndEncode 生成数据库附件用的 .m4a：
/// Wasapi 采集 PCM16 WAV 临时文件，再编码为 AAC(MP4 容器 .m4a)。编码失败时才回退 .wav。
/// </summary>
public sealed class ImVoiceRecorder : IDisposable
{
    /// <summary>
    /// Recordings under 1000 ms are rejected as TooShort; longer ones have their reported duration
    /// clamped to 60000 ms.
    /// </summary>
    public const long MinDurationMsForSend = 1000;
    public const long MaxDurationMsForSend = 60_000;

    /// <summary>录制格式 44.1kHz 16bit 单声道，录完再编码成 m4a 发送。</summary>
    private static readonly WaveFormat RecordFormat = new(44100, 16, 1);

    private WasapiRecorder? _recorder;
    private WaveFileWriter? _writer;
    /// <summary>
    /// Kept in a field so the same delegate instance can be unsubscribed in DisposeCaptureOnly.
    /// </summary>
    private CaptureDataAvailableHandler? _dataAvailableHandler;
    private string? _tempWavPath;
    private DateTime _startedUtc;
    private bool _isRecording;
    /// <summary>
    /// Counts PCM bytes actually written, so a capture that produced only a header is told apart
    /// from real audio.
    /// </summary>
    private long _bytesWritten;

    public bool IsRecording => _isRecording;

    public void Start()
    {
        // A second Start while recording is ignored rather than restarting capture.
        if (_isRecording)
            return;

        // Clears any recorder and temp file left by an earlier run that never reached
        // StopAndEncode.
        StopInternal(deleteTemp: true);

        _tempWavPath = Path.Combine(
            LocalMediaCrypto.GetVoiceScratchDirectory(),
            $"temp_rec_{Guid.NewGuid():N}.wav");
        _bytesWritten = 0;

        // 在后台线程构建录音器（带超时），再通过事件把 PCM 写入 WaveFileWriter。
        var buildDone = new ManualResetEventSlim(false);
        Exception? buildError = null;
        WasapiRecorder? built = null;
        // The recorder is built on its own background thread and waited for at most 5 s. A stuck
        // device build then surfaces as a TimeoutException, and the thread does not keep the
        // process alive.
        var builder = new Thread(() =>
        {
            try
            {
                built = new WasapiRecorderBuilder()
                    .WithSharedMode()
                    .WithBufferLength(50)
                    .WithFormat(RecordFormat)
                    .Build();
            }
            catch (Exception ex)
            {
                buildError = ex;
            }
            finally
            {
                buildDone.Set();
            }
        })
        {
            IsBackground = true,
            Name = "PigeonChat WasapiRecorder build"
        };
        builder.Start();
        if (!buildDone.Wait(5000))
            throw new TimeoutException("WasapiRecorder build timeout");
        if (buildError != null)
            throw buildError;

        var recorderInstance = built ?? throw new InvalidOperationException("WasapiRecorder build returned null");
        _recorder = recorderInstance;

        // The header uses the format the recorder reports, so it matches the bytes that arrive in
        // OnDataAvailable.
        _writer = new WaveFileWriter(_tempWavPath, recorderInstance.WaveFormat);
        _dataAvailableHandler = (buffer, flags, devicePosition, qpcPosition) =>
        {
            OnDataAvailable(buffer, flags, devicePosition, qpcPosition);
        };
        recorderInstance.DataAvailable += _dataAvailableHandler;
        recorderInstance.RecordingStopped += OnRecordingStopped;
        // The start time is taken just before capture begins; the duration is wall-clock time from
        // here until StopAndEncode.
        _startedUtc = DateTime.UtcNow;
        recorderInstance.StartRecording();
        _isRecording = true;
        MobileTcpDebugLoginService.LogStatic(
            $"voice record started via WasapiRecorder fmt={recorderInstance.WaveFormat}");
    }

    /// <param name="cancel">true：取消录音，不保留音频文件</param>
    public VoiceRecordResult StopAndEncode(bool cancel = false)
    {
        if (!_isRecording)
            return VoiceRecordResult.Fail(VoiceRecordStatus.NotRecording, 0);

        // Cleared first, so a repeated StopAndEncode returns NotRecording.
        _isRecording = false;
        // Example: holding for 3.2 s gives 3200.
        var durationMs = (long)(DateTime.UtcNow - _startedUtc).TotalMilliseconds;

        try
        {
            _recorder?.StopRecording();
            // The 80 ms wait lets buffers still in flight reach the writer before it is closed
            // below.
            Thread.Sleep(80);
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic("voice record stop error: " + ex.Message);
        }

        // Disposing the writer finishes the WAV header, so the file length and contents checked
        // below are final.
        DisposeCaptureOnly();

        if (cancel)
        {
            TryDelete(_tempWavPath);
            _tempWavPath = null;
            return VoiceRecordResult.Fail(VoiceRecordStatus.Cancelled, 0);
        }

        if (string.IsNullOrWhiteSpace(_tempWavPath) || !File.Exists(_tempWavPath))
        {
            TryDelete(_tempWavPath);
            _tempWavPath = null;
            return VoiceRecordResult.Fail(VoiceRecordStatus.NoAudioFile, 0);
        }

        var wavLength = new FileInfo(_tempWavPath).Length;
        // A file of 44 bytes or less holds no more than a canonical RIFF header, and zero written
        // bytes means no samples arrived.
        if (wavLength <= 44 || _bytesWritten <= 0)
        {
            MobileTcpDebugLoginService.LogStatic(
                $"voice empty wav bytes={wavLength}, written={_bytesWritten}");
            TryDelete(_tempWavPath);
            _tempWavPath = null;
            return VoiceRecordResult.Fail(VoiceRecordStatus.NoAudioFile, 0);
        }

        // Example: an 800 ms hold fails as TooShort and still reports 800, so the caller can show
        // how long it was.
        if (durationMs < MinDurationMsForSend)
        {
            MobileTcpDebugLoginService.LogStatic("voice too short durationMs=" + durationMs);
            TryDelete(_tempWavPath);
            _tempWavPath = null;
            return VoiceRecordResult.Fail(VoiceRecordStatus.TooShort, durationMs);
        }

        // Only the reported duration is clamped here, for example 61500 becomes 60000.
        if (durationMs > MaxDurationMsForSend)
            durationMs = MaxDurationMsForSend;

        var voiceDir = LocalMediaCrypto.GetVoiceScratchDirectory();
        var m4aPath = Path.Combine(voiceDir, $"temp_voice_{Guid.NewGuid():N}.m4a");
        var wavSourcePath = _tempWavPath!;

        try
        {
            EncodeWavToM4a(wavSourcePath, m4aPath);
            // Success requires a non-empty .m4a; only then is the source WAV deleted.
            if (File.Exists(m4aPath) && new FileInfo(m4aPath).Length > 0)
            {
                TryDelete(wavSourcePath);
                _tempWavPath = null;
                MobileTcpDebugLoginService.LogStatic(
                    $"voice m4a encode ok durationMs={durationMs}, bytes={new FileInfo(m4aPath).Length}");
                return VoiceRecordResult.Ok(m4aPath, durationMs, ".m4a");
            }

            TryDelete(m4aPath);
            MobileTcpDebugLoginService.LogStatic("voice m4a encode produced empty file");
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic("voice m4a encode failed: " + ex.Message);
            TryDelete(m4aPath);
        }

        try
        {
            var wavPath = Path.Combine(voiceDir, $"temp_voice_{Guid.NewGuid():N}.wav");
            // The fallback renames the scratch WAV to a temp_voice name in the same directory, so
            // both outcomes share one naming scheme.
            File.Move(wavSourcePath, wavPath, overwrite: true);
            _tempWavPath = null;
            MobileTcpDebugLoginService.LogStatic(
                $"voice fallback wav bytes={new FileInfo(wavPath).Length}");
            return VoiceRecordResult.Ok(wavPath, durationMs, ".wav");
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic("voice wav fallback failed: " + ex.Message);
            TryDelete(_tempWavPath);
            _tempWavPath = null;
            return VoiceRecordResult.Fail(VoiceRecordStatus.EncodeFailed, durationMs);
        }
    }

    public void Dispose()
    {
        StopInternal(deleteTemp: true);
    }

    /// <summary>
    /// Runs on the capture thread for each buffer.
    /// </summary>
    private void OnDataAvailable(ReadOnlySpan<byte> buffer, NAudio.CoreAudioApi.AudioClientBufferFlags flags,
        long devicePosition, long qpcPosition)
    {
        if (_writer == null || buffer.Length <= 0)
            return;

        _writer.Write(buffer);
        _bytesWritten += buffer.Length;

        // At 60 s capture stops from inside the callback, but _isRecording stays true until
        // StopAndEncode is called.
        if ((DateTime.UtcNow - _startedUtc).TotalMilliseconds >= MaxDurationMsForSend)
        {
            // 达到时长上限时由 UI 在 MouseUp 时统一 StopAndEncode 截断
            try { _recorder?.StopRecording(); } catch { /* */ }
        }
    }

    private void OnRecordingStopped(object? sender, StoppedEventArgs e)
    {
        if (e.Exception != null)
        {
            MobileTcpDebugLoginService.LogStatic(
                "voice recording stopped with error: " + e.Exception.Message);
        }
    }

    private void StopInternal(bool deleteTemp)
    {
        DisposeCaptureOnly();
        _isRecording = false;
        if (deleteTemp)
        {
            TryDelete(_tempWavPath);
            _tempWavPath = null;
        }
    }

    /// <summary>
    /// Handlers are detached before the recorder stops and is disposed, so no late buffer is
    /// written into a writer that is being closed.
    /// </summary>
    private void DisposeCaptureOnly()
    {
        if (_recorder != null)
        {
            if (_dataAvailableHandler != null)
            {
                _recorder.DataAvailable -= _dataAvailableHandler;
                _dataAvailableHandler = null;
            }
            _recorder.RecordingStopped -= OnRecordingStopped;
            try { _recorder.StopRecording(); } catch { /* */ }
            try { _recorder.Dispose(); } catch { /* */ }
            _recorder = null;
        }

        try
        {
            _writer?.Dispose();
        }
        catch
        {
            // ignore
        }

        _writer = null;
    }

    private static void EncodeWavToM4a(string wavPath, string m4aPath)
    {
        // Media Foundation must be started before its AAC encoder is used; the bitrate below is
        // 64000 bits per second.
        NAudio.MediaFoundation.MediaFoundationApi.Startup();
        using var reader = new WaveFileReader(wavPath);
        MediaFoundationEncoder.EncodeToAac(reader, m4aPath, 64000);
    }

    private static void TryDelete(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return;
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
            // ignore
        }
    }

    public enum VoiceRecordStatus
    {
        Success,
        NotRecording,
        Cancelled,
        TooShort,
        NoAudioFile,
        EncodeFailed
    }

    public sealed class VoiceRecordResult
    {
        public VoiceRecordStatus Status { get; init; }
        public string? LocalFilePath { get; init; }
        public long DurationMs { get; init; }
        /// <summary>.m4a 或 .wav（编码兜底）</summary>
        public string Extension { get; init; } = ".m4a";
        /// <summary>
        /// A success also needs a non-blank path, so a default-built result never counts as
        /// success.
        /// </summary>
        public bool IsSuccess => Status == VoiceRecordStatus.Success && !string.IsNullOrWhiteSpace(LocalFilePath);

        public static VoiceRecordResult Ok(string path, long durationMs, string extension) =>
            new()
            {
                Status = VoiceRecordStatus.Success,
                LocalFilePath = path,
                DurationMs = durationMs,
                Extension = extension
            };

        public static VoiceRecordResult Fail(VoiceRecordStatus status, long durationMs = 0) =>
            new()
            {
                Status = status,
                DurationMs = durationMs
            };
    }
}
