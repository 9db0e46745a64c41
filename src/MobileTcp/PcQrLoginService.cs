using System.Text.Json.Nodes;
using PigeonChat.Infrastructure;

namespace PigeonChat.MobileTcp;

/// <summary>
/// PC 端扫码登录：向服务端申请二维码（scene），手机扫码确认后轮询拿到授权 token 与用户信息。
/// </summary>
public static class PcQrLoginService
{
    /// <summary>
    /// Both calls use the login device job of the read server (processorId=1008,
    /// jobDispatchId=10): action 25 issues a QR ticket, action 26 reads its state. No token
    /// exists yet, so an empty one is sent.
    /// </summary>
    private const int JobLogicProfile = ImJobDispatchConst.LogicProfile;
    private const int ActionRequestQrCode = ImSysActionConst.ActionAppend7;
    private const int ActionPollQrCode = ImSysActionConst.ActionAppend8;

    /// <summary>
    /// Throws when the server refuses or the reply has no scene or QR image, so the login screen
    /// counts the attempt as failed and retries.
    /// </summary>
    public static async Task<PcQrLoginTicket> RequestQrCodeAsync(
        string deviceName,
        int expireSeconds,
        CancellationToken cancellationToken = default)
    {
        var newData = new JsonObject
        {
            ["device_name"] = deviceName ?? string.Empty,
            ["expire_seconds"] = expireSeconds,
            ["device"] = MobileTcpConst.PcDeviceType,
            ["os_type"] = MobileTcpConst.PcOsType,
            ["version_code"] = MobileTcpConst.PcClientVersion
        }.ToJsonString();

        var server = await ImHttpApi.PostReadServerRawAsync(
                JobLogicProfile,
                ActionRequestQrCode,
                newData,
                string.Empty,
                cancellationToken)
            .ConfigureAwait(false);

        if (server?.GetBoolOrNull("success") != true)
        {
            var msg = server?["message"]?.ToString() ?? server?["msg"]?.ToString();
            throw new InvalidOperationException(msg ?? "qr code request failed");
        }

        var row = ReadReturnObject(server);
        var scene = row.GetString("scene");
        if (string.IsNullOrWhiteSpace(scene))
            throw new InvalidOperationException("qr code reply has no scene");

        return new PcQrLoginTicket
        {
            Scene = scene,
            QrContent = row.GetString("qr_content"),
            QrCodeBase64 = row.GetString("qr_code_base64"),
            ExpireAt = row.GetString("expire_at"),
            Status = row.GetString("status") ?? PcQrLoginStatuses.Waiting,
            UpdateInfo = ClientUpdateService.ParseUpdateInfo(row?["update"])
        };
    }

    /// <summary>
    /// A refused poll is not thrown: it comes back as FAILED with the server's code and text, so
    /// the login screen shows it and stops polling.
    /// </summary>
    public static async Task<PcQrLoginPollResult> PollAsync(string scene, CancellationToken cancellationToken = default)
    {
        var newData = new JsonObject
        {
            ["scene"] = scene ?? string.Empty
        }.ToJsonString();

        var server = await ImHttpApi.PostReadServerRawAsync(
                JobLogicProfile,
                ActionPollQrCode,
                newData,
                string.Empty,
                cancellationToken)
            .ConfigureAwait(false);

        if (server?.GetBoolOrNull("success") != true)
        {
            return new PcQrLoginPollResult
            {
                Status = PcQrLoginStatuses.Failed,
                Scene = scene,
                ErrorCode = server?["code"]?.ToString() ?? PcQrLoginErrorCodes.LoginFailed,
                ErrorMessage = server?["message"]?.ToString() ?? server?["msg"]?.ToString()
            };
        }

        var row = ReadReturnObject(server);
        return new PcQrLoginPollResult
        {
            // Statuses are compared in upper case, so a lower-case reply still matches.
            Status = row.GetString("status")?.Trim().ToUpperInvariant() ?? PcQrLoginStatuses.Waiting,
            Scene = row.GetString("scene") ?? scene,
            GrantedToken = row.GetString("granted_token"),
            AuthedInfo = ReadObject(row?["authed_info"]),
            UpdateInfo = ClientUpdateService.ParseUpdateInfo(row?["update"]),
            Processing = row.GetBool("processing"),
            ErrorCode = row.GetString("error_code"),
            ErrorMessage = row.GetString("error_message")
        };
    }

    /// <summary>returnValue may be an object or JSON text holding one; anything else reads as empty.</summary>
    private static JsonObject? ReadReturnObject(JsonObject server) => ReadObject(server["returnValue"]);

    private static JsonObject? ReadObject(JsonNode? node)
    {
        if (node.IsStringKind())
            return AppJson.TryParseObject(node.GetScalarString());

        return node.AsObjectOrNull();
    }
}
