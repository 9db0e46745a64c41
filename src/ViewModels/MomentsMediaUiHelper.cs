/*
 * Opens Moments media in viewer windows. Images go to the preview window after blank sources are
 * dropped. Videos play from a resolved local path, or a downloaded cached copy, or the raw URL if
 * the download yields no path. A wait cursor is shown throughout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using PigeonChat.Localization;
using PigeonChat.MobileTcp;
using PigeonChat.Views;

namespace PigeonChat.ViewModels;

/// <summary>朋友圈图片/视频查看辅助。</summary>
public static class MomentsMediaUiHelper
{
    public static void OpenImages(Window? owner, IReadOnlyList<string> imageSources, int currentIndex)
    {
        if (imageSources is null || imageSources.Count == 0) return;
        var list = imageSources.Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
        if (list.Count == 0) return;
        // The index applies to the filtered list, so blank entries shift positions. For example, 3
        // valid sources with index 5 opens index 2.
        var idx = Math.Clamp(currentIndex, 0, list.Count - 1);
        ImagePreviewWindow.ShowSources(list, idx, owner);
    }

    public static async Task PlayVideoAsync(Window? owner, string? videoPathOrUrl)
    {
        if (string.IsNullOrWhiteSpace(videoPathOrUrl)) return;
        try
        {
            // The finally block resets the cursor even on an early return or when the download
            // throws.
            Mouse.OverrideCursor = Cursors.Wait;
            var src = videoPathOrUrl.Trim();
            var local = ImMomentsMediaService.TryResolveLocalMediaPath(src);
            if (!string.IsNullOrWhiteSpace(local))
            {
                VideoPlayerWindow.Show(local, owner);
                return;
            }

            if (src.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || src.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                var path = await ImMomentsMediaService.DownloadUrlToCacheAsync(src);
                if (!string.IsNullOrWhiteSpace(path))
                    VideoPlayerWindow.Show(path, owner);
                else
                    VideoPlayerWindow.Show(src, owner);
                return;
            }

            // Reached only when the source resolves to no local file and is not an http or https
            // URL.
            MessageBox.Show(owner, L10n.S("Moments_VideoPlayFailed"), L10n.S("Moments_Title"),
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
    }
}
