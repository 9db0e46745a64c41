namespace PigeonChat.MobileTcp;

/// <summary>
/// 上传/下载流的暂停闸门：暂停时读写循环在 <see cref="WaitIfPausedAsync"/> 处等待，继续后放行。
/// </summary>
public sealed class StreamPauseGate
{
    private readonly object _sync = new();

    /// <summary>
    /// Null while running. A pause creates a fresh source that Resume completes, so every waiter
    /// of one pause is released together.
    /// </summary>
    private TaskCompletionSource<bool>? _resume;

    public bool IsPaused
    {
        get
        {
            lock (_sync)
            {
                return _resume != null;
            }
        }
    }

    /// <summary>Returns false when the gate was already paused.</summary>
    public bool Pause()
    {
        lock (_sync)
        {
            if (_resume != null)
                return false;

            _resume = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            return true;
        }
    }

    /// <summary>Returns false when the gate was not paused.</summary>
    public bool Resume()
    {
        TaskCompletionSource<bool>? resume;
        lock (_sync)
        {
            resume = _resume;
            _resume = null;
        }

        resume?.TrySetResult(true);
        return resume != null;
    }

    /// <summary>
    /// Completes at once while running; while paused it waits for Resume, and a cancelled token
    /// ends the wait with OperationCanceledException.
    /// </summary>
    public Task WaitIfPausedAsync(CancellationToken cancellationToken = default)
    {
        Task wait;
        lock (_sync)
        {
            if (_resume == null)
                return Task.CompletedTask;

            wait = _resume.Task;
        }

        return wait.WaitAsync(cancellationToken);
    }
}
