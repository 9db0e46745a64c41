/*
 * Exposes connection settings for the legacy server. Each one is read from an environment variable
 * on every access and falls back to a built-in default. Strings are trimmed and blank ones
 * ignored, and ports must parse as positive invariant-culture integers.
 */
using System;
using System.Globalization;

namespace PigeonChat.Infrastructure;

public static class AppSettings
{
    private const string DefaultLegacyServerHost = "localhost";
    private const int DefaultLegacyChatPort = 8888;
    private const int DefaultLegacyHttpPort = 8889;
    private const string DefaultLegacyMySqlConnectionString =
        "server=127.0.0.1;port=3306;User Id=root;password=;Database=bravery_group;CharSet=utf8mb4";

    public static string LegacyServerHost => GetString("PIGEON_LEGACY_HOST", DefaultLegacyServerHost);

    public static int LegacyChatPort => GetInt32("PIGEON_LEGACY_CHAT_PORT", DefaultLegacyChatPort);

    public static int LegacyHttpPort => GetInt32("PIGEON_LEGACY_HTTP_PORT", DefaultLegacyHttpPort);

    public static string LegacyMySqlConnectionString =>
        GetString("PIGEON_MYSQL_CONNECTION", DefaultLegacyMySqlConnectionString);

    /// <summary>
    /// Rebuilt at each access from the current host and HTTP port. With no variables set, this is
    /// an http URI on localhost port 8889.
    /// </summary>
    public static Uri LegacyHttpBaseUri =>
        new UriBuilder(Uri.UriSchemeHttp, LegacyServerHost, LegacyHttpPort).Uri;

    private static string GetString(string name, string defaultValue)
    {
        var value = Environment.GetEnvironmentVariable(name);
        return string.IsNullOrWhiteSpace(value) ? defaultValue : value.Trim();
    }

    private static int GetInt32(string name, int defaultValue)
    {
        var value = Environment.GetEnvironmentVariable(name);
        // Zero, negative, missing or non-numeric values, such as "0" or "abc", fall back to the
        // default.
        return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) && parsed > 0
            ? parsed
            : defaultValue;
    }
}
