using System.Text.Json;
using System.Text.Json.Nodes;
using PigeonChat.LocalDb;
using PigeonChat.MobileTcp;
using Xunit;

namespace PigeonChat.Tests;

/// <summary>
/// The login service against a chat server played over TLS on app-config.json's address. Runs
/// about 10 s: the QoS daemon checks every 5 s and resends a packet older than one check.
/// </summary>
[Collection("LocalServers")]
public class MobileTcpDebugLoginServiceTests
{
    [Fact]
    public async Task StartAsync_LogsIn_KeepsAlive_ResendsQosUntilReceived_DeliversMessages_AndEndsOnKickout()
    {
        var certificate = FakeChatServer.TrustedCertificate;
        using var server = new FakeChatServer(certificate) { AnswerKeepAlives = true };
        const string uid = "1001";
        MobileTcpDebugLoginSettings.ApplyAuthenticatedSession("tok-1001", new JsonObject { ["user_uid"] = uid, ["public_key"] = "pk-1001" });
        // An account already set up: a failing post-login sync (no HTTP server here) is only logged.
        LoginInitCheckpoint.MarkCompleted(uid);
        var service = MobileTcpDebugLoginService.Instance;
        var statuses = new BlockingQueue<(string Fp, int Status)>();
        Action<string, int> onStatus = (fp, status) => statuses.Add((fp, status));
        var friendMessages = new BlockingQueue<ImIncomingFriendMessage>();
        var ended = new BlockingQueue<MobileTcpSessionEndedEventArgs>();
        ChatMessageQosDeliveryHelper.SendStatusChanged += onStatus;
        service.FriendMessageReceived += friendMessages.Add;
        service.SessionEnded += ended.Add;
        MobileTcpDebugLoginSettings.ForcePlaintextMessages = true;
        try
        {
            var start = service.StartAsync();
            await server.AcceptAsync();
            var login = await server.ReadAsync();
            await start;
            Assert.Equal((ProtocalType.Client.Login, uid), (login.Type, login.From));
            Assert.Equal("tok-1001", JsonDocument.Parse(login.DataContent!).RootElement.GetProperty("loginToken").GetString());
            await server.SendAsync(new Protocal { Type = ProtocalType.Server.LoginResponse, From = "0", DataContent = "{\"code\":0,\"currLoginTime\":1700000000000}" });

            for (var i = 0; i < 250 && !service.IsLoggedIn; i++)
            {
                await Task.Delay(20);
            }

            Assert.True(service.IsLoggedIn);

            // A temp-chat text goes out with QoS; the first copy is not answered, the resend is.
            var fp = await ImGuestChatService.SendTextAsync("2002", "hi");
            var first = await server.ReadAsync();
            var resent = await server.ReadAsync(TimeSpan.FromSeconds(12));
            Assert.Equal((42, true, fp), (first.Typeu, first.QoS, first.FingerPrint));
            Assert.Equal(fp, resent.FingerPrint);
            await server.SendAsync(new Protocal { Type = ProtocalType.Client.Received, From = "0", To = uid, DataContent = fp, Sm = 1700000001000 });
            Assert.Equal((fp, 1), statuses.Take());
            // Keep-alives: one at login and one per 5 s loop tick, each answered with 51.
            Assert.True(server.KeepAlives >= 2, "keep-alives: " + server.KeepAlives);

            // An incoming friend message with QoS reaches the event and is answered Received.
            var body = "{\"f\":\"2002\",\"t\":\"1001\",\"m\":\"hello\",\"cy\":0,\"ty\":0}";
            await server.SendAsync(new Protocal { Type = 2, Typeu = UserProtocalsType.Mt03OfChattingMessage, From = "2002", To = uid, DataContent = body, FingerPrint = "in-1", QoS = true, Sm = 1700000002000 });
            var incoming = friendMessages.Take();
            Assert.Equal(("2002", "hello", "in-1"), (incoming.FromUserId, incoming.PlainText, incoming.FingerPrint));
            var ack = await server.ReadAsync();
            Assert.Equal((ProtocalType.Client.Received, "in-1"), (ack.Type, ack.DataContent));

            // Kick-out ends the session once and closes the link.
            await server.SendAsync(new Protocal { Type = ProtocalType.Server.Kickout, From = "0", DataContent = "{\"code\":1}" });
            var end = ended.Take();
            Assert.Equal((MobileTcpSessionEndReason.Kickout, 1), (end.Reason, end.Code));
            Assert.False(service.IsLoggedIn);
            Assert.Null(service.Client);
            await Assert.ThrowsAsync<EndOfStreamException>(() => server.ReadAsync());
        }
        finally
        {
            MobileTcpDebugLoginSettings.ForcePlaintextMessages = false;
            ChatMessageQosDeliveryHelper.SendStatusChanged -= onStatus;
            service.FriendMessageReceived -= friendMessages.Add;
            service.SessionEnded -= ended.Add;
            service.ResetForAuthenticatedSession();
        }
    }
}
