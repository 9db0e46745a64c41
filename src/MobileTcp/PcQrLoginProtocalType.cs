/*
 * String constants for PC QR-code login authorization. PcQrLoginStatuses holds five status values
 * and PcQrLoginErrorCodes holds one LOGIN_FAILED code, each in upper-case wire form.
 */
namespace PigeonChat.MobileTcp;

/// <summary>PC 端扫码授权登录状态。</summary>
public static class PcQrLoginStatuses
{
    public const string Waiting = "WAITING";
    public const string Confirmed = "CONFIRMED";
    public const string Issued = "ISSUED";
    public const string Failed = "FAILED";
    public const string Expired = "EXPIRED";
}

/// <summary>PC 端扫码授权登录错误码。</summary>
public static class PcQrLoginErrorCodes
{
    public const string LoginFailed = "LOGIN_FAILED";
}
