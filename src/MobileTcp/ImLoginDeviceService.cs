/*
 * Loads the devices logged into the current account from the server, splits them into the current
 * device and the others, and forwards kick requests. LoadAsync reports failures as "not_logged_in"
 * or "load_failed" codes in ErrorMessage, and Success is derived from ErrorMessage being empty.
 * ParseDevices accepts the device list either as a JSON array or as a string holding one. It reads
 * camelCase and snake_case keys, drops kicked-out and unnamed entries, and marks the current
 * device by the configured login device name or the machine name.
 */
using System.Linq;
using System.Text.Json.Nodes;
using PigeonChat.Infrastructure;

namespace PigeonChat.MobileTcp;

public static class ImLoginDeviceService
{
    public sealed class LoginDeviceInfo
    {
        public string DeviceName { get; init; } = string.Empty;

        public string OsType { get; init; } = string.Empty;

        public string ClientVersionName { get; init; } = string.Empty;

        public string LoginIp { get; init; } = string.Empty;

        public long LoginTime { get; init; }

        public bool IsCurrent { get; init; }

        /// <summary>
        /// Joins the trimmed OS and version with a space, for example "Windows" and "1.2.3" give
        /// "Windows 1.2.3"; if either is empty the other is returned alone, and if both are empty
        /// the result is empty.
        /// </summary>
        public string SystemInfo
        {
            get
            {
                var os = OsType.Trim();
                var ver = ClientVersionName.Trim();
                if (string.IsNullOrEmpty(os))
                {
                    return ver;
                }

                return string.IsNullOrEmpty(ver) ? os : os + " " + ver;
            }
        }
    }

    public sealed class LoginDeviceListResult
    {
        public LoginDeviceInfo? Current { get; init; }

        public IReadOnlyList<LoginDeviceInfo> Others { get; init; } = Array.Empty<LoginDeviceInfo>();

        public string? ErrorMessage { get; init; }

        /// <summary>
        /// A result with no error but also no devices still counts as a success.
        /// </summary>
        public bool Success => string.IsNullOrEmpty(ErrorMessage);
    }

    public static async Task<LoginDeviceListResult> LoadAsync(CancellationToken cancellationToken = default)
    {
        var uid = MobileTcpDebugLoginSettings.LoginUserId;
        if (string.IsNullOrWhiteSpace(uid))
        {
            return new LoginDeviceListResult { ErrorMessage = "not_logged_in" };
        }

        try
        {
            var root = await ImHttpApi.SearchLoginDevicesAsync(uid, cancellationToken);
            if (root is null)
            {
                return new LoginDeviceListResult { ErrorMessage = "load_failed" };
            }

            return ParseDevices(root);
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic($"load login devices failed: {ex.Message}");
            return new LoginDeviceListResult { ErrorMessage = "load_failed" };
        }
    }

    /// <summary>
    /// Uses the login uid from settings as it stands, without the logged-in check that LoadAsync
    /// makes.
    /// </summary>
    public static Task<bool> KickAsync(string deviceNames, CancellationToken cancellationToken = default)
    {
        return ImHttpApi.KickLoginDevicesAsync(MobileTcpDebugLoginSettings.LoginUserId, deviceNames, cancellationToken);
    }

    private static LoginDeviceListResult ParseDevices(JsonObject root)
    {
        var devicesNode = root["devices"];
        // A missing or JSON-null devices field gives a successful result with no current device
        // and an empty Others list.
        if (devicesNode is null || devicesNode.IsNullOrNullKind())
        {
            return new LoginDeviceListResult();
        }

        JsonArray? array = null;
        if (devicesNode.IsArrayKind())
        {
            array = devicesNode.AsArray();
        }
        else if (devicesNode.IsStringKind())
        {
            var raw = devicesNode.GetScalarString();
            if (!string.IsNullOrWhiteSpace(raw))
            {
                // If the parsed string is not a JSON array, AsArray throws, and LoadAsync turns
                // that into "load_failed".
                array = AppJson.ParseNode(raw)?.AsArray();
            }
        }

        if (array is null || array.Count == 0)
        {
            return new LoginDeviceListResult();
        }

        var currentName = MobileTcpDebugLoginSettings.LoginDeviceName?.Trim() ?? string.Empty;
        var devices = new List<LoginDeviceInfo>(array.Count);
        foreach (var node in array)
        {
            if (node is not JsonObject item)
            {
                continue;
            }

            // The camelCase key is checked before the snake_case one, and a missing flag counts as
            // "0"; any value other than exactly "0" drops the entry.
            var be = item.GetString("beKickout") ?? item.GetString("be_kickout") ?? "0";
            if (!string.Equals(be, "0", StringComparison.Ordinal))
            {
                continue;
            }

            var deviceName = item.GetString("deviceName")
                ?? item.GetString("device_name")
                ?? string.Empty;
            if (string.IsNullOrWhiteSpace(deviceName))
            {
                continue;
            }

            devices.Add(new LoginDeviceInfo
            {
                DeviceName = deviceName.Trim(),
                OsType = item.GetString("os_type") ?? item.GetString("osType") ?? string.Empty,
                ClientVersionName = item.GetString("client_version_name") ?? item.GetString("clientVersionName") ?? string.Empty,
                LoginIp = item.GetString("loginIp") ?? item.GetString("login_ip") ?? string.Empty,
                LoginTime = ReadLong(item, "loginTime", "login_time"),
                IsCurrent = IsCurrentDevice(deviceName.Trim(), currentName)
            });
        }

        // If several devices match, the first becomes Current; the other matches are in neither
        // Current nor Others, because Others keeps only the non-matching entries.
        var current = devices.FirstOrDefault(d => d.IsCurrent);
        var others = devices.Where(d => !d.IsCurrent).ToList();
        // Example: devices A and B with no match give Current = A and Others = [B]. A copy is
        // built because the properties are init-only, and it is removed from Others so it does not
        // appear twice.
        if (current is null && others.Count > 0)
        {
            var first = others[0];
            current = new LoginDeviceInfo
            {
                DeviceName = first.DeviceName,
                OsType = first.OsType,
                ClientVersionName = first.ClientVersionName,
                LoginIp = first.LoginIp,
                LoginTime = first.LoginTime,
                IsCurrent = true
            };
            others.RemoveAt(0);
        }

        return new LoginDeviceListResult
        {
            Current = current,
            Others = others
        };
    }

    private static bool IsCurrentDevice(string deviceName, string currentName)
    {
        // A case-insensitive exact match with the configured login device name is checked first,
        // before any machine-name comparison.
        if (!string.IsNullOrEmpty(currentName)
            && string.Equals(deviceName, currentName, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var machine = Environment.MachineName?.Trim() ?? string.Empty;
        if (string.IsNullOrEmpty(machine))
        {
            return false;
        }

        // With machine name "PC1", the names "PC1", "DESKTOP-PC1" and "MY-PC1" all match; a blank
        // machine name matches nothing.
        return deviceName.Equals(machine, StringComparison.OrdinalIgnoreCase)
            || deviceName.Equals("DESKTOP-" + machine, StringComparison.OrdinalIgnoreCase)
            || deviceName.EndsWith(machine, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The first key with a non-null value that yields a number decides the result. Numeric nodes
    /// are read directly, and strings are parsed with the invariant culture, so "1700000000" gives
    /// 1700000000. An unparsable string moves on to the next key, and if no key yields a number the
    /// result is 0.
    /// </summary>
    private static long ReadLong(JsonObject source, params string[] keys)
    {
        foreach (var key in keys)
        {
            var node = source[key];
            if (node is null || node.IsNullOrNullKind())
            {
                continue;
            }

            if (node.IsNumberKind())
            {
                return node.GetValue<long>();
            }

            if (long.TryParse(node.GetScalarString(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var parsed))
            {
                return parsed;
            }
        }

        return 0;
    }
}
