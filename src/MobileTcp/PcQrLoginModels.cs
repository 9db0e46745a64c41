/*
 * Data carried through the PC QR login flow. PcQrLoginTicket holds what is needed to show a QR
 * code for a scene. PcQrLoginPollResult holds one poll's status and, once the login is granted,
 * the token and authed-info object that can be passed to
 * MobileTcpDebugLoginSettings.ApplyAuthenticatedSession, plus any update info and error details.
 */
using System.Text.Json.Nodes;

namespace PigeonChat.MobileTcp;

public sealed class PcQrLoginTicket
{
    public string Scene { get; init; } = string.Empty;
    public string QrContent { get; init; }
    public string QrCodeBase64 { get; init; }
    public string ExpireAt { get; init; }
    public string Status { get; init; } = PcQrLoginStatuses.Waiting;

    /// <summary>扫码确认响应里带回的客户端最新版本，主线程展示 update 弹窗。</summary>
    public ClientUpdateInfo? UpdateInfo { get; init; }
}

public sealed class PcQrLoginPollResult
{
    public string Status { get; init; } = PcQrLoginStatuses.Waiting;
    public string? Scene { get; init; }
    public string? GrantedToken { get; init; }
    public JsonObject? AuthedInfo { get; init; }
    public ClientUpdateInfo? UpdateInfo { get; init; }
    public bool Processing { get; init; }
    public string? ErrorCode { get; init; }
    public string? ErrorMessage { get; init; }
}
