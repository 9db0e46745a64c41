using System.Reflection;
using System.Text.Json.Nodes;
using PigeonChat.LocalDb;
using PigeonChat.MobileTcp;
using Xunit;

namespace PigeonChat.Tests;

/// <summary>
/// The post-login sync that each start of the program runs (not a reconnect), twice over the same
/// local store. The HTTP API answers the history query as the server pages it: the rows from the
/// start time up to the end time, after the row of the start fingerprint when one is given.
/// </summary>
[Collection("LocalServers")]
public sealed class HistoryRestartSyncTests : IDisposable
{
    private readonly LocalHttpApi _api = new();

    [Fact]
    public async Task SecondStart_PullsOnlyWhatIsNew_SoTheUnreadCountIsNotCountedAgain()
    {
        var me = TestLocalDb.NewAccount();
        var peer = Random.Shared.Next(10_000_000, 99_999_999).ToString();
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var server = new List<IReadOnlyList<string>>
        {
            LocalDbStoreTests.Row(peer, me, 0, "one", now - 60_000, "rs1-" + peer),
            LocalDbStoreTests.Row(peer, me, 0, "two", now - 50_000, "rs2-" + peer),
        };
        _api.Route(1008, 26, 9, newData => Page(server, JsonNode.Parse(newData)!));

        await ImPostLoginSyncService.RunAfterLinkSuccessAsync(isReconnect: false);
        Assert.Equal(2, Unread(me, peer));

        StartNewProcess();
        server.Add(LocalDbStoreTests.Row(peer, me, 0, "three", now - 40_000, "rs3-" + peer));
        await ImPostLoginSyncService.RunAfterLinkSuccessAsync(isReconnect: false);

        Assert.Equal(3, Unread(me, peer));
        Assert.Equal(new[] { "one", "two", "three" }, LocalDbService.LoadFriendMessages(me, peer).Select(m => m.Text));
    }

    private static JsonArray Page(List<IReadOnlyList<string>> server, JsonNode query)
    {
        var rows = server.Where(r => long.Parse(r[11]) >= (long)query["starttimestamp"]!
                                     && long.Parse(r[11]) <= (long)query["endtimestamp"]!);
        if ((string?)query["startFingerprint"] is { } after)
            rows = rows.SkipWhile(r => r[14] != after).Skip(1);
        return new JsonArray(rows.Select(r => (JsonNode)new JsonArray(r.Select(c => (JsonNode?)c).ToArray())).ToArray());
    }

    /// <summary>
    /// What a new process starts without: the received fingerprints, the unread tracker, the last
    /// pull's end and a login time (none here, as no link is up).
    /// </summary>
    private static void StartNewProcess()
    {
        MobileTcpDebugLoginService.Instance.ResetForAuthenticatedSession();
        var guard = typeof(HistoryMessageQoSReceiveGuard);
        ((HashSet<string>)guard.GetField("Received", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!).Clear();
        ((Queue<string>)guard.GetField("Order", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!).Clear();
        HistorySyncUnreadTracker.ResetAll();
        ImPostLoginSyncService.Reset();
    }

    private static int Unread(string me, string peer) =>
        Assert.Single(LocalDbService.LoadConversations(me), c => c.DataId == peer).UnreadCount;

    public void Dispose() => _api.Dispose();
}
