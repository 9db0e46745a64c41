/*
 * Tests the upload pause path: a StreamPauseGate registered in the static VideoTransferPauseHub
 * under a key blocks ProgressReportingReadStream reads until resumed, and a paused wait ends on
 * cancellation. A further test covers GroupAtMentionState, which keeps only mentioned users whose
 * names still appear in the text.
 */
using PigeonChat.MobileTcp;
using Xunit;

namespace PigeonChat.Tests;

public class TransferPauseTests
{
    [Fact]
    public async Task UploadStream_WaitsWhilePausedThroughTheHub_AndReportsEveryByte()
    {
        var data = new byte[300_000];
        var reports = new List<FileDownloadProgress>();
        var gate = new StreamPauseGate();
        // The hub is static, so a fresh key keeps this test apart from any other registration.
        var key = "fp-" + Guid.NewGuid().ToString("N");
        VideoTransferPauseHub.Register(key, gate);
        using var stream = new ProgressReportingReadStream(
            new MemoryStream(data), data.Length, new SyncProgress(reports.Add), gate);

        Assert.True(VideoTransferPauseHub.TryPause(key));
        // Pausing an already paused gate reports false.
        Assert.False(VideoTransferPauseHub.TryPause(key));
        var read = stream.ReadAsync(new byte[data.Length]).AsTask();
        await Task.Delay(100);
        // 100 ms later the read is still held by the paused gate.
        Assert.False(read.IsCompleted);

        Assert.True(VideoTransferPauseHub.TryResume(key));
        Assert.Equal(data.Length, await read);
        // The last report must cover all 300,000 bytes.
        Assert.Equal(data.Length, reports[^1].BytesReceived);
        Assert.Equal(data.Length, reports[^1].TotalBytes);

        VideoTransferPauseHub.Unregister(key);
        Assert.False(VideoTransferPauseHub.IsActive(key));
        // After Unregister the key is unknown, so pausing it fails.
        Assert.False(VideoTransferPauseHub.TryPause(key));
    }

    [Fact]
    public async Task PausedGate_EndsTheWaitWhenCancelled()
    {
        var gate = new StreamPauseGate();
        gate.Pause();
        using var cts = new CancellationTokenSource(50);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => gate.WaitIfPausedAsync(cts.Token));
        // Cancelling only ends the wait; the gate stays paused.
        Assert.True(gate.IsPaused);
    }

    [Fact]
    public void AtMentions_KeepOnlyNamesStillInTheText()
    {
        var state = new GroupAtMentionState();
        state.Add("u1", "Ann");
        state.Add("u2", "Bob");
        // Adding u1 again must not list it twice.
        state.Add("u1", "Ann");

        // Bob is dropped because "@Bob" is missing from the text; with no names left the result is
        // null.
        Assert.Equal(new[] { "u1" }, state.TakeAtUsersOrNull("@Ann hello"));
        Assert.Null(state.TakeAtUsersOrNull("hello all"));
    }

    /// <summary>
    /// Calls the callback directly on the reporting thread, so reports is complete once the read is
    /// awaited.
    /// </summary>
    private sealed class SyncProgress(Action<FileDownloadProgress> report) : IProgress<FileDownloadProgress>
    {
        public void Report(FileDownloadProgress value) => report(value);
    }
}
