/*
 * Runs ConversationRepository against a fresh local SQLite database made for a new account in each
 * test. The tests cover single-chat previews following the latest message and history clears, and
 * group unread handling with ids compared as numbers. They also cover folding a guest chat into
 * the friend row, per-conversation drafts, the friend-request reminder row, which groups get a
 * conversation, and read-only and recreated database files. Helpers build alarm records and friend
 * messages and read a row back as a tuple.
 */
using Microsoft.Data.Sqlite;
using PigeonChat.LocalDb;
using PigeonChat.MobileTcp;
using PigeonChat.MobileTcp.Models;
using Xunit;

namespace PigeonChat.Tests;

[Collection("LocalServers")]
public class ConversationRepositoryTests
{
    [Fact]
    public void RefreshPreview_FollowsTheLatestVisibleMessage_AndEmptiesWhenNoneIsLeft()
    {
        var me = TestLocalDb.NewAccount();
        using var ctx = LocalDbContext.Open(me);
        var c = ctx.Connection;
        Insert(c, me, "401", "old", 1_000, "r-1");
        Insert(c, me, "401", "new", 2_000, "r-2");
        // The stale preview at 500 should give way to the newest message, while the unread count
        // of 3 is kept.
        ConversationRepository.UpsertSingleChatAlarm(c, me, Alarm(4, "401", "stale", 500, unread: 3));

        // Of the messages at 1 000 and 2 000, the refresh picks "new" with fingerprint r-2.
        ConversationRepository.RefreshSingleChatLatestPreview(c, me, "401");
        Assert.Equal(("new", 2_000L, "r-2", 3), Row(c, me, "401"));

        // A history clear at 1 500 leaves "new" as the latest; one at 2 500 leaves nothing.
        ConversationRepository.RefreshSingleChatLatestPreview(c, me, "401", clearBeforeDateMs: 1_500);
        Assert.Equal(("new", 2_000L, "r-2", 3), Row(c, me, "401"));
        // Once the messages are deleted, the refresh blanks the preview and fingerprint, sets
        // unread to 0, and takes the given name and active time.
        ChatMessageRepository.DeleteFriendMessages(c, me, "401");
        ConversationRepository.RefreshSingleChatLatestPreview(c, me, "401", name: "Dora", lastActiveAtMs: 5_000);
        Assert.Equal((string.Empty, 5_000L, string.Empty, 0), Row(c, me, "401"));
        Assert.Equal("Dora", ConversationRepository.LoadAll(c, me).Single().Title);
    }

    [Fact]
    public void ContactCardPreview_WearsOneBracketPair()
    {
        var json = new ContactMeta { Type = ContactMeta.TypeUser, Uid = "402", NickName = "Finn" }.ToJson();
        var preview = ImMessagePreviewHelper.BuildPreview(json, MobileTcpConst.ChatMsgTypeContact);
        Assert.Equal("[" + ContactMeta.ResolveTypeText(ContactMeta.TypeUser) + "]", preview);
        Assert.DoesNotContain("[[", preview);
    }

    [Fact]
    public void GroupAtMe_StaysUntilRead_AndIdsMatchAsTheSameNumber()
    {
        var me = TestLocalDb.NewAccount();
        using var ctx = LocalDbContext.Open(me);
        var c = ctx.Connection;
        // "0502", "502" and "00502" address the same group, so the second upsert updates the row
        // and the lookup finds unread 2.
        Assert.True(ConversationRepository.UpsertGroupChatAlarm(c, me, Alarm(9, "0502", "a", 1, unread: 1, atMe: true)));
        Assert.True(ConversationRepository.UpsertGroupChatAlarm(c, me, Alarm(9, "502", "b", 2, unread: 2)));
        Assert.Equal(2, ConversationRepository.TryGetUnreadCount(c, me, 9, "00502"));

        // After the unread flag is cleared, the next upsert returns false, and the list still
        // holds one row.
        ConversationRepository.SetUnreadFlag(c, me, 9, "502", 0);
        Assert.False(ConversationRepository.UpsertGroupChatAlarm(c, me, Alarm(9, "502", "c", 3, unread: 1)));
        Assert.Single(ConversationRepository.LoadAll(c, me));
    }

    [Fact]
    public void GuestChat_MergesIntoTheFriendRow_WithItsUnread()
    {
        var me = TestLocalDb.NewAccount();
        using var ctx = LocalDbContext.Open(me);
        var c = ctx.Connection;
        // The type 8 row at 1 000 with 2 unread is newer than the type 4 row at 900 with 1 unread.
        ConversationRepository.UpsertSingleChatAlarm(c, me, Alarm(8, "601", "guest", 1_000, unread: 2));
        ConversationRepository.UpsertSingleChatAlarm(c, me, Alarm(4, "601", "friend", 900, unread: 1));

        // Maintenance folds both rows into one type 4 row with the newer "guest" preview and
        // unread 2 + 1 = 3.
        ConversationRepository.RunPostHistoryAlarmMaintenance(c, me);

        var row = Assert.Single(ConversationRepository.LoadAll(c, me));
        Assert.Equal((4, "guest", 3), (row.AlarmType, row.PreviewContent, row.UnreadCount));
        Assert.Equal(4, ConversationRepository.ResolveOpenSingleChatAlarmType(c, me, "601"));
    }

    [Fact]
    public void Drafts_AreKeptPerConversation_AndClearedWhenEmpty()
    {
        var me = TestLocalDb.NewAccount();
        using var ctx = LocalDbContext.Open(me);
        var c = ctx.Connection;
        ConversationRepository.SaveEditDraft(c, me, 4, "701", new ChatEditDraftRecord { FingerPrint = "e-1", Content = "fixed", OriginContent = "fxied" });
        ConversationRepository.UpsertComposeDraft(c, me, 4, "701", "note", null);

        Assert.Equal("fixed", ConversationRepository.LoadEditDraft(c, me, 4, "701")!.Content);
        Assert.Equal("note", ConversationRepository.GetComposeDraft(c, me, 4, "701")!.Content);
        // Drafts are also keyed by alarm type, so the same id under type 8 has none.
        Assert.Null(ConversationRepository.LoadEditDraft(c, me, 8, "701"));

        ConversationRepository.ClearEditDraft(c, me, 4, "701");
        // A compose draft of only whitespace removes the draft rather than saving it.
        ConversationRepository.UpsertComposeDraft(c, me, 4, "701", "  ", null);
        Assert.Null(ConversationRepository.LoadEditDraft(c, me, 4, "701"));
        Assert.Null(ConversationRepository.GetComposeDraft(c, me, 4, "701"));
    }

    [Fact]
    public void FriendRequestReminder_CountsPushes_AndIsRebuiltFromPending()
    {
        var me = TestLocalDb.NewAccount();
        using var ctx = LocalDbContext.Open(me);
        var c = ctx.Connection;
        // Each server push adds to the count: two pushes of 1 give 2, with the latest name as the
        // preview.
        ConversationRepository.UpsertAddFriendRequestAlarm(c, me, "Eve", 1_000, unreadCount: 1, fromServer: true);
        ConversationRepository.UpsertAddFriendRequestAlarm(c, me, "Finn", 2_000, unreadCount: 1, fromServer: true);
        var reminder = Assert.Single(ConversationRepository.LoadAll(c, me));
        Assert.Equal((MobileTcpConst.AlarmTypeAddFriendRequest, "Finn", 2), (reminder.AlarmType, reminder.PreviewContent, reminder.UnreadCount));
        // The reminder row is not counted as a chat alarm.
        Assert.Equal(0, ConversationRepository.CountChatAlarms(c, me));

        // Syncing from pending sets the count and preview outright, replacing the pushed 2 with 1.
        ConversationRepository.SyncAddFriendRequestAlarmFromPending(c, me, 1, "Eve", 1_000);
        Assert.Equal(("Eve", 1), (ConversationRepository.LoadAll(c, me).Single().PreviewContent, ConversationRepository.LoadAll(c, me).Single().UnreadCount));
        ConversationRepository.DeleteAddFriendRequestAlarm(c, me);
        Assert.Empty(ConversationRepository.LoadAll(c, me));
    }

    [Fact]
    public void GroupConversation_IsShownOnlyForARosterGroupWithChat()
    {
        var me = TestLocalDb.NewAccount();
        using var ctx = LocalDbContext.Open(me);
        var c = ctx.Connection;
        // Group "801" and the board group are in the roster; "802" is not.
        GroupRepository.UpsertOne(c, me, new ImGroupInfo { GroupId = "801", GroupName = "Club" });
        GroupRepository.UpsertOne(c, me, new ImGroupInfo { GroupId = ImGroupInfo.BbsGroupId, GroupName = "Board" });

        Assert.True(ConversationRepository.ShouldShowGroupConversation(c, me, "801", hadChatHistory: true, true));
        Assert.False(ConversationRepository.ShouldShowGroupConversation(c, me, "801", hadChatHistory: false, true));
        // With the last argument true, "802" is hidden because it is not in the roster; with it
        // false, "802" is shown. The board group is hidden even though it is in the roster.
        Assert.False(ConversationRepository.ShouldShowGroupConversation(c, me, "802", hadChatHistory: true, true));
        Assert.True(ConversationRepository.ShouldShowGroupConversation(c, me, "802", hadChatHistory: true, false));
        Assert.False(ConversationRepository.ShouldShowGroupConversation(c, me, ImGroupInfo.BbsGroupId, hadChatHistory: true, true));
    }

    [Fact]
    public void ReadOnlyContext_CannotWrite_AndADeletedFileGetsItsTablesAgain()
    {
        var me = TestLocalDb.NewAccount();
        using (var ctx = LocalDbContext.OpenReadOnly(me))
        {
            // A read-only context throws SqliteException on a write.
            Assert.Throws<SqliteException>(() =>
                ConversationRepository.UpsertSingleChatAlarm(ctx.Connection, me, Alarm(4, "901", "x", 1, unread: 0)));
        }

        // Pooled read connections are dropped before the database file is deleted.
        LocalDbReadPool.Clear();
        File.Delete(AndroidDbPaths.ResolveDbPath(me));
        // Opening again after the delete creates the tables anew, so the upsert succeeds on the
        // new file.
        using (var ctx = LocalDbContext.Open(me))
        {
            ConversationRepository.UpsertSingleChatAlarm(ctx.Connection, me, Alarm(4, "901", "x", 1, unread: 0));
            Assert.True(ConversationRepository.HasAlarm(ctx.Connection, me, 4, "901"));
        }
    }

    /// <summary>
    /// The fingerprint comes from dateMs, so 2 000 gives "a-2000"; the title equals the id.
    /// </summary>
    private static ConversationAlarmRecord Alarm(int type, string id, string preview, long dateMs, int unread, bool atMe = false) =>
        new() { AlarmType = type, DataId = id, Title = id, PreviewContent = preview, DateMs = dateMs, UnreadCount = unread, FingerPrint = "a-" + dateMs, IsAtMe = atMe };

    private static void Insert(SqliteConnection c, string me, string peer, string text, long dateMs, string fp) =>
        ChatMessageRepository.InsertFriendMessage(c, new FriendChatMessageRecord
        {
            AccountUid = me, PeerUid = peer, SenderId = peer, SenderDisplayName = "Peer", DateMs = dateMs, Text = text, FingerPrint = fp,
        });

    private static (string Preview, long DateMs, string FingerPrint, int Unread) Row(SqliteConnection c, string me, string id)
    {
        // Single throws if the id has no row or more than one.
        var row = ConversationRepository.LoadAll(c, me).Single(r => r.DataId == id);
        return (row.PreviewContent, row.DateMs, row.FingerPrint, row.UnreadCount);
    }
}
