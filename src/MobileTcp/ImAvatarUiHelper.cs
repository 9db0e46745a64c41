/*
 * Sets avatars on UI models in two steps: right away a memory-cached image or a generated default,
 * then, when a file name exists, a background load through ImAvatarService whose result is posted
 * back through the given Dispatcher. The Assign overloads only choose which model property the
 * setter writes. CreateLegacyUrlAvatar instead builds a bitmap straight from a URL, with the
 * default as fallback.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PigeonChat.Models;
using System.Windows.Threading;

namespace PigeonChat.MobileTcp
{
    /// <summary>头像 UI 赋值：先显示缓存或默认头像，后台加载完成后经 Dispatcher 回写。</summary>
    public static class ImAvatarUiHelper
    {
        /// <summary>
        /// Each overload wraps the target's avatar property in a setter closure, so the load
        /// helpers stay independent of model types.
        /// </summary>
        public static void AssignUserAvatar(Friend target, string userId, string avatarFileName, string displayName, Dispatcher dispatcher)
        {
            StartLoadUserAvatar(v => target.Avatar = v, userId, avatarFileName, displayName, dispatcher);
        }

        public static void AssignGroupAvatar(Group target, string groupId, string avatarFileName, string displayName, Dispatcher dispatcher)
        {
            StartLoadGroupAvatar(v => target.Avatar = v, groupId, avatarFileName, displayName, dispatcher);
        }

        public static void AssignUserAvatar(ConversationItem target, string userId, string avatarFileName, string displayName, Dispatcher dispatcher)
        {
            StartLoadUserAvatar(v => target.Avatar = v, userId, avatarFileName, displayName, dispatcher);
        }

        public static void AssignGroupAvatar(ConversationItem target, string groupId, string avatarFileName, string displayName, Dispatcher dispatcher)
        {
            StartLoadGroupAvatar(v => target.Avatar = v, groupId, avatarFileName, displayName, dispatcher);
        }

        public static void AssignUserAvatar(Message target, string userId, string avatarFileName, string displayName, Dispatcher dispatcher)
        {
            StartLoadUserAvatar(v => target.UserAvatar = v, userId, avatarFileName, displayName, dispatcher);
        }

        /// <summary>
        /// A blank URL, or any exception while building the bitmap, returns the generated default;
        /// nothing is added to the avatar cache.
        /// </summary>
        public static ImageSource CreateLegacyUrlAvatar(string url, string displayName, string entityId)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return ImAvatarService.GetDefaultAvatar(displayName, entityId);
            }

            try
            {
                BitmapImage bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad together with Freeze makes the bitmap usable across threads once it can be
                // frozen (a remote image still downloading stays unfrozen); any failure to create it
                // falls back to the default.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.UriSource = new Uri(url, UriKind.RelativeOrAbsolute);
                bitmap.EndInit();
                if (bitmap.CanFreeze)
                {
                    bitmap.Freeze();
                }
                return bitmap;
            }
            catch
            {
                return ImAvatarService.GetDefaultAvatar(displayName, entityId);
            }
        }

        /// <summary>
        /// A memory hit is applied and ends the call with no background work. Otherwise the default
        /// is set first so the caller does not wait on disk or network, and a non-blank name starts
        /// an unawaited load that replaces it only if an image is found.
        /// </summary>
        public static void StartLoadUserAvatar(Action<ImageSource> setAvatar, string userId, string avatarFileName, string displayName,
            Dispatcher dispatcher)
        {
            if (!string.IsNullOrWhiteSpace(avatarFileName))
            {
                ImageSource memory = ImAvatarService.TryGetCachedFromMemory(avatarFileName);
                if (memory != null)
                {
                    setAvatar(memory);
                    return;
                }
            }

            setAvatar(ImAvatarService.GetDefaultAvatar(displayName, userId));
            if (string.IsNullOrWhiteSpace(avatarFileName))
            {
                return;
            }

            // The task is discarded on purpose; LoadAndApplyAsync catches its own exceptions, so
            // none go unobserved.
            _ = LoadAndApplyAsync(() => ImAvatarService.LoadUserAvatarAsync(userId, avatarFileName, displayName), setAvatar, dispatcher);
        }

        /// <summary>
        /// Same flow as StartLoadUserAvatar, with the group id seeding the default and the load
        /// reading the group folder.
        /// </summary>
        public static void StartLoadGroupAvatar(Action<ImageSource> setAvatar, string groupId, string avatarFileName, string displayName,
            Dispatcher dispatcher)
        {
            if (!string.IsNullOrWhiteSpace(avatarFileName))
            {
                ImageSource memory = ImAvatarService.TryGetCachedFromMemory(avatarFileName);
                if (memory != null)
                {
                    setAvatar(memory);
                    return;
                }
            }

            setAvatar(ImAvatarService.GetDefaultAvatar(displayName, groupId));
            if (string.IsNullOrWhiteSpace(avatarFileName))
            {
                return;
            }

            _ = LoadAndApplyAsync(() => ImAvatarService.LoadGroupAvatarAsync(groupId, avatarFileName, displayName), setAvatar, dispatcher);
        }

        /// <summary>
        /// The load resumes off the UI thread, so a found image is posted with BeginInvoke to run
        /// the setter on the dispatcher's thread. A null result leaves the default in place;
        /// exceptions are logged, not rethrown.
        /// </summary>
        private static async Task LoadAndApplyAsync(Func<Task<ImageSource>> loadTask, Action<ImageSource> setAvatar, Dispatcher dispatcher)
        {
            try
            {
                ImageSource image = await loadTask().ConfigureAwait(false);
                if (image == null)
                {
                    return;
                }

                dispatcher.BeginInvoke(new Action(() => setAvatar(image)));
            }
            catch (Exception ex)
            {
                MobileTcpDebugLoginService.LogStatic($"avatar ui load failed: {ex.Message}");
            }
        }
    }
}
