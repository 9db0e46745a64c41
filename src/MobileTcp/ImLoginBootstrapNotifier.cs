/*
 * Broadcasts the top-bar loading state for the post-login session and sync stage through one
 * static event. Show and Hide each build a new snapshot and hand it to Report. Report logs handler
 * exceptions instead of passing them back to the caller.
 */
using System;

namespace PigeonChat.MobileTcp;

/// <summary>
/// 登录后会话/同步阶段的全局进度提示（顶栏 Loading）。
/// </summary>
public sealed class ImLoginBootstrapProgress
{
    public bool IsVisible { get; init; }

    public string Message { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to true with Percent null, so the Hide snapshot carries these defaults.
    /// </summary>
    public bool IsIndeterminate { get; init; } = true;

    public double? Percent { get; init; }
}

public static class ImLoginBootstrapNotifier
{
    public static event Action<ImLoginBootstrapProgress>? ProgressChanged;

    public static void Show(string message, bool indeterminate = true, double? percent = null)
    {
        Report(new ImLoginBootstrapProgress
        {
            IsVisible = true,
            Message = message,
            IsIndeterminate = indeterminate,
            Percent = percent
        });
    }

    public static void Hide()
    {
        Report(new ImLoginBootstrapProgress { IsVisible = false });
    }

    public static void Reset()
    {
        Hide();
    }

    private static void Report(ImLoginBootstrapProgress progress)
    {
        try
        {
            // If one subscriber throws, the subscribers after it in the invocation list are not
            // called for this report.
            ProgressChanged?.Invoke(progress);
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic($"login bootstrap progress handler error: {ex.Message}");
        }
    }
}
