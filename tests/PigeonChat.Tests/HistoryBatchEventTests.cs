/*
 * Checks that HistoryMessageBatchProcessor.ProcessAsync raises BatchProcessed with the stats it
 * returns, and that a one-row batch lists exactly its peer session as touched.
 */
using PigeonChat.LocalDb;
using Xunit;

namespace PigeonChat.Tests;

[Collection("LocalServers")]
public class HistoryBatchEventTests
{
    [Fact]
    public async Task ProcessAsync_HandsEachBatchsStatsToTheUiSubscriber()
    {
        var me = TestLocalDb.NewAccount();
        var received = new List<HistoryMessageBatchStats>();
        void OnBatch(HistoryMessageBatchStats s)
        {
            // The event may be raised off the test thread, so the list is guarded.
            lock (received) received.Add(s);
        }

        HistoryMessageBatchProcessor.BatchProcessed += OnBatch;
        try
        {
            var stats = await HistoryMessageBatchProcessor.ProcessAsync(
                me, new[] { LocalDbStoreTests.Row("203", me, 0, "hi", 1_000, "ev-1") }, CancellationToken.None);

            lock (received) Assert.Contains(stats, received);
            Assert.Equal("203", Assert.Single(stats.TouchedSessions).SessionId);
        }
        finally
        {
            HistoryMessageBatchProcessor.BatchProcessed -= OnBatch;
        }
    }
}
