using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PigeonChat.MobileTcp;

/// <summary>
/// QoS 发送守护：QoS 包发出后保留，直到服务端对其指纹回 Received（type 4）；期间按间隔重发，
/// 重发 MaxResendCount 次仍无应答即判丢失（MessagesLost）。
/// </summary>
public sealed partial class QosSendService
{
    /// <summary>检查（及重发）间隔。</summary>
    public const int CheckIntervalMs = 5000;

    /// <summary>
    /// Resends after the first send; with 2 a packet goes out 3 times and counts as lost at the
    /// check after the last resend, about 15 s after it was put.
    /// </summary>
    public const int MaxResendCount = 2;

    private readonly Func<ImTcpClient?> _clientProvider;
    private readonly TimeSpan _checkInterval;
    private readonly int _maxResendCount;
    private readonly object _gate = new();
    // Insertion order is kept, so resends and the lost list follow the order of sending.
    private readonly Dictionary<string, Entry> _pending = new();
    private readonly List<string> _order = new();
    private CancellationTokenSource? _loopCts;

    /// <param name="clientProvider">The connection resends go through; read at each resend.</param>
    public QosSendService(Func<ImTcpClient?> clientProvider, TimeSpan checkInterval, int maxResendCount)
    {
        _clientProvider = clientProvider;
        _checkInterval = checkInterval;
        _maxResendCount = maxResendCount;
    }

    /// <summary>重发上限后仍未应答的包（每次检查一批）。</summary>
    public event Action<IReadOnlyList<Protocal>>? MessagesLost;

    /// <summary>服务端已收到：指纹与应答中的服务端时间 sm。</summary>
    public event Action<string, long>? MessageBeReceived;

    /// <summary>
    /// Keeps a sent QoS packet until its Received answer. Packets without QoS or fingerprint are
    /// not kept; putting the same fingerprint again keeps the first entry.
    /// </summary>
    public void Put(Protocal protocal)
    {
        if (!protocal.QoS || string.IsNullOrWhiteSpace(protocal.FingerPrint))
        {
            return;
        }

        lock (_gate)
        {
            if (_pending.ContainsKey(protocal.FingerPrint))
            {
                return;
            }

            _pending[protocal.FingerPrint] = new Entry(protocal, Environment.TickCount64);
            _order.Add(protocal.FingerPrint);
        }
    }

    /// <summary>
    /// Drops the packet with this fingerprint. With raiseBeReceived the MessageBeReceived event
    /// fires even when the packet was no longer kept (an answer after it was judged lost still
    /// means the server has it).
    /// </summary>
    public void Remove(string fingerPrint, bool raiseBeReceived, long sm)
    {
        lock (_gate)
        {
            if (_pending.Remove(fingerPrint))
            {
                _order.Remove(fingerPrint);
            }
        }

        if (!raiseBeReceived)
        {
            return;
        }

        try
        {
            MessageBeReceived?.Invoke(fingerPrint, sm);
        }
        catch
        {
            // A failing handler must not break the ack path.
        }
    }

    /// <summary>
    /// Starts the check loop. After a reconnect the kept packets resume (their timing starts
    /// over); otherwise they are dropped first.
    /// </summary>
    public void Startup(bool isReconnect)
    {
        CancellationTokenSource cts;
        lock (_gate)
        {
            _loopCts?.Cancel();
            if (!isReconnect)
            {
                _pending.Clear();
                _order.Clear();
            }
            else
            {
                var now = Environment.TickCount64;
                foreach (var entry in _pending.Values)
                {
                    entry.LastSentMs = now;
                }
            }

            cts = _loopCts = new CancellationTokenSource();
        }

        _ = Task.Run(() => LoopAsync(cts.Token));
    }

    /// <summary>停止检查（断线时）；已保留的包留待下次 Startup。</summary>
    public void Stop()
    {
        lock (_gate)
        {
            _loopCts?.Cancel();
            _loopCts = null;
        }
    }

    /// <summary>停止并丢弃全部待应答包（会话结束时）。</summary>
    public void StopAndClear()
    {
        lock (_gate)
        {
            _loopCts?.Cancel();
            _loopCts = null;
            _pending.Clear();
            _order.Clear();
        }
    }

    private async Task LoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(_checkInterval, cancellationToken).ConfigureAwait(false);
                await CheckOnceAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch
            {
                // The next check tries again.
            }
        }
    }

    private async Task CheckOnceAsync(CancellationToken cancellationToken)
    {
        var now = Environment.TickCount64;
        var lost = new List<Protocal>();
        var resend = new List<Entry>();
        lock (_gate)
        {
            foreach (var fp in _order.ToArray())
            {
                var entry = _pending[fp];
                // A packet sent (or resent) less than one interval ago still waits for its answer.
                if (now - entry.LastSentMs < _checkInterval.TotalMilliseconds)
                {
                    continue;
                }

                if (entry.ResendCount >= _maxResendCount)
                {
                    _pending.Remove(fp);
                    _order.Remove(fp);
                    lost.Add(entry.Protocal);
                    continue;
                }

                resend.Add(entry);
            }
        }

        foreach (var entry in resend)
        {
            var client = _clientProvider();
            if (client?.IsConnected != true)
            {
                // No link: the try is not counted, so the packet waits for the next check.
                continue;
            }

            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                await client.SendAsync(entry.Protocal, cancellationToken).ConfigureAwait(false);
                entry.ResendCount++;
                entry.LastSentMs = Environment.TickCount64;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Not counted as a try; the link's own events report the failure.
            }
        }

        if (lost.Count == 0)
        {
            return;
        }

        try
        {
            MessagesLost?.Invoke(lost);
        }
        catch
        {
        }
    }

    private sealed class Entry(Protocal protocal, long sentMs)
    {
        public Protocal Protocal { get; } = protocal;
        public long LastSentMs { get; set; } = sentMs;
        public int ResendCount { get; set; }
    }
}
