/*
 * Drives the static HistorySyncUnreadTracker. Marks for synced peer messages add to a
 * conversation's stored unread count when a batch is applied. Read receipts and clears limit what
 * is counted, and peer read marks keep only the newest value per session.
 */
using PigeonChat.LocalDb;
using Xunit;

namespace PigeonChat.Tests;

[Collection("LocalServers")]
public class HistorySyncUnreadTrackerTests
{
    [Fact]
    public void SyncedPeerMessages_AddToTheStoredUnread_UntilReadOrCleared()
    {
        var me = TestLocalDb.NewAccount();
        using var ctx = LocalDbContext.Open(me);
        var c = ctx.Connection;
        ConversationRepository.UpsertSingleChatAlarm(c, me, new ConversationAlarmRecord { AlarmType = 4, DataId = "1101", UnreadCount = 2 });

        HistorySyncUnreadTracker.MarkPeerUnread(0, "1101", 1_000, "1101", me);
        HistorySyncUnreadTracker.MarkPeerUnread(0, "1101", 2_000, me, me);
        HistorySyncUnreadTracker.MarkPeerUnread(0, "1101", 3_000, "1101", me);
        // Stored 2 plus the two marks sent by 1101 gives 4; the mark sent by this account itself
        // is not counted.
        Assert.Equal(4, HistorySyncUnreadTracker.GetTotalForApply(c, me, 0, "1101", 4));
        // What was applied is not counted again by the next batch.
        Assert.Equal(2, HistorySyncUnreadTracker.GetTotalForApply(c, me, 0, "1101", 4));

        // This account read up to 3 000 (on another device): older ones and the stored count go.
        HistorySyncUnreadTracker.MarkPeerUnread(0, "1101", 4_000, "1101", me);
        HistorySyncUnreadTracker.ApplyReadReceipt(0, "1101", 3_000);
        HistorySyncUnreadTracker.MarkPeerUnread(0, "1101", 2_500, "1101", me);
        // 2 500 is older than the receipt at 3 000 and is not counted, so only the 4 000 mark
        // remains, giving 1.
        Assert.Equal(1, HistorySyncUnreadTracker.GetTotalForApply(c, me, 0, "1101", 4));

        HistorySyncUnreadTracker.MarkPeerUnread(0, "1101", 5_000, "1101", me);
        HistorySyncUnreadTracker.ClearSession(0, "1101");
        // ClearSession drops the 5 000 mark, and the stored count is already gone, so the total is
        // 0.
        Assert.Equal(0, HistorySyncUnreadTracker.GetTotalForApply(c, me, 0, "1101", 4));
    }

    [Fact]
    public void PeerReadMarks_KeepTheNewestPerSession()
    {
        HistorySyncUnreadTracker.NotePeerOutgoingRead(2, "1201", 5_000);
        // "01201" lands on the same type 2 entry as "1201", and its 4 000 does not replace the
        // newer 5 000.
        HistorySyncUnreadTracker.NotePeerOutgoingRead(2, "01201", 4_000);
        HistorySyncUnreadTracker.NotePeerOutgoingRead(0, "1201", 3_000);

        // The tracker is static and shared, so only this test's sessions are picked out.
        var marks = HistorySyncUnreadTracker.SnapshotPeerOutgoingReads().Where(m => m.SessionId.EndsWith("1201")).ToList();
        Assert.Equal(new[] { (2, 5_000L), (0, 3_000L) }, marks.Select(m => (m.ChatType, m.ReadMs)).OrderByDescending(m => m.ChatType));
    }
}
