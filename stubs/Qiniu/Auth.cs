// Stand-in for the Qiniu package (not served here): builds upload tokens of the form "accessKey:signature:encodedPolicy".
using System.Security.Cryptography;
using System.Text;

namespace Qiniu.Util;

public static class Auth
{
    /// <summary>
    /// The put policy JSON is URL-safe Base64 encoded; that text is signed with HMAC-SHA1 under the
    /// secret key, and the signature (URL-safe Base64 too) goes between access key and policy.
    /// </summary>
    public static string CreateUploadToken(Mac mac, string putPolicyJson)
    {
        ArgumentNullException.ThrowIfNull(mac);
        ArgumentNullException.ThrowIfNull(putPolicyJson);

        var encodedPolicy = UrlSafeBase64(Encoding.UTF8.GetBytes(putPolicyJson));
        var signature = HMACSHA1.HashData(
            Encoding.UTF8.GetBytes(mac.SecretKey),
            Encoding.UTF8.GetBytes(encodedPolicy));
        return $"{mac.AccessKey}:{UrlSafeBase64(signature)}:{encodedPolicy}";
    }

    // Base64 with '-' and '_' in place of '+' and '/'; the '=' padding is kept.
    private static string UrlSafeBase64(byte[] data) =>
        Convert.ToBase64String(data).Replace('+', '-').Replace('/', '_');
}
