/*
 * Estimates server time from the last timestamp the server reported, advanced by local elapsed
 * time. Note records a server/local pair, NowMs reads it and Reset clears it. The lock keeps both
 * fields changing together, so a reader never sees half an update.
 */
namespace PigeonChat.MobileTcp;

public static class ServerClock
{
    private static readonly object Gate = new();
    private static long _serverMs;
    private static long _localMsAtNote;

    public static void Note(long serverMs)
    {
        if (serverMs <= 0)
        {
            return;
        }

        var localNow = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        lock (Gate)
        {
            _serverMs = serverMs;
            _localMsAtNote = localNow;
        }
    }

    public static long NowMs()
    {
        var localNow = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        lock (Gate)
        {
            if (_serverMs <= 0 || _localMsAtNote <= 0)
            {
                return localNow;
            }

            // Suppose Note(1000000) ran at local 999000; a NowMs call at local 999300 returns
            // 1000300. A local clock that moved backward adds 0. Before any Note, or after Reset,
            // plain local UTC time is returned.
            var elapsed = localNow - _localMsAtNote;
            if (elapsed < 0)
            {
                elapsed = 0;
            }

            return _serverMs + elapsed;
        }
    }

    public static void Reset()
    {
        lock (Gate)
        {
            _serverMs = 0;
            _localMsAtNote = 0;
        }
    }
}
