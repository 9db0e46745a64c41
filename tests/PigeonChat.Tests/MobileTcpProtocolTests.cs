/*
 * Covers the wire layer. MobileTcpFrameCodec puts a 4-byte big-endian length before each body and
 * decodes only whole frames, reporting how many bytes it used. Protocal objects round-trip through
 * their JSON frame body, and ProtocalFactory builds the common-data and received-ack packets.
 * AppJson reads server ids as text, whether they arrive as numbers or as strings.
 */
using System.IO;
using System.Text;
using PigeonChat.Infrastructure;
using PigeonChat.MobileTcp;
using PigeonChat.MobileTcp.Models;
using Xunit;

namespace PigeonChat.Tests;

public class MobileTcpProtocolTests
{
    [Fact]
    public void FrameCodec_WaitsForWholeFrames_AndRejectsBadLengths()
    {
        var codec = new MobileTcpFrameCodec(maxBodyLength: 8);
        var frame = codec.Encode(Encoding.UTF8.GetBytes("abc"));
        // The header {0,0,0,3} is the body length 3 in big-endian order, and the body follows it
        // directly.
        Assert.Equal(new byte[] { 0, 0, 0, 3, (byte)'a', (byte)'b', (byte)'c' }, frame);

        // Header not complete, body not complete: nothing consumed.
        Assert.False(codec.TryDecode(frame.AsSpan(0, 3), out _, out var consumed));
        Assert.Equal(0, consumed);
        Assert.False(codec.TryDecode(frame.AsSpan(0, 6), out _, out consumed));
        Assert.Equal(0, consumed);

        // A whole frame followed by the start of the next one: only the first is consumed.
        var two = frame.Concat(frame.Take(5)).ToArray();
        // The buffer holds 7 + 5 bytes; only the 7 of the first frame are consumed, and the caller
        // keeps the partial 5.
        Assert.True(codec.TryDecode(two, out var body, out consumed));
        Assert.Equal(("abc", 7), (Encoding.UTF8.GetString(body), consumed));

        // A header that declares 9 bytes is refused even before the body arrives, because the
        // maximum is 8.
        Assert.Throws<InvalidDataException>(() => codec.TryDecode(new byte[] { 0, 0, 0, 9 }, out _, out _));
        Assert.Throws<InvalidDataException>(() => codec.TryDecode(new byte[] { 0x80, 0, 0, 0 }, out _, out _));
        // Encoding checks the same limit and reports both the body length and the maximum.
        var tooLarge = Assert.Throws<MobileTcpFrameTooLargeException>(() => codec.Encode(new byte[9]));
        Assert.Equal((9, 8), (tooLarge.BodyLength, tooLarge.MaxBodyLength));
    }

    [Fact]
    public void Protocal_RoundTripsThroughItsFrameBody_AndFactoryFillsQosFingerprints()
    {
        // With needResponse true, a whitespace fingerprint is replaced by a generated one.
        var sent = ProtocalFactory.CreateCommonData("{\"m\":\"hi\"}", "1001", "2002", needResponse: true, fingerPrint: " ", typeu: 42);
        Assert.False(string.IsNullOrWhiteSpace(sent.FingerPrint));

        var back = Protocal.FromBytes(sent.ToBytes());
        // A common-data packet has type 2, and QoS follows needResponse.
        Assert.Equal((2, 42, "{\"m\":\"hi\"}", "1001", "2002", sent.FingerPrint, true), (back.Type, back.Typeu, back.DataContent, back.From, back.To, back.FingerPrint, back.QoS));

        // Without QoS a blank fingerprint stays blank; a Received answer carries the fingerprint it acknowledges.
        Assert.Null(ProtocalFactory.CreateCommonData("{}", "1001", "0", needResponse: false, fingerPrint: null).FingerPrint);
        var ack = ProtocalFactory.CreateReceivedBack("2002", "1001", "fp9", bridge: true);
        Assert.Equal((4, "fp9", "2002", "1001", true), (ack.Type, ack.DataContent, ack.From, ack.To, ack.Bridge));

        // A server packet without typeu reads as -1; a body that is not JSON is refused.
        Assert.Equal(-1, Protocal.FromBytes(Encoding.UTF8.GetBytes("{\"type\":50,\"sm\":5}")).Typeu);
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => Protocal.FromBytes(Encoding.UTF8.GetBytes("not json")));
    }

    [Fact]
    public void GroupAndRosterIds_ReadAsTextWhetherTheServerSendsNumbersOrStrings()
    {
        // A numeric g_id of -1 becomes the text "-1", a string status stays "1", and a JSON null
        // owner stays null.
        var group = AppJson.Deserialize<ImGroupInfo>("{\"g_id\":-1,\"g_member_count\":12,\"g_status\":\"1\",\"g_owner_user_uid\":null}");
        Assert.Equal(("-1", "12", "1", null), (group.GroupId, group.MemberCount, group.Status, group.OwnerUserId));

        var friend = AppJson.Deserialize<ImRosterFriend>("{\"user_uid\":400070}");
        Assert.Equal("400070", friend.UserId);
        // The id is written back as a JSON string rather than a number.
        Assert.Contains("\"user_uid\":\"400070\"", AppJson.Serialize(friend));
    }
}
