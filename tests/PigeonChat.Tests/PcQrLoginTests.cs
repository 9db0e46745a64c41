/*
 * Covers PC QR login and the update check against LocalHttpApi, which routes each request by three
 * numbers to a handler and records the request bodies. For QR login, the client asks for a code,
 * polls the scene until the handler reports confirmation, and then applies the granted token and
 * authed info as the session. The update test shows that a must-update flag alone is enough for an
 * update to be reported as needed.
 */
using System.Text.Json.Nodes;
using PigeonChat.MobileTcp;
using Xunit;

namespace PigeonChat.Tests;

[Collection("LocalServers")]
public class PcQrLoginTests
{
    [Fact]
    public async Task QrLogin_GetsACode_AndCompletesOnTheConfirmedPoll()
    {
        var polls = 0;
        // The polls counter makes the first poll answer waiting and every later poll answer
        // confirmed.
        using var api = new LocalHttpApi()
            .Route(1008, 10, 25, newData => new JsonObject
            {
                ["scene"] = "scene-1",
                ["qr_content"] = "pigeon://qr/scene-1",
                ["qr_code_base64"] = "data:image/png;base64,iVBORw0KGgo=",
                ["expire_at"] = "2030-01-01T00:00:00Z"
            })
            .Route(1008, 10, 26, newData => ++polls == 1
                ? new JsonObject { ["status"] = "waiting" }
                : new JsonObject
                {
                    ["status"] = "CONFIRMED",
                    ["granted_token"] = "granted-1",
                    ["authed_info"] = new JsonObject { ["user_uid"] = "40001", ["nickname"] = "Ann" }
                });

        var ticket = await PcQrLoginService.RequestQrCodeAsync("pc-test", 120);
        Assert.Equal("scene-1", ticket.Scene);
        Assert.Equal("pigeon://qr/scene-1", ticket.QrContent);
        Assert.StartsWith("data:image/png;base64,", ticket.QrCodeBase64);
        // The client id passed to the request appears in the body sent to the server.
        Assert.Contains(api.Requests, r => r.Body.Contains("pc-test"));

        var first = await PcQrLoginService.PollAsync(ticket.Scene);
        Assert.Equal(PcQrLoginStatuses.Waiting, first.Status);
        Assert.Null(first.GrantedToken);

        var confirmed = await PcQrLoginService.PollAsync(ticket.Scene);
        // The server sends "waiting" and "CONFIRMED" in different letter case, and both map to the
        // status constants.
        Assert.Equal(PcQrLoginStatuses.Confirmed, confirmed.Status);
        Assert.Equal("granted-1", confirmed.GrantedToken);
        // The poll request carries the scene it asks about.
        Assert.Contains("scene-1", api.Requests.Last().Body);

        // LoginViewModel completes the login with these two values.
        MobileTcpDebugLoginSettings.ApplyAuthenticatedSession(confirmed.GrantedToken, confirmed.AuthedInfo);
        Assert.Equal("40001", MobileTcpDebugLoginSettings.LoginUserId);
        Assert.Equal("granted-1", MobileTcpDebugLoginSettings.LoginToken);
    }

    [Fact]
    public async Task ForcedUpdate_CountsAsNeededEvenWithoutTheNeedFlag()
    {
        // must_update arrives as the string "1", and there is no need flag in the answer.
        using var api = new LocalHttpApi()
            .Route(1008, 26, 25, _ => new JsonObject { ["must_update"] = "1", ["update_version_code"] = "99" });

        var update = await ClientUpdateService.CheckWindowsUpdateAsync();

        // NeedUpdate is true because the must-update flag is set, even though the answer has no
        // need flag.
        Assert.True(update!.NeedUpdate);
        Assert.True(update.MustUpdate);
        Assert.Equal("99", update.UpdateVersionCode);
    }
}
