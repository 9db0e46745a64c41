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

/// <summary>
/// PC 客户端版本检查：把本机版本号交给服务端，服务端回答是否有新版本、是否强制更新。
/// </summary>
public static class ClientUpdateService
{
    /// <summary>
    /// The check goes through the common query job of the read server (processorId=1008,
    /// jobDispatchId=26), action 25.
    /// </summary>
    private const int JobLogicCommonQueryMgr = 26;
    private const int ActionCheckClientUpdate = 25;

    /// <summary>
    /// Returns null when the server sends no version info; a failed request throws, and App
    /// treats a throw as "no update" so the app keeps running.
    /// </summary>
    public static async Task<ClientUpdateInfo?> CheckWindowsUpdateAsync(CancellationToken cancellationToken = default)
    {
        var newData = new JsonObject
        {
            ["os_type"] = MobileTcpConst.PcOsType,
            ["version_code"] = MobileTcpConst.PcClientVersion,
            ["version_name"] = MobileTcpConst.PcClientVersionName,
            ["device"] = MobileTcpConst.PcDeviceType
        }.ToJsonString();

        var server = await ImHttpApi.PostReadServerRawAsync(
                JobLogicCommonQueryMgr,
                ActionCheckClientUpdate,
                newData,
                MobileTcpDebugLoginSettings.LoginToken ?? string.Empty,
                cancellationToken)
            .ConfigureAwait(false);

        if (server?.GetBoolOrNull("success") != true)
        {
            var msg = server?["message"]?.ToString() ?? server?["msg"]?.ToString();
            throw new InvalidOperationException("client update check failed: " + (msg ?? "?"));
        }

        var returnValue = server["returnValue"];
        var info = ParseUpdateInfo(returnValue.IsStringKind()
            ? AppJson.ParseNode(returnValue.GetScalarString() ?? "null")
            : returnValue);
        MobileTcpDebugLoginService.LogStatic(
            $"client update check: need={info?.NeedUpdate}, must={info?.MustUpdate}, version={info?.UpdateVersionCode ?? ""}");
        return info;
    }

    /// <summary>
    /// Reads the update block shared by the version check and the QR login replies. A forced
    /// update always counts as needed, so a reply that sets only must_update still prompts and
    /// cannot be skipped.
    /// </summary>
    internal static ClientUpdateInfo? ParseUpdateInfo(JsonNode? node)
    {
        if (node.AsObjectOrNull() is not { } obj)
            return null;

        var mustUpdate = obj.GetBool("must_update");
        return new ClientUpdateInfo
        {
            NeedUpdate = mustUpdate || obj.GetBool("need_update"),
            MustUpdate = mustUpdate,
            UpdateVersionCode = obj.GetString("update_version_code"),
            UpdateUrl = obj.GetString("update_url"),
            UpdateContent = obj.GetString("update_content")
        };
    }
}
