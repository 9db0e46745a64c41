using System.Collections.Concurrent;

namespace PigeonChat.MobileTcp;

/// <summary>
/// 进行中的视频/文件传输与其暂停闸门的登记表：气泡按会话键（上传为 FingerPrint，下载为 "dl:" 前缀）
/// 查询、暂停与继续。
/// </summary>
public static class VideoTransferPauseHub
{
    private static readonly ConcurrentDictionary<string, StreamPauseGate> Sessions = new(StringComparer.Ordinal);

    /// <summary>
    /// Raised with the session key whenever a session starts, ends, pauses or resumes; it may be
    /// raised on any thread.
    /// </summary>
    public static event Action<string>? SessionChanged;

    public static void Register(string sessionKey, StreamPauseGate gate)
    {
        if (string.IsNullOrWhiteSpace(sessionKey) || gate == null)
            return;

        Sessions[sessionKey] = gate;
        RaiseChanged(sessionKey);
    }

    public static void Unregister(string sessionKey)
    {
        if (string.IsNullOrWhiteSpace(sessionKey))
            return;

        if (Sessions.TryRemove(sessionKey, out _))
            RaiseChanged(sessionKey);
    }

    /// <summary>True while a transfer for the key is registered, paused or not.</summary>
    public static bool IsActive(string? sessionKey) =>
        !string.IsNullOrWhiteSpace(sessionKey) && Sessions.ContainsKey(sessionKey);

    /// <summary>False when no transfer is registered under the key or it is already paused.</summary>
    public static bool TryPause(string? sessionKey)
    {
        if (string.IsNullOrWhiteSpace(sessionKey) || !Sessions.TryGetValue(sessionKey, out var gate))
            return false;

        if (!gate.Pause())
            return false;

        RaiseChanged(sessionKey);
        return true;
    }

    /// <summary>False when no transfer is registered under the key or it is not paused.</summary>
    public static bool TryResume(string? sessionKey)
    {
        if (string.IsNullOrWhiteSpace(sessionKey) || !Sessions.TryGetValue(sessionKey, out var gate))
            return false;

        if (!gate.Resume())
            return false;

        RaiseChanged(sessionKey);
        return true;
    }

    private static void RaiseChanged(string sessionKey) => SessionChanged?.Invoke(sessionKey);
}
