/*
 * Checks friend requests from both of their sources, the post-login sync route and a server push.
 * Each is checked against the local store and against the add-friend reminder row, whose unread
 * count tracks pending requests. Accepting and rejecting go to the chat server as frames with
 * typeu 8 and 9, then rewrite the stored status: 0 pending, 1 accepted, 2 rejected. Each test uses
 * a fresh account, and Dispose resets the shared login session and closes both local servers.
 */
using System.Text.Json.Nodes;
using PigeonChat.Infrastructure;
using PigeonChat.LocalDb;
using PigeonChat.MobileTcp;
using PigeonChat.MobileTcp.Models;
using Xunit;

namespace PigeonChat.Tests;

/// <summary>
/// The new-friends window's job without its WPF rows (FriendAdd holds WPF types): the requests
/// that post-login sync pulls from the HTTP API are listed from the local store, and accepting or
/// rejecting one goes to the chat server and moves the stored request and its reminder row.
/// </summary>
[Collection("LocalServers")]
public sealed class FriendRequestTests : IDisposable
{
    private readonly LocalImServer _im = new();
    private readonly LocalHttpApi _api = new();

    [Fact]
    public async Task SyncedRequests_AcceptedAndRejectedOverTcp_UpdateTheStoreAndTheReminder()
    {
        var uid = TestLocalDb.NewAccount();
        // Two pending requests; Ben's row has the larger ex10 and is listed first below.
        _api.Route(1008, 4, 9, _ => new JsonArray(
            new JsonObject { ["user_uid"] = "5551", ["nickname"] = "Ann", ["ex1"] = "hi, Ann here", ["ex10"] = "1700000000000" },
            new JsonObject { ["user_uid"] = "5552", ["nickname"] = "Ben", ["ex10"] = "1700000005000" }));
        await LocalImServer.LogInAsync(uid);

        var synced = LocalDbService.LoadFriendRequests(uid);
        Assert.Equal(new[] { ("5552", "Ben", 0), ("5551", "Ann", 0) }, synced.Select(r => (r.RequesterUid, r.Nickname, r.Status)));
        // One unread for each pending request, so 2 before any is handled.
        Assert.Equal(2, ReminderUnread(uid));

        Assert.True(await ImFriendRequestService.AcceptAsync("5551"));
        var accept = await _im.WaitForAsync(p => p.Typeu == 8);
        var body = AppJson.Deserialize<CmdBody4ProcessFriendRequest>(accept.DataContent!)!;
        // The frame names the requester as the source and this account as the local user, and it
        // is sent with QoS.
        Assert.Equal(("5551", uid, true), (body.SrcUserUid, body.LocalUserUid, accept.QoS));
        // Accepting Ann lowers the reminder count from 2 to 1.
        Assert.Equal(1, ReminderUnread(uid));

        Assert.True(await ImFriendRequestService.RejectAsync("5552"));
        await _im.WaitForAsync(p => p.Typeu == 9);

        // Handled requests stay listed with their outcome and their requester's own name.
        Assert.Equal(new[] { ("5552", "Ben", 2), ("5551", "Ann", 1) },
            LocalDbService.LoadFriendRequests(uid).Select(r => (r.RequesterUid, r.Nickname, r.Status)));
        Assert.Equal(0, LocalDbService.CountPendingFriendRequests(uid));
        using var ctx = LocalDbContext.Open(uid);
        // With no pending requests left, the reminder row is removed rather than kept at zero.
        Assert.False(ConversationRepository.HasAlarm(ctx.Connection, uid,
            MobileTcpConst.AlarmTypeAddFriendRequest, MobileTcpConst.AddFriendRequestAlarmDataId));
    }

    [Fact]
    public async Task PushedRequest_WritesTheNewFriendsRow_AndTellsTheListener()
    {
        var uid = TestLocalDb.NewAccount();
        await LocalImServer.LogInAsync(uid);
        var received = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnReceived(string name) => received.TrySetResult(name);
        ImFriendRequestService.RealtimeRequestReceived += OnReceived;
        try
        {
            // A server frame from "0" with typeu 7, carrying one requester's fields as JSON.
            await _im.PushAsync(new Protocal
            {
                Type = 2, Typeu = 7, From = "0", To = uid,
                DataContent = new JsonObject { ["user_uid"] = "5553", ["nickname"] = "Cara", ["ex10"] = "1700000009000" }.ToJsonString()
            });

            Assert.Equal("Cara", await received.Task.WaitAsync(TimeSpan.FromSeconds(5)));
            // The pushed request alone gives the fresh account one unread on the reminder.
            Assert.Equal(1, ReminderUnread(uid));
        }
        finally
        {
            ImFriendRequestService.RealtimeRequestReceived -= OnReceived;
        }
    }

    private static int ReminderUnread(string uid)
    {
        using var ctx = LocalDbContext.Open(uid);
        // Reads the unread count of this account's add-friend reminder row.
        return ConversationRepository.TryGetUnreadCount(ctx.Connection, uid,
            MobileTcpConst.AlarmTypeAddFriendRequest, MobileTcpConst.AddFriendRequestAlarmDataId);
    }

    public void Dispose()
    {
        MobileTcpDebugLoginService.Instance.ResetForAuthenticatedSession();
        _im.Dispose();
        _api.Dispose();
    }
}
