/*
 * Drives ImTcpClient and QosSendService against FakeChatServer, which reads and writes the
 * client's frames directly. Each test connects, has the server accept, and checks one behavior.
 * These are: login and keep-alive frames and reassembly of split or joined frames; QoS resends
 * until a received acknowledgement, or loss after the resend limit; one Disconnected per drop; and
 * failure on a bad frame length or a missing server. Events are gathered in blocking queues, so
 * each Take waits for the client's reader thread.
 */
using System.IO;
using System.Net.Sockets;
using System.Text.Json;
using PigeonChat.MobileTcp;
using Xunit;

namespace PigeonChat.Tests;

/// <summary>
/// The chat server is played by a listener on the address app-config.json gives
/// (MobileTcpConst.ImServerHost:ImServerPort), speaking the length-framed JSON protocol.
/// </summary>
[Collection("LocalServers")]
public class ImTcpClientTests
{
    // Plain TCP: the played server has no certificate the client would trust.
    private static ImTcpClient NewClient() => new(new MobileTcpOptions { UseSsl = false });

    [Fact]
    public async Task LogsIn_KeepsAlive_AndHandsIncomingFramesToItsEvent()
    {
        using var server = new FakeChatServer();
        var client = NewClient();
        var received = new BlockingQueue<Protocal>();
        client.ProtocalReceived += received.Add;
        await client.ConnectAsync();
        await server.AcceptAsync();
        Assert.True(client.IsConnected);

        await client.SendLoginAsync(new LoginInfo(loginUserId: "1001", loginToken: "tok", extra: "pc") { LoginDeviceName = "pc" });
        var login = await server.ReadAsync();
        Assert.Equal(ProtocalType.Client.Login, login.Type);
        Assert.Equal("1001", login.From);
        // The login data is JSON carrying the user id and token given to LoginInfo.
        var info = JsonDocument.Parse(login.DataContent!).RootElement;
        Assert.Equal("1001", info.GetProperty("loginUserId").GetString());
        Assert.Equal("tok", info.GetProperty("loginToken").GetString());

        await server.SendAsync(new Protocal { Type = ProtocalType.Server.LoginResponse, DataContent = "{\"code\":0}", From = "0" });
        // Frames the server sends reach the test through ProtocalReceived.
        Assert.Equal(ProtocalType.Server.LoginResponse, received.Take().Type);

        await client.SendKeepAliveAsync("1001", terminalType: 0);
        var keepAlive = await server.ReadAsync();
        Assert.Equal(ProtocalType.Client.KeepAlive, keepAlive.Type);
        Assert.Equal("1001", keepAlive.From);

        // One frame split across two writes, then two frames in one write.
        var chat = new MobileTcpFrameCodec().Encode(new Protocal { Type = 2, Typeu = 3, DataContent = "hello", FingerPrint = "fp1", QoS = true, Sm = 42 });
        // Six bytes alone are not a whole frame, and the pause lets the client read them before
        // the rest arrives.
        await server.WriteRawAsync(chat[..6]);
        await Task.Delay(100);
        await server.WriteRawAsync(chat[6..]);
        var codec = new MobileTcpFrameCodec();
        // Two frames in one write must still come out as two events, in order.
        await server.WriteRawAsync(codec.Encode(new Protocal { Type = 51, Sm = 7 }).Concat(codec.Encode(new Protocal { Type = 54, DataContent = "{\"code\":1}" })).ToArray());

        var message = received.Take();
        Assert.Equal((2, 3, "hello", "fp1", true, 42L), (message.Type, message.Typeu, message.DataContent, message.FingerPrint, message.QoS, message.Sm));
        Assert.Equal(51, received.Take().Type);
        Assert.Equal(54, received.Take().Type);
        client.Disconnect();
    }

    [Fact]
    public async Task QosPacket_IsSentAgainUntilTheServerAnswersReceived()
    {
        using var server = new FakeChatServer();
        var client = NewClient();
        // Resends every 150 ms, up to the service's own MaxResendCount.
        var qos = new QosSendService(() => client, TimeSpan.FromMilliseconds(150), QosSendService.MaxResendCount);
        // As the login service does with type 4: the acknowledged fingerprint is in dataContent.
        client.ProtocalReceived += p => { if (p.Type == ProtocalType.Client.Received) qos.Remove(p.DataContent!, true, p.Sm); };
        var beReceived = new BlockingQueue<(string Fp, long Sm)>();
        qos.MessageBeReceived += (fp, sm) => beReceived.Add((fp, sm));
        var lost = 0;
        qos.MessagesLost += list => Interlocked.Add(ref lost, list.Count);
        await client.ConnectAsync();
        await server.AcceptAsync();
        qos.Startup(isReconnect: false);

        var packet = ProtocalFactory.CreateCommonData("{}", "1001", "0", needResponse: true, fingerPrint: null, typeu: 44);
        await client.SendAsync(packet);
        qos.Put(packet);
        var first = await server.ReadAsync();
        // The second read is the service's resend, which still carries QoS and the same
        // fingerprint.
        var again = await server.ReadAsync();
        Assert.Equal(packet.FingerPrint, first.FingerPrint);
        Assert.Equal(packet.FingerPrint, again.FingerPrint);
        Assert.True(again.QoS);

        var ack = ProtocalFactory.CreateReceivedBack("0", "1001", again.FingerPrint, bridge: false);
        ack.Sm = 99;
        await server.SendAsync(ack);
        // The ack's Sm of 99 is passed on together with the fingerprint.
        Assert.Equal((packet.FingerPrint, 99L), beReceived.Take());

        // Answered: after any copy already on its way, no more copies and never lost.
        while (server.HasFrame())
        {
            await server.ReadAsync();
        }

        // 600 ms is four resend intervals, and with the packet removed none of them may send
        // another copy.
        await Task.Delay(600);
        Assert.False(server.HasFrame());
        Assert.Equal(0, lost);
        qos.StopAndClear();
        client.Disconnect();
    }

    [Fact]
    public async Task QosPacket_WithoutAnswer_IsLostAfterTheResendLimit_AndOnlyQosPacketsAreKept()
    {
        using var server = new FakeChatServer();
        var client = NewClient();
        // A 100 ms interval and two resends, so loss is reported soon after the third copy.
        var qos = new QosSendService(() => client, TimeSpan.FromMilliseconds(100), maxResendCount: 2);
        var lost = new BlockingQueue<IReadOnlyList<Protocal>>();
        qos.MessagesLost += lost.Add;
        await client.ConnectAsync();
        await server.AcceptAsync();

        var packet = ProtocalFactory.CreateCommonData("{}", "1001", "0", needResponse: true, fingerPrint: "fp-lost", typeu: 3);
        var typing = ProtocalFactory.CreateCommonData("{}", "1001", "0", needResponse: false, fingerPrint: "fp-typing", typeu: 44);
        await client.SendAsync(packet);
        qos.Put(packet);
        // The typing packet was created without needResponse, so it is never resent and never
        // appears in the lost list.
        qos.Put(typing);
        qos.Startup(isReconnect: true);

        var lostList = lost.Take();
        Assert.Equal(new[] { "fp-lost" }, lostList.Select(p => p.FingerPrint));
        // The first send plus two resends, and nothing for the packet without QoS.
        var copies = new List<string?>();
        while (server.HasFrame())
        {
            copies.Add((await server.ReadAsync()).FingerPrint);
        }

        Assert.Equal(new[] { "fp-lost", "fp-lost", "fp-lost" }, copies);
        qos.StopAndClear();
        client.Disconnect();
    }

    [Fact]
    public async Task Disconnected_IsRaisedOnce_WhenTheServerDropsTheLink_OrTheClientLeaves()
    {
        using var server = new FakeChatServer();
        var client = NewClient();
        var drops = new BlockingQueue<string>();
        client.Disconnected += () => drops.Add("down");
        await client.ConnectAsync();
        await server.AcceptAsync();
        server.DropConnection();
        Assert.Equal("down", drops.Take());
        Assert.False(client.IsConnected);
        // With the link down, sending throws rather than queuing.
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.SendAsync(new Protocal { Type = 1 }));

        // Connects again after a drop; its own Disconnect reports once.
        await client.ConnectAsync();
        await server.AcceptAsync();
        client.Disconnect();
        // A second Disconnect on a closed client must not raise the event again.
        client.Disconnect();
        Assert.Equal("down", drops.Take());
        await Task.Delay(200);
        // 200 ms with no second event shows that the drop and the leave were each reported once.
        Assert.Equal(0, drops.Count);
    }

    [Fact]
    public async Task BadFrameLength_FailsTheConnection()
    {
        using var server = new FakeChatServer();
        var client = NewClient();
        var failures = new BlockingQueue<Exception>();
        var drops = new BlockingQueue<string>();
        client.ConnectionFailed += failures.Add;
        client.Disconnected += () => drops.Add("down");
        await client.ConnectAsync();
        await server.AcceptAsync();

        // A length prefix of four 0xFF bytes, which the client rejects as invalid data.
        await server.WriteRawAsync([0xFF, 0xFF, 0xFF, 0xFF]);
        Assert.IsType<InvalidDataException>(failures.Take());
        // The failure is reported first, then one Disconnected follows as the link is torn down.
        Assert.Equal("down", drops.Take());
    }

    [Fact]
    public async Task Connect_WithNoServer_RaisesConnectionFailed_AndThrows()
    {
        var client = NewClient();
        var failures = new BlockingQueue<Exception>();
        client.ConnectionFailed += failures.Add;
        // No FakeChatServer is listening here, so the connect fails at the socket.
        await Assert.ThrowsAsync<SocketException>(() => client.ConnectAsync());
        // The same exception type is raised on ConnectionFailed as well as thrown to the caller.
        Assert.IsType<SocketException>(failures.Take());
        Assert.False(client.IsConnected);
    }
}
