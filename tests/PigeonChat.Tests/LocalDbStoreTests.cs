/*
 * Checks the per-account local database end to end: inbound friend and group messages are stored
 * through LocalDbService and read back through the message and conversation repositories on a
 * LocalDbContext connection. The same test shows that the database file cannot be read without its
 * key. The other tests cover stamp ordering in ChatMessageDateOrder and paging in
 * ConversationMessagePager, and how HistoryMessageBatchProcessor turns server history rows into
 * stored messages and per-session statistics. Each test takes a new account from
 * TestLocalDb.NewAccount, and the LocalServers collection keeps these tests from running in
 * parallel with the other server-backed tests.
 */
using Microsoft.Data.Sqlite;
using PigeonChat.LocalDb;
using PigeonChat.Models;
using PigeonChat.MobileTcp;
using PigeonChat.MobileTcp.Models;
using PigeonChat.Views;
using Xunit;

namespace PigeonChat.Tests;

[Collection("LocalServers")]
public class LocalDbStoreTests
{
    [Fact]
    public void InboundMessages_ShowInPagesAndConversationList_InAFileUnreadableWithoutItsKey()
    {
        // The group message lists this account id in AtUserIds, which is what makes the group
        // result and its conversation report IsAtMe.
        var me = TestLocalDb.NewAccount();
        Assert.True(PersistFriend("201", "fp-a", "hello", 1_000).Succeeded);
        // Both friend messages come from peer 201 with incrementUnread true and isCurrentChat
        // false, so the second result already counts two unread messages.
        var second = PersistFriend("201", "fp-b", "world", 2_000);
        var group = LocalDbService.TryPersistInboundGroupMessageBundle(
            new ImIncomingGroupMessage
            {
                GroupId = "g-1",
                FromUserId = "301",
                SenderDisplayName = "Carol",
                PlainText = "hi all",
                FingerPrint = "gfp-1",
                ParentFingerPrint = "gfp-1",
                ProtocolFingerPrint = "gpfp-1",
                AtUserIds = new[] { me },
            },
            3_000,
            isCurrentChat: false,
            incrementUnread: true,
            isSelf: false,
            selfLabel: "Me");

        // The friend conversation carries alarm type 8, and its preview is the latest text,
        // "world".
        Assert.Equal((8, "world", 2), (second.AlarmType, second.PreviewContent, second.UnreadCount));
        Assert.True(group.Succeeded && group.IsAtMe);
        using (var ctx = LocalDbContext.Open(me))
        {
            var friendPage = ChatMessageRepository.LoadFriendMessagesPage(ctx.Connection, me, "201", 20);
            Assert.Equal(new[] { "hello", "world" }, friendPage.Items.Select(m => m.Text));
            var groupPage = ChatMessageRepository.LoadGroupMessagesPage(ctx.Connection, me, "g-1", 20);
            Assert.Equal("hi all", Assert.Single(groupPage.Items).Text);

            var list = ConversationRepository.LoadAll(ctx.Connection, me);
            // The group conversation at 3_000 is listed before the friend one at 2_000; its
            // preview is prefixed with the sender's display name, as in "Carol: hi all".
            Assert.Equal(
                new[] { (9, "g-1", "Carol: hi all", 1, true), (8, "201", "world", 2, false) },
                list.Select(c => (c.AlarmType, c.DataId, c.PreviewContent, c.UnreadCount, c.IsAtMe)));
        }

        // Opens the same file with no key, and with Pooling off so that no pooled connection is
        // reused.
        using var plain = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = AndroidDbPaths.ResolveDbPath(me),
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false,
        }.ToString());
        plain.Open();
        using var probe = plain.CreateCommand();
        probe.CommandText = "SELECT count(*) FROM sqlite_master";
        // Opening the connection succeeds, but the first read of the schema table fails because
        // the file cannot be read without its key.
        Assert.Throws<SqliteException>(() => probe.ExecuteScalar());
    }

    [Fact]
    public void MessageOrder_SameStampStillFollows_AndALiveMessageWaitsWhileNewerPagesAreUnloaded()
    {
        var me = TestLocalDb.NewAccount();
        var first = ChatMessageDateOrder.EnsureMonotonicForPeer(me, "202", 5_000);
        // A second message with the same 5_000 stamp for the same peer gets first + 1, so messages
        // that share a stamp keep their order.
        Assert.Equal(first + 1, ChatMessageDateOrder.EnsureMonotonicForPeer(me, "202", 5_000));

        // Paged up with newer messages trimmed: the live one is read again when paging down.
        var pager = new ConversationMessagePager();
        pager.ApplyLatestPage(new[] { new Message { DateMs = 1_000, FingerPrint = "old" } }, hasMoreOlder: false, hasMoreNewer: true);
        // Because hasMoreNewer is still true, the live message is not added to the loaded window,
        // and it stays unread until the newer pages are loaded.
        pager.AppendLatestMessage(new Message { DateMs = 9_000, FingerPrint = "live" }, ensureExpireTime: false);
        Assert.True(pager.HasMoreNewer);
        Assert.Equal("old", Assert.Single(pager.Messages).FingerPrint);
    }

    [Fact]
    public void HistoryBatch_StoresRowsAndFillsTheStatsTheUiReads()
    {
        var me = TestLocalDb.NewAccount();
        using (var ctx = LocalDbContext.Open(me))
        {
            // The group is stored before the batch runs, so its session takes the title "Team"
            // instead of a name built from the rows.
            GroupRepository.UpsertOne(ctx.Connection, me, new ImGroupInfo { GroupId = "7701", GroupName = "Team" });
        }

        // Rows three and four share fingerprint h-3, and the last row is a chat type 2 group row
        // that is sent to group 7701.
        var rows = new List<IReadOnlyList<string>>
        {
            Row("202", me, 0, "first", 1_000, "h-1"),
            Row(me, "202", 0, "reply", 2_000, "h-2"),
            Row("202", me, 0, "again", 3_000, "h-3"),
            Row("202", me, 0, "again", 3_000, "h-3"),
            Row("302", "7701", 2, "hey", 2_500, "hq-1", "hg-1"),
        };

        var stats = HistoryMessageBatchProcessor.Process(me, rows);

        // Of the five rows, one is an in-batch duplicate, so four are inserted (three friend and
        // one group), and two sessions are upserted (one friend and one group).
        Assert.Equal((5, 1, 4, 1, 2, 1), (stats.TotalRows, stats.DuplicateInBatch, stats.InsertedMessages,
            stats.InsertedGroupMessages, stats.UpsertedAlarms, stats.UpsertedGroupAlarms));
        var friend = stats.TouchedSessions.Single(s => s.SessionId == "202");
        // The unread count is 2 because only "first" and "again" come from 202, while "reply" is
        // sent by this account; the preview and date come from the latest row at 3_000.
        Assert.Equal((8, "again", 3_000L, 2), (friend.AlarmType, friend.Preview, friend.DateMs, friend.UnreadCount));
        var group = stats.TouchedSessions.Single(s => s.SessionId == "7701");
        // The group preview takes the sender-name column of the row, which Row builds as
        // "Name302".
        Assert.Equal((9, "Team", "Name302: hey", 1), (group.AlarmType, group.Title, group.Preview, group.UnreadCount));
        using (var ctx = LocalDbContext.OpenReadOnly(me))
        {
            Assert.Equal(
                new[] { "first", "reply", "again" },
                ChatMessageRepository.LoadFriendMessagesPage(ctx.Connection, me, "202", 20).Items.Select(m => m.Text));
        }

        // The same rows delivered again (another batch or the live push) are dropped as QoS repeats.
        var again = HistoryMessageBatchProcessor.Process(me, rows);
        // In the second pass the in-batch duplicate is dropped again, and the other four rows are
        // found already stored, so none are inserted.
        Assert.Equal((0, 4), (again.InsertedMessages, again.DuplicateQoS));
    }

    /// <summary>
    /// Stores a friend message sent to the logged-in user id, counted as unread and not in the open
    /// chat, with no stranger profile written.
    /// </summary>
    private static InboundPersistResult PersistFriend(string peer, string fp, string text, long dateMs) =>
        LocalDbService.TryPersistInboundFriendMessageBundle(
            new ImIncomingFriendMessage
            {
                FromUserId = peer,
                ToUserId = MobileTcpDebugLoginSettings.LoginUserId,
                PlainText = text,
                FingerPrint = fp,
                ChatType = 1,
            },
            "Bob",
            "Bob",
            dateMs,
            isCurrentChat: false,
            incrementUnread: true,
            upsertStrangerProfile: false);

    /// <summary>A history row as the server sends it (columns read by ImHistoryMessageRowParser).</summary>
    internal static IReadOnlyList<string> Row(
        string sender, string receiver, int chatType, string content, long dateMs, string fp, string groupFp = "")
    {
        // Columns the helper does not set stay empty strings; sender and receiver names are the id
        // prefixed with "Name".
        var row = new string[16];
        Array.Fill(row, string.Empty);
        row[0] = sender;
        row[1] = "Name" + sender;
        row[3] = receiver;
        row[4] = "Name" + receiver;
        row[6] = chatType.ToString();
        row[7] = "0";
        row[8] = content;
        row[11] = dateMs.ToString();
        row[14] = fp;
        row[15] = groupFp;
        return row;
    }
}
