// Stand-in for the Qiniu package (not served here): the access key / secret key pair that signs upload tokens.
namespace Qiniu.Util;

public class Mac
{
    public Mac(string accessKey, string secretKey)
    {
        AccessKey = accessKey;
        SecretKey = secretKey;
    }

    internal string AccessKey { get; }

    internal string SecretKey { get; }
}
