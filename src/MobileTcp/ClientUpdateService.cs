using System.Net.Http;
using System.Text.Json.Nodes;
using PigeonChat.Infrastructure;

namespace PigeonChat.MobileTcp;

public sealed class ClientUpdateInfo
{
    public bool NeedUpdate { get; init; }
    public bool MustUpdate { get; init; }
    public string? UpdateVersionCode { get; init; }
    public string? UpdateUrl { get; init; }
    public string? UpdateContent { get; init; }
}

public sealed class ClientUpdateDownloadProgress
{
    public long BytesReceived { get; init; }
    public long? TotalBytes { get; init; }
    /// <summary>
    /// Null when the total is unknown or zero; capped at 100, e.g. 150 of 200 bytes gives 75.
    /// </summary>
    public int? Percent => TotalBytes is > 0 ? (int)Math.Min(100, BytesReceived * 100 / TotalBytes.Value) : null;
}
