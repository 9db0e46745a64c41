/*
 * Holds the resource key strings for the theme brushes and two helpers that look them up from
 * code.
 */
using System.Windows;
using System.Windows.Media;
using Brushes = System.Windows.Media.Brushes;

namespace PigeonChat.Themes;

/// <summary>
/// 微信主题画刷 key：XAML 用 DynamicResource，代码用 SetResourceReference 绑定。
/// 主题切换时通过 MergedDictionaries 替换浅色/深色调色板自动刷新。
/// </summary>
public static class ThemeBrushes
{
    // 主窗口
    public const string Surface = "WeChat.SurfaceBrush";
    public const string ChatPanel = "WeChat.ChatPanelBrush";
    public const string ChatBackground = "WeChat.ChatBackgroundBrush";
    public const string TextPrimary = "WeChat.TextPrimaryBrush";
    public const string TextSecondary = "WeChat.TextSecondaryBrush";
    public const string Accent = "WeChat.AccentBrush";
    public const string Border = "WeChat.BorderBrush";
    public const string Divider = "WeChat.DividerBrush";
    public const string BubbleReceive = "WeChat.BubbleReceiveBrush";
    public const string BubbleReceiveText = "WeChat.BubbleReceiveTextBrush";
    public const string BubbleSend = "WeChat.BubbleSendBrush";
    public const string BubbleSendText = "WeChat.BubbleSendTextBrush";
    public const string SecondaryButton = "WeChat.SecondaryButtonBrush";
    public const string SecondaryButtonHover = "WeChat.SecondaryButtonHoverBrush";
    public const string MutedIcon = "WeChat.MutedIconBrush";
    public const string FaceReplySelf = "WeChat.FaceReplySelfBrush";
    public const string FaceReplyNormal = "WeChat.FaceReplyNormalBrush";
    public const string Danger = "WeChat.DangerBrush";

    /// <summary>
    /// Returns a one-time snapshot: the fallback, then Transparent, is used when there is no
    /// Application, the key is missing, or the resource is not a Brush; the result does not follow
    /// later theme swaps.
    /// </summary>
    public static Brush Resolve(string key, Brush? fallback = null)
    {
        return Application.Current?.TryFindResource(key) as Brush ?? fallback ?? Brushes.Transparent;
    }

    /// <summary>
    /// Unlike Resolve, this sets a live reference, so the property picks up the new brush when the
    /// color dictionary is replaced.
    /// </summary>
    public static void Set(FrameworkElement element, DependencyProperty property, string resourceKey)
    {
        element.SetResourceReference(property, resourceKey);
    }
}
