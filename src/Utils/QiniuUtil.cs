/*
 * Uploads one local file to the Qiniu storage bucket through the Qiniu SDK and returns the HTTP
 * status code. LastError holds a message for the latest failed call. Each call builds a new upload
 * token scoped to the target key and a new upload manager.
 */
using Qiniu.Http;
using Qiniu.Storage;
using Qiniu.Util;

namespace PigeonChat.Utils;

/// <summary>
/// 基于七牛公共库的便捷封装，不需要安装 dotnet 工具 qshell
/// </summary>
public abstract class QiniuUtil
{
    /// <summary>
    /// Key pair that signs every upload token created in Upload.
    /// </summary>
    private static readonly Mac Mac = new(
        "xxx",
        "xxxx");

    /// <summary>
    /// Shared static state that is reset at the start of each Upload call, so it only describes the
    /// most recent call.
    /// </summary>
    public static string LastError { get; private set; } = string.Empty;

    public const string Host = "xxx";

    /// <summary>
    /// 上传文件
    /// </summary>
    /// <param name="key">桶内存储文件名</param>
    /// <param name="filePath">文件路径</param>
    /// <returns>HTTP响应代码</returns>
    public static int Upload(string key, string filePath)
    {
        try
        {
            LastError = string.Empty;

            // The "bucket:key" scope restricts the token to this one key in the bucket.
            var putPolicy = new PutPolicy
            {
                Scope = "chat-bucket:" + key
            };

            var upToken = Auth.CreateUploadToken(Mac, putPolicy.ToJsonString());

            var uploadManager = new UploadManager(new Config
            {
                Zone = Zone.ZONE_CN_South,
                UseHttps = true,
                UseCdnDomains = false
            });

            HttpResult result = uploadManager.UploadFile(filePath, key, upToken, new PutExtra());
            if (result.Code != 200)
            {
                LastError = $"Qiniu upload failed. code={result.Code}, key={key}, file={filePath}";
            }
            return result.Code;
        }
        catch (Exception ex)
        {
            LastError = "Qiniu upload exception: " + ex.Message;
            // Exceptions are mapped to 500, so callers check a single numeric result, and the
            // message goes to LastError.
            return 500;
        }
    }
}
