/*
 * Seeds a friend and its chat row straight into a fresh local store without logging in. It then
 * saves a remark through ImFriendRemarkService and checks both the HTTP request and the renamed
 * conversation row.
 */
using PigeonChat.LocalDb;
using PigeonChat.MobileTcp;
using PigeonChat.MobileTcp.Models;
using Xunit;

namespace PigeonChat.Tests;

/// <summary>A remark saved through the HTTP API renames the friend's chat row in the local store.</summary>
[Collection("LocalServers")]
public sealed class FriendRemarkTests : IDisposable
{
    private readonly LocalHttpApi _api = new();

    [Fact]
    public async Task Remark_BecomesTheStoredChatTitle()
    {
        var me = TestLocalDb.NewAccount();
        using (var ctx = LocalDbContext.Open(me))
        {
            // The friend row and a conversation titled with the nickname must exist first, since
            // the remark renames that row.
            FriendRepository.UpsertFriend(ctx.Connection, me, new ImRosterFriend { UserId = "4101", Nickname = "Bob", IsFriend = 1 });
            ConversationRepository.UpsertSingleChatAlarm(ctx.Connection, me, new ConversationAlarmRecord
            {
                AlarmType = ConversationKind.FriendChat, DataId = "4101", Title = "Bob", PreviewContent = "hi", DateMs = 1_000, FingerPrint = "r-1"
            });
        }

        // The padded remark comes back trimmed, and the trimmed value is what the request and the
        // new title must carry.
        Assert.Equal((true, "Bobby"), await ImFriendRemarkService.UpdateAsync("4101", " Bobby "));

        Assert.Contains(_api.Requests, r => r.Body.Contains("Bobby"));
        Assert.Equal("Bobby", Assert.Single(LocalDbService.LoadConversations(me)).Title);
    }

    public void Dispose() => _api.Dispose();
}
