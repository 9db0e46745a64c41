/*
 * Frames messages for the mobile TCP stream by putting a big-endian 32-bit body-length header in
 * front of each body. Encode enforces the size cap when sending. TryDecode pulls one complete
 * frame off the front of a receive buffer and reports how many bytes the caller must drop before
 * the next call.
 */
using System;
using System.Buffers.Binary;
using System.IO;

namespace PigeonChat.MobileTcp;

public sealed class MobileTcpFrameCodec(int maxBodyLength = MobileTcpConst.TcpFrameMaxBodyLength)
{
    public byte[] Encode(byte[] body)
    {
        if (body.Length > maxBodyLength)
        {
            throw new MobileTcpFrameTooLargeException(body.Length, maxBodyLength);
        }

        var frame = new byte[MobileTcpConst.TcpFrameHeaderLength + body.Length];
        BinaryPrimitives.WriteInt32BigEndian(frame.AsSpan(0, MobileTcpConst.TcpFrameHeaderLength), body.Length);
        Buffer.BlockCopy(body, 0, frame, MobileTcpConst.TcpFrameHeaderLength, body.Length);
        return frame;
    }

    public byte[] Encode(Protocal protocal)
    {
        return Encode(protocal.ToBytes());
    }

    /// <summary>
    /// Returning false with consumed 0 means more bytes are needed and the caller must keep what it
    /// has. For a 10-byte body, consumed is the header length plus 10.
    /// </summary>
    public bool TryDecode(ReadOnlySpan<byte> buffer, out byte[] body, out int consumed)
    {
        body = [];
        consumed = 0;

        if (buffer.Length < MobileTcpConst.TcpFrameHeaderLength)
        {
            return false;
        }

        var bodyLength = BinaryPrimitives.ReadInt32BigEndian(buffer[..MobileTcpConst.TcpFrameHeaderLength]);
        // A negative or oversized length throws rather than returning false, so a corrupt header
        // is not treated as a frame still arriving.
        if (bodyLength < 0 || bodyLength > maxBodyLength)
        {
            throw new InvalidDataException($"Invalid mobiletcp frame body length: {bodyLength}.");
        }

        var frameLength = MobileTcpConst.TcpFrameHeaderLength + bodyLength;
        if (buffer.Length < frameLength)
        {
            return false;
        }

        // The body is copied into a new array, so it stays valid after the caller reuses or trims
        // the buffer.
        body = buffer.Slice(MobileTcpConst.TcpFrameHeaderLength, bodyLength).ToArray();
        consumed = frameLength;
        return true;
    }
}


/// <summary>
/// Carries both lengths so catch blocks can report them without parsing the message.
/// </summary>
public sealed class MobileTcpFrameTooLargeException(int bodyLength, int maxBodyLength)
    : InvalidOperationException($"mobiletcp frame body is too large: {bodyLength} bytes, max {maxBodyLength} bytes.")
{
    public int BodyLength { get; } = bodyLength;
    public int MaxBodyLength { get; } = maxBodyLength;
}
