/*
 * Holds the client's server addresses, version fields, S3 and error-reporting settings, starting
 * from built-in defaults. EnsureLoaded looks for app-config.json next to the executable, then in
 * the current directory, reads it and merges it field by field with fresh defaults. The merged
 * object then replaces Current as a whole, and any read or parse error leaves the defaults in
 * place. MobileTcpConst's static constructor calls EnsureLoaded, so its properties read the merged
 * values.
 */
using System.IO;
using PigeonChat.Infrastructure;

namespace PigeonChat.MobileTcp;

public sealed class MobileTcpAppConfig
{
    public string AppKey { get; set; } = "YOUR_APP_KEY";

    public string HttpServerRootUrl { get; set; } = "https://data.chat.example/";

    public string HttpReadServerRootUrl { get; set; } = "https://read.chat.example/";

    public string HttpServerDownUrl { get; set; } = "https://file.chat.example/";

    public string HttpMomentsServerRootUrl { get; set; } = "https://moments.chat.example/";

    public string HttpMomentsReadServerRootUrl { get; set; } = "https://moments.chat.example/";

    public string ImServerHost { get; set; } = "socket.chat.example";

    public int ImServerPort { get; set; } = 9919;

    public string PcClientVersionName { get; set; } = "1.0.24";

    public string PcClientVersion { get; set; } = "24";

    public string PcOsType { get; set; } = "win";

    public int PcDeviceType { get; set; } = 2;

    public string S3Enabled { get; set; } = "true";

    public string S3BucketName { get; set; } = "pigeon-file-bucket";

    public string S3AccelerateEndpoint { get; set; } = "pigeon-file-bucket.s3-accelerate.amazonaws.com";

    public string S3Region { get; set; } = "ap-southeast-1";

    public string S3ServerUrl { get; set; } = "https://s3.chat.example/";

    public string SentryDsn { get; set; } = "https://YOUR_SENTRY_KEY@o0.ingest.us.sentry.io/0";

    public string SentryEnvironment { get; set; } = "production";

    /// <summary>
    /// Set before the file is read, so later calls return at once even when the first attempt
    /// failed or found no file; the file is not re-read.
    /// </summary>
    private static bool _loaded;

    /// <summary>
    /// Starts as defaults, so code reading Current before or without a config file still gets
    /// usable values.
    /// </summary>
    public static MobileTcpAppConfig Current { get; private set; } = CreateDefaults();

    public static void EnsureLoaded()
    {
        if (_loaded)
        {
            return;
        }

        _loaded = true;
        try
        {
            // The first existing candidate wins; with no file at either place, the defaults stay.
            var path = ResolveConfigPath();
            if (path == null)
            {
                return;
            }

            var json = File.ReadAllText(path);
            var loaded = AppJson.Deserialize<MobileTcpAppConfig>(json);
            // A null result keeps the defaults. Otherwise every field passes through the merge, so
            // a file that sets only some keys still yields a complete config.
            if (loaded != null)
            {
                Current = MergeWithDefaults(loaded);
            }
        }
        catch
        {
            // 配置读取失败时保留内置默认值
        }
    }

    private static string? ResolveConfigPath()
    {
        var candidates = new[]
        {
            Path.Combine(AppContext.BaseDirectory, "app-config.json"),
            Path.Combine(Directory.GetCurrentDirectory(), "app-config.json"),
        };

        foreach (var candidate in candidates)
        {
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    private static MobileTcpAppConfig CreateDefaults()
    {
        return new MobileTcpAppConfig();
    }

    /// <summary>
    /// Blank strings and non-positive numbers fall back to the default value. For example,
    /// ImServerPort 0 or -1 gives the default port, and " win " becomes "win".
    /// </summary>
    private static MobileTcpAppConfig MergeWithDefaults(MobileTcpAppConfig loaded)
    {
        var d = CreateDefaults();
        return new MobileTcpAppConfig
        {
            AppKey = Pick(loaded.AppKey, d.AppKey),
            HttpServerRootUrl = Pick(loaded.HttpServerRootUrl, d.HttpServerRootUrl),
            HttpReadServerRootUrl = Pick(loaded.HttpReadServerRootUrl, d.HttpReadServerRootUrl),
            HttpServerDownUrl = Pick(loaded.HttpServerDownUrl, d.HttpServerDownUrl),
            HttpMomentsServerRootUrl = Pick(loaded.HttpMomentsServerRootUrl, d.HttpMomentsServerRootUrl),
            HttpMomentsReadServerRootUrl = Pick(loaded.HttpMomentsReadServerRootUrl, d.HttpMomentsReadServerRootUrl),
            ImServerHost = Pick(loaded.ImServerHost, d.ImServerHost),
            ImServerPort = loaded.ImServerPort > 0 ? loaded.ImServerPort : d.ImServerPort,
            PcClientVersionName = Pick(loaded.PcClientVersionName, d.PcClientVersionName),
            PcClientVersion = Pick(loaded.PcClientVersion, d.PcClientVersion),
            PcOsType = Pick(loaded.PcOsType, d.PcOsType),
            PcDeviceType = loaded.PcDeviceType > 0 ? loaded.PcDeviceType : d.PcDeviceType,
            S3Enabled = Pick(loaded.S3Enabled, d.S3Enabled),
            S3BucketName = Pick(loaded.S3BucketName, d.S3BucketName),
            S3AccelerateEndpoint = Pick(loaded.S3AccelerateEndpoint, d.S3AccelerateEndpoint),
            S3Region = Pick(loaded.S3Region, d.S3Region),
            S3ServerUrl = Pick(loaded.S3ServerUrl, d.S3ServerUrl),
            SentryDsn = Pick(loaded.SentryDsn, d.SentryDsn),
            SentryEnvironment = Pick(loaded.SentryEnvironment, d.SentryEnvironment),
        };
    }

    /// <summary>
    /// Whitespace-only counts as missing; other values are trimmed on both ends.
    /// </summary>
    private static string Pick(string? value, string fallback)
    {
        return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
    }
}
