/*
 * Keeps the mobile TCP client's process-wide login session state and its fixed heartbeat and
 * reconnect timings in static members that other classes read directly. ApplyAuthenticatedSession
 * fills the session from a token and an authed-info JSON object, trying several key spellings in
 * order and falling back to earlier or default values. InvalidateAuthenticatedSession clears only
 * the credentials. Both methods update the crash reporter's user, so they must run after a
 * successful login or refresh, and when the session is lost.
 */
using System;
using System.IO;
using System.Text.Json.Nodes;
using PigeonChat.Infrastructure;

namespace PigeonChat.MobileTcp;

public static class MobileTcpDebugLoginSettings
{
    /// <summary>
    /// With 5 seconds per heartbeat, HeartbeatTimeoutMs works out to 5 * 1000 * 2 = 10000 ms.
    /// </summary>
    public const int HeartbeatSeconds = 5;
    public const int HeartbeatTimeoutCheckIntervalMs = 2000;
    public const int ReconnectDelaySeconds = 5;
    public const int ReconnectImmediateDelayMs = 200;

    /// <summary>超过 2 个心跳周期未收到服务器帧即视为心跳超时。</summary>
    public static int HeartbeatTimeoutMs => HeartbeatSeconds * 1000 * 2;
    public static readonly bool Enabled = true;
    public static readonly bool WipeLocalDatabaseOnStartup = false;
    public static readonly string LogFilePath =
        Path.Combine(AppContext.BaseDirectory, "mobiletcp-debug.log");

    /// <summary>
    /// Only ApplyAuthenticatedSession sets this, and InvalidateAuthenticatedSession keeps it, so
    /// the last known uid survives a lost session.
    /// </summary>
    public static string LoginUserId { get; private set; } = "";
    public static string LoginToken { get; private set; } = "";
    public static string Extra { get; private set; } = "pc";
    public static string LoginDeviceName { get; private set; } = "pc";
    public static long FirstLoginTime { get; private set; }
    public static string LoginSessionId { get; private set; } = "";

    /// <summary>会话结束（服务器踢出、token 失效等）后是否自动用本地 token 重连。</summary>
    public static readonly bool AutoReconnectOnDisconnect = true;

    /// <summary>
    /// 调试：私聊发送忽略 E2E 公钥，以明文写入「V2:」/ type=1 载荷，便于与 Android 等客户端联调。
    /// 接收仍兼容 E2E 与明文。
    /// 开启后：PC 可直接看到私聊原文；E2E 文件 IV 不随对端公钥变化等安全属性会减弱，仅建议本地调试。
    /// </summary>
    public static bool ForcePlaintextMessages = false;

    /// <summary>当前会话私钥（与服务器下发一致），用于同账号多端互相解密 P2P 消息。</summary>
    public static string PrivateKey { get; private set; } = "";

    public static string PublicKey { get; private set; } = "";

    /// <summary>好友 uid → P2P 公钥，供发送时加密对方可读。</summary>
    public static readonly System.Collections.Generic.Dictionary<string, string> FriendPublicKeys = new();

    /// <summary>
    /// 登录/token 刷新成功后更新会话字段，并同步 Sentry 用户上下文。
    /// </summary>
    public static void ApplyAuthenticatedSession(string? token, JsonObject? authedInfo)
    {
        // "devices" may be an object or a string that holds JSON; anything else, or text that
        // fails to parse, gives null, and then every device lookup below yields its fallback.
        var devices = ReadObject(authedInfo?["devices"]);
        // A non-blank token passed in wins after trimming; otherwise the first non-blank device
        // field among http_token, httpToken and token is used, and an empty string if none is
        // found.
        var resolvedToken = string.IsNullOrWhiteSpace(token)
            ? (ReadFirstString(devices, "http_token", "httpToken", "token") ?? string.Empty)
            : token.Trim();
        LoginToken = resolvedToken;
        // Missing keys keep the current value, so a refresh whose payload lacks uid or keys leaves
        // the earlier uid and keys in place.
        LoginUserId = ReadFirstString(authedInfo, "user_uid", "uid", "userId", "id") ?? LoginUserId;
        PublicKey = ReadFirstString(authedInfo, "public_key", "publicKey") ?? PublicKey;
        PrivateKey = ReadFirstString(authedInfo, "private_key", "privateKey") ?? PrivateKey;
        // Unlike the keys above, Extra does not keep its old value: it takes "extra", then the
        // first device field among os_type, client_version and client_version_name, and otherwise
        // resets to "pc".
        Extra = ReadFirstString(authedInfo, "extra")
            ?? ReadFirstString(devices, "os_type", "client_version", "client_version_name")
            ?? "pc";
        LoginDeviceName = ReadFirstString(devices, "deviceName", "device_name") ?? "pc";
        // Without a device login time this becomes the current time in Unix milliseconds, so each
        // such apply can give a different value.
        FirstLoginTime = ReadFirstLong(devices, "loginTime", "firstLoginTime")
            ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Must run after LoginUserId and FirstLoginTime are set, because the fallback joins them:
        // uid "u1" with time 42 gives "u1-42".
        LoginSessionId = ReadFirstString(devices, "sessionId", "loginSessionId")
            ?? $"{LoginUserId}-{FirstLoginTime}";
        SentryCrashReporter.SetUser(LoginUserId);
    }

    /// <summary>
    /// 会话失效时清掉内存中 token / 私钥 / 公钥 / 会话 id / 首次登录时间，避免后续重连误带旧凭证。
    /// 不擅动 LoginUserId / Extra / LoginDeviceName，4002 等场景仍可用本地 token 重连。
    /// </summary>
    public static void InvalidateAuthenticatedSession()
    {
        LoginToken = string.Empty;
        LoginSessionId = string.Empty;
        PrivateKey = string.Empty;
        PublicKey = string.Empty;
        // Zero marks "no login time". A later ApplyAuthenticatedSession that finds no device time
        // sets it again.
        FirstLoginTime = 0;
        SentryCrashReporter.SetUser(null);
    }

    /// <summary>
    /// Accepts either a JSON object node or a string node that holds serialized JSON, and returns
    /// null for every other shape.
    /// </summary>
    private static JsonObject? ReadObject(JsonNode? token)
    {
        if (token is null || token.IsNullOrNullKind())
        {
            return null;
        }

        if (token.IsObjectKind())
        {
            return (JsonObject)token;
        }

        if (!token.IsStringKind())
        {
            return null;
        }

        var text = token.GetScalarString();
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        try
        {
            // Any parse error is swallowed and treated the same as a missing value.
            return AppJson.ParseObject(text);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Keys are tried in the given order and blank values are skipped. For example, uid "" and
    /// userId "7" returns "7".
    /// </summary>
    private static string? ReadFirstString(JsonObject? source, params string[] keys)
    {
        if (source is null)
        {
            return null;
        }

        foreach (var key in keys)
        {
            var value = source.GetString(key);
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return null;
    }

    private static long? ReadFirstLong(JsonObject? source, params string[] keys)
    {
        if (source is null)
        {
            return null;
        }

        foreach (var key in keys)
        {
            var node = source[key];
            if (node is null || node.IsNullOrNullKind())
            {
                continue;
            }

            // Numeric nodes are read as long directly; all other node kinds go through the string
            // parse below.
            if (node.IsNumberKind())
            {
                return node.GetValue<long>();
            }

            // A value such as "123" is parsed; text that does not parse is skipped and the next
            // key is tried.
            if (long.TryParse(node.GetScalarString(), out var parsed))
            {
                return parsed;
            }
        }

        return null;
    }
}
