/*
 * Static wrappers that turn an avatar file name into a user or group S3 URL through
 * ImAvatarService; the userId and groupId arguments are not used.
 */
using PigeonChat.Models;
using PigeonChat.LocalDb;
using System.Windows.Threading;

namespace PigeonChat.MobileTcp
{
    /// <summary>
    /// 头像兼容入口：旧文件名保留，具体逻辑在 ImAvatarService。
    /// </summary>
    public static class ImAvatarHelper
    {
        public static string BuildUserAvatarUrl(string userId, string avatarFileName) =>
            ImAvatarService.BuildUserS3Url(avatarFileName);

        public static string BuildGroupAvatarUrl(string groupId, string avatarFileName) =>
            ImAvatarService.BuildGroupS3Url(avatarFileName);
    }
}
