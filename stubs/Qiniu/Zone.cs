// Stand-in for the Qiniu package (not served here): a storage region, which carries the upload host it is configured with.
namespace Qiniu.Storage;

public class Zone
{
    private Zone(string name, string uploadHost)
    {
        Name = name;
        UploadHost = uploadHost;
    }

    /// <summary>
    /// South China. Its upload host ("host", "host:port" or a full http(s) URL) is read from the
    /// QINIU_UPLOAD_HOST_CN_SOUTH environment variable when the zone is asked for.
    /// </summary>
    public static Zone ZONE_CN_South => FromEnvironment("CN_SOUTH");

    internal string Name { get; }

    /// <summary>Empty when no host is configured; an upload to the zone then fails.</summary>
    internal string UploadHost { get; }

    private static Zone FromEnvironment(string name) =>
        new(name, Environment.GetEnvironmentVariable("QINIU_UPLOAD_HOST_" + name)?.Trim() ?? string.Empty);
}
