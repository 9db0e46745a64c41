/*
 * Holds one login session's user id, device name, session id, token and extra fields as a JSON
 * object; the attributes fix the camelCase property names and their output order.
 */
using System.Text.Json.Serialization;

namespace PigeonChat.MobileTcp;

public sealed class LoginInfo
{
    [JsonPropertyName("loginUserId")]
    [JsonPropertyOrder(1)]
    public string LoginUserId { get; set; }

    [JsonPropertyName("loginDeviceName")]
    [JsonPropertyOrder(2)]
    public string LoginDeviceName { get; set; }

    [JsonPropertyName("loginSessionId")]
    [JsonPropertyOrder(3)]
    public string LoginSessionId { get; set; }

    [JsonPropertyName("loginToken")]
    [JsonPropertyOrder(4)]
    public string LoginToken { get; set; }

    [JsonPropertyName("extra")]
    [JsonPropertyOrder(5)]
    public string? Extra { get; set; }

    [JsonPropertyName("extraT")]
    [JsonPropertyOrder(6)]
    public string? ExtraT { get; set; }

    [JsonPropertyName("firstLoginTime")]
    [JsonPropertyOrder(7)]
    public long FirstLoginTime { get; set; }

    public LoginInfo()
    {
    }

    /// <summary>
    /// Sets only user id, token and extra; device name, session id and ExtraT stay unset, and
    /// FirstLoginTime stays 0.
    /// </summary>
    public LoginInfo(string loginUserId, string loginToken, string? extra = null)
    {
        LoginUserId = loginUserId;
        LoginToken = loginToken;
        Extra = extra;
    }
}
