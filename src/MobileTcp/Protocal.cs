using System;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using PigeonChat.Infrastructure;

namespace PigeonChat.MobileTcp;

/// <summary>
/// 对齐 cl.rs.protocol.Protocal：一帧的 JSON 包体（UTF-8，前面是 MobileTcpFrameCodec 的 4 字节长度）。
/// JSON names are the short names the logs print (type, typeu, from, to, qos, fp, sm), plus
/// dataContent and bridge.
/// </summary>
public sealed class Protocal
{
    /// <summary>ProtocalType.Client.* / ProtocalType.Server.*。</summary>
    [JsonPropertyName("type")]
    public int Type { get; set; }

    /// <summary>
    /// CommonData 子命令（UserProtocalsType.*）；-1 means the packet carries none.
    /// </summary>
    [JsonPropertyName("typeu")]
    public int Typeu { get; set; } = -1;

    [JsonPropertyName("dataContent")]
    public string? DataContent { get; set; }

    /// <summary>发送方 uid；服务端为 "0"（MobileTcpConst.ServerUserId）。</summary>
    [JsonPropertyName("from")]
    public string? From { get; set; }

    [JsonPropertyName("to")]
    public string? To { get; set; }

    /// <summary>
    /// The packet's fingerprint. With QoS set, the receiver answers Received carrying it, and
    /// a resend keeps it, so duplicates can be told apart.
    /// </summary>
    [JsonPropertyName("fp")]
    public string? FingerPrint { get; set; }

    [JsonPropertyName("qos")]
    public bool QoS { get; set; }

    /// <summary>跨服务器桥接标记；Received 应答原样带回。</summary>
    [JsonPropertyName("bridge")]
    public bool Bridge { get; set; }

    /// <summary>服务端时间（Unix 毫秒），由服务端填写；客户端发出时为 0。</summary>
    [JsonPropertyName("sm")]
    public long Sm { get; set; }

    /// <summary>UTF-8 JSON, the frame body that MobileTcpFrameCodec.Encode prefixes with its length.</summary>
    public byte[] ToBytes()
    {
        return JsonSerializer.SerializeToUtf8Bytes(this, AppJson.Options);
    }

    /// <summary>
    /// Parses one frame body. Throws JsonException when the body is not a JSON object.
    /// </summary>
    public static Protocal FromBytes(ReadOnlySpan<byte> body)
    {
        return JsonSerializer.Deserialize<Protocal>(body, AppJson.Options)
            ?? throw new JsonException("mobiletcp frame body is JSON null.");
    }

    /// <summary>新指纹（带连字符的 GUID，36 个字符，与手机端 UUID 一致：媒体文件名按它切出指纹）。</summary>
    public static string GenFingerPrint()
    {
        return Guid.NewGuid().ToString();
    }
}
