// Stand-in for the Qiniu package (not served here): the upload policy that an upload token carries.
using System.Text.Json;

namespace Qiniu.Storage;

public class PutPolicy
{
    private static readonly TimeSpan DefaultLifetime = TimeSpan.FromHours(1);

    /// <summary>"bucket" or "bucket:key"; the latter limits the token to that one key.</summary>
    public string Scope { get; set; } = string.Empty;

    /// <summary>
    /// {"scope":…,"deadline":…}, the deadline being Unix seconds one hour from now, after which
    /// the token is refused.
    /// </summary>
    public string ToJsonString()
    {
        var deadline = DateTimeOffset.UtcNow.Add(DefaultLifetime).ToUnixTimeSeconds();
        return JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["scope"] = Scope,
            ["deadline"] = deadline,
        });
    }
}
