/*
 * Turns a file name into the icon shown on a file message bubble. ResolveIcon lowercases the
 * extension and looks it up in a case-insensitive cache. On a miss, ResolveUncached tries a
 * bundled pack image chosen by MapToPackIconFile, then the shell's icon for that extension through
 * SHGetFileInfo, then the shared unknown icon. The unknown icon is the bundled unknown image or,
 * if that fails to load, a page drawn in code; each is built lazily once. Images are frozen where
 * possible so they can be shared and cached.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PigeonChat.MobileTcp;

/// <summary>
/// 聊天气泡里的「文件消息」用的文件类型图标。
///
/// 优先级：
///  1. 按扩展名命中 Images/FileTypes 下的资源图（项目自带的那套图标）；
///  2. 没有资源图（或扩展名没映射）就走系统 shell 图标——和资源管理器里看到的完全一致，
///     且能命中本机已关联的任意程序图标，覆盖面最大；
///  3. shell 也拿不到就返回未知文件图标兜底，保证绝不出现空白或占位叉。
///
/// 所有结果都在进程内缓存（按扩展名 key），每种扩展名只解析一次。
/// </summary>
public static class ImFileIconHelper
{
    /// <summary>
    /// Keyed by the normalized extension. Failed lookups store the unknown icon too, so an
    /// extension that found nothing is not tried again while the process runs.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ImageSource> Cache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set on first use by the UnknownIcon property.
    /// </summary>
    private static ImageSource? _unknownIcon;
    /// <summary>
    /// Set on first use by the FallbackIcon property.
    /// </summary>
    private static ImageSource? _fallbackIcon;

    public static ImageSource ResolveIcon(string fileName)
    {
        try
        {
            var ext = NormalizeExt(fileName);
            // A name without an extension, such as "README", skips the cache and goes straight to
            // the unknown icon.
            if (string.IsNullOrEmpty(ext))
            {
                return UnknownIcon;
            }

            // When two threads miss the same key at once, GetOrAdd may run the factory twice, but
            // only one result is kept.
            return Cache.GetOrAdd(ext, key => ResolveUncached(key));
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic($"file icon resolve failed: {ex.Message}");
            // On an exception this returns the drawn fallback rather than UnknownIcon, so this
            // path never tries to load a pack resource.
            return FallbackIcon;
        }
    }

    /// <summary>
    /// Each source reports failure by returning null. Any exception that still escapes also ends in
    /// UnknownIcon, and the caller caches that.
    /// </summary>
    private static ImageSource ResolveUncached(string ext)
    {
        try
        {
            var packFileName = MapToPackIconFile(ext);
            if (packFileName is not null)
            {
                var packIcon = TryLoadPackIcon(packFileName);
                if (packIcon is not null)
                {
                    return packIcon;
                }
            }

            var shellIcon = TryLoadShellIcon(ext);
            if (shellIcon is not null)
            {
                return shellIcon;
            }
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic($"file icon resolve '{ext}' failed: {ex.Message}");
        }

        return UnknownIcon;
    }

    /// <summary>
    /// Keys are lowercase and depend on NormalizeExt. Many extensions share one image; for example,
    /// "tgz" maps to the zip image. Unmapped extensions return null and fall through to the shell
    /// icon.
    /// </summary>
    private static string? MapToPackIconFile(string ext) =>
        ext switch
        {
            "xls" or "xlsx" or "xlsm" or "xlsb" or "csv" or "ods" => "file_type_excel.png",
            "doc" or "docx" or "docm" or "rtf" or "odt" => "file_type_word.png",
            "ppt" or "pptx" or "pptm" or "odp" => "file_type_ppt.png",
            "pdf" => "file_type_pdf.png",
            "txt" or "log" or "md" or "markdown" or "ini" or "conf" or "cfg" or "json" or "xml"
                or "yml" or "yaml" or "toml" => "file_type_txt.png",
            "gif" => "file_type_gif.png",
            "jpg" or "jpeg" or "jfif" or "jpe" => "file_type_jpg.png",
            "png" or "bmp" or "webp" or "svg" or "ico" or "heic" or "heif" or "tif" or "tiff"
                => "file_type_png.png",
            "html" or "htm" or "mhtml" or "css" or "js" or "ts" or "jsx" or "tsx" or "cs" or "java"
                or "kt" or "py" or "go" or "rs" or "cpp" or "cxx" or "cc" or "c" or "h" or "hpp"
                or "php" or "rb" or "swift" or "sql" => "file_type_html.png",
            "mp4" or "mkv" or "avi" or "mov" or "wmv" or "flv" or "webm" or "m4v" or "3gp"
                or "mpeg" or "mpg" or "mpe" => "file_type_mp4.png",
            "rar" => "file_type_rar.png",
            "zip" or "7z" or "gz" or "tgz" or "tar" or "bz2" or "xz" or "cab" or "iso"
                => "file_type_zip.png",
            "apk" or "aab" or "xapk" => "file_type_apk.png",
            _ => null
        };

    private static string NormalizeExt(string fileName)
    {
        // A null name is treated as empty. Only the last extension counts: "backup.tar.gz" gives
        // ".gz".
        var ext = Path.GetExtension(fileName ?? string.Empty);
        if (string.IsNullOrWhiteSpace(ext))
        {
            return string.Empty;
        }

        // For example, ".PDF" becomes "pdf".
        return ext.TrimStart('.').ToLowerInvariant();
    }

    /// <summary>
    /// 从程序集内置资源读取图标。资源名约定：/PigeonChat;component/Images/FileTypes/*.png
    /// </summary>
    private static ImageSource? TryLoadPackIcon(string fileName)
    {
        try
        {
            var uri = new Uri($"pack://application:,,,/Images/FileTypes/{fileName}", UriKind.Absolute);
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = uri;
            // OnLoad decodes the pixels during EndInit, so a missing resource throws inside this
            // try and not later at render time.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            image.EndInit();
            if (image.CanFreeze)
            {
                // A frozen image can be used from any thread, which the shared cache needs.
                image.Freeze();
            }

            return image;
        }
        catch (Exception ex)
        {
            // 某些精简打包包可能不带这套图片资源——静默降级到 shell 图标即可。
            MobileTcpDebugLoginService.LogStatic($"file pack icon '{fileName}' missing: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// 用 SHGetFileInfo + SHGFI_USEFILEATTRIBUTES 请求「这个扩展名本来该长什么样」——
    /// 不需要文件真实存在，纯靠扩展名就能从系统缓存里拿到关联程序图标。
    /// </summary>
    private static ImageSource? TryLoadShellIcon(string ext)
    {
        IntPtr hIcon = IntPtr.Zero;
        try
        {
            // Because of the use-file-attributes flag this path need not exist; the shell looks
            // only at the extension.
            var pseudoPath = "file." + ext;
            var info = new ShFileInfo();
            var result = SHGetFileInfo(
                pszPath: pseudoPath,
                dwFileAttributes: FileAttributeNormal,
                psfi: ref info,
                cbFileInfo: (uint)Marshal.SizeOf(typeof(ShFileInfo)),
                uFlags: ShgfiIcon | ShgfiLargeIcon | ShgfiUseFileAttributes);

            // A zero return or an empty handle means there is no icon. The local hIcon is still
            // zero, so finally has nothing to release.
            if (result == IntPtr.Zero || info.hIcon == IntPtr.Zero)
            {
                return null;
            }

            // The handle is copied into the local only after the check, so finally releases
            // exactly the icon the shell returned, on success and on exception alike.
            hIcon = info.hIcon;
            var source = Imaging.CreateBitmapSourceFromHIcon(
                hIcon,
                Int32Rect.Empty,
                BitmapSizeOptions.FromWidthAndHeight(48, 48));
            if (source.CanFreeze)
            {
                source.Freeze();
            }

            return source;
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic($"file shell icon '{ext}' failed: {ex.Message}");
            return null;
        }
        finally
        {
            if (hIcon != IntPtr.Zero)
            {
                // The caller owns the icon handle returned by the shell. The bitmap has already
                // been built when this runs.
                DestroyIcon(hIcon);
            }
        }
    }

    /// <summary>
    /// 资源和 shell 都没出结果时的占位图标（绘制一个通用文件图形）——
    /// 绝不退化成 MaterialDesign 的「叉叉」占位。
    /// </summary>
    private static ImageSource CreateFallbackIcon()
    {
        var stroke = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x8A, 0x8A, 0x8A));
        stroke.Freeze();
        var pen = new Pen(stroke, 1.5);
        pen.Freeze();

        var group = new DrawingGroup();
        using (var ctx = group.Open())
        {
            // Draws a page outline from (10,4) to (36,44) with the top-right corner cut off
            // between (28,4) and (36,12).
            var figure = new PathFigure { StartPoint = new System.Windows.Point(10, 4), IsClosed = true };
            figure.Segments.Add(new LineSegment(new System.Windows.Point(28, 4), true));
            figure.Segments.Add(new LineSegment(new System.Windows.Point(36, 12), true));
            figure.Segments.Add(new LineSegment(new System.Windows.Point(36, 44), true));
            figure.Segments.Add(new LineSegment(new System.Windows.Point(10, 44), true));
            var rect = new PathGeometry();
            rect.Figures.Add(figure);
            ctx.DrawGeometry(System.Windows.Media.Brushes.Transparent, pen, rect);
            // These two lines draw the folded corner. The three lines after them draw text rows at
            // y 22, 28 and 34; the last row is shorter.
            ctx.DrawLine(pen, new System.Windows.Point(28, 4), new System.Windows.Point(28, 12));
            ctx.DrawLine(pen, new System.Windows.Point(28, 12), new System.Windows.Point(36, 12));
            ctx.DrawLine(pen, new System.Windows.Point(16, 22), new System.Windows.Point(30, 22));
            ctx.DrawLine(pen, new System.Windows.Point(16, 28), new System.Windows.Point(30, 28));
            ctx.DrawLine(pen, new System.Windows.Point(16, 34), new System.Windows.Point(26, 34));
        }
        // The brush, the pen, the drawing and the image are all frozen, so the single cached
        // instance can be shared.
        group.Freeze();
        var drawingImage = new DrawingImage(group);
        drawingImage.Freeze();
        return drawingImage;
    }

    /// <summary>
    /// Tries the bundled unknown image first and falls back to the drawn page if it returns null.
    /// The result is stored either way, so the pack load is attempted only once.
    /// </summary>
    private static ImageSource UnknownIcon =>
        _unknownIcon ??= TryLoadPackIcon("file_type_unknow.png") ?? FallbackIcon;

    private static ImageSource FallbackIcon =>
        _fallbackIcon ??= CreateFallbackIcon();

    private const uint FileAttributeNormal = 0x00000080;
    private const uint ShgfiIcon = 0x00000100;
    /// <summary>
    /// This flag is zero, so OR-ing it in changes nothing; the large icon is the shell's default
    /// size.
    /// </summary>
    private const uint ShgfiLargeIcon = 0x00000000;
    private const uint ShgfiUseFileAttributes = 0x00000010;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SHGetFileInfo(
        string pszPath,
        uint dwFileAttributes,
        ref ShFileInfo psfi,
        uint cbFileInfo,
        uint uFlags);

    /// <summary>
    /// The return value is ignored; a failed release does not affect the icon already returned.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool DestroyIcon(IntPtr hIcon);

    /// <summary>
    /// The layout must match the shell's wide-character SHFILEINFO, because Marshal.SizeOf of this
    /// struct is passed as cbFileInfo. The fixed string lengths are part of that layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ShFileInfo
    {
        public IntPtr hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string szTypeName;
    }
}
