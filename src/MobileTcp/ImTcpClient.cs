using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace PigeonChat.MobileTcp;

/// <summary>
/// IM 长连接：一条 TCP（可选 TLS）连接，收发 MobileTcpFrameCodec 帧，每帧一个 Protocal JSON。
/// Events are raised on the read loop's thread.
/// </summary>
public sealed class ImTcpClient
{
    private readonly MobileTcpOptions _options;
    private readonly MobileTcpFrameCodec _codec;
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private readonly object _stateLock = new();

    private TcpClient? _tcp;
    private Stream? _stream;
    private CancellationTokenSource? _readCts;
    // Set once per connection; whoever clears it first (Disconnect or the read loop) raises
    // Disconnected, so the event fires at most once per established connection.
    private bool _linkUp;

    /// <summary>null 时使用 MobileTcpOptions 默认值（服务器地址取自 MobileTcpConst）。</summary>
    public ImTcpClient(MobileTcpOptions? options)
    {
        _options = options ?? new MobileTcpOptions();
        _codec = new MobileTcpFrameCodec(_options.MaxFrameBodyLength);
    }

    public event Action<Protocal>? ProtocalReceived;
    public event Action<Exception>? ConnectionFailed;
    public event Action? Disconnected;

    public bool IsConnected
    {
        get
        {
            lock (_stateLock)
            {
                return _linkUp && _tcp?.Connected == true;
            }
        }
    }

    /// <summary>
    /// Connects within ConnectTimeout and starts reading. A failure raises ConnectionFailed and
    /// rethrows; the client can be connected again after that or after Disconnect.
    /// </summary>
    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        Disconnect();

        var tcp = new TcpClient { NoDelay = true };
        try
        {
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(_options.ConnectTimeout);
            try
            {
                await tcp.ConnectAsync(_options.Host, _options.Port, timeoutCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                throw new TimeoutException($"mobiletcp connect to {_options.Host}:{_options.Port} timed out.");
            }

            Stream stream = tcp.GetStream();
            if (_options.UseSsl)
            {
                var ssl = new SslStream(
                    stream,
                    leaveInnerStreamOpen: false,
                    (_, _, _, errors) => errors == SslPolicyErrors.None || _options.AllowUntrustedServerCertificate);
                await ssl.AuthenticateAsClientAsync(_options.Host).WaitAsync(cancellationToken).ConfigureAwait(false);
                stream = ssl;
            }

            var readCts = new CancellationTokenSource();
            lock (_stateLock)
            {
                _tcp = tcp;
                _stream = stream;
                _readCts = readCts;
                _linkUp = true;
            }

            _ = Task.Run(() => ReadLoopAsync(tcp, stream, readCts.Token));
        }
        catch (Exception ex)
        {
            tcp.Dispose();
            RaiseConnectionFailed(ex);
            throw;
        }
    }

    public Task SendLoginAsync(LoginInfo loginInfo, CancellationToken cancellationToken = default)
    {
        return SendAsync(ProtocalFactory.CreateLogin(loginInfo), cancellationToken);
    }

    public Task SendKeepAliveAsync(string userId, int terminalType, CancellationToken cancellationToken = default)
    {
        return SendAsync(ProtocalFactory.CreateKeepAlive(userId, terminalType), cancellationToken);
    }

    /// <summary>
    /// Writes one frame. Throws when not connected, or MobileTcpFrameTooLargeException when the
    /// body is over the frame limit (nothing is written then).
    /// </summary>
    public async Task SendAsync(Protocal protocal, CancellationToken cancellationToken = default)
    {
        var frame = _codec.Encode(protocal);
        Stream? stream;
        lock (_stateLock)
        {
            stream = _linkUp ? _stream : null;
        }

        if (stream is null)
        {
            throw new InvalidOperationException("mobiletcp is not connected.");
        }

        await _writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await stream.WriteAsync(frame, cancellationToken).ConfigureAwait(false);
            await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Closes the link. Raises Disconnected when a connection was up, so a caller that keeps its
    /// handlers attached hears about it; calling it again does nothing.
    /// </summary>
    public void Disconnect()
    {
        if (CloseLink())
        {
            RaiseDisconnected();
        }
    }

    private bool CloseLink()
    {
        TcpClient? tcp;
        Stream? stream;
        CancellationTokenSource? readCts;
        bool wasUp;
        lock (_stateLock)
        {
            tcp = _tcp;
            stream = _stream;
            readCts = _readCts;
            wasUp = _linkUp;
            _tcp = null;
            _stream = null;
            _readCts = null;
            _linkUp = false;
        }

        try
        {
            readCts?.Cancel();
        }
        catch
        {
        }

        try
        {
            stream?.Dispose();
        }
        catch
        {
        }

        try
        {
            tcp?.Dispose();
        }
        catch
        {
        }

        return wasUp;
    }

    private async Task ReadLoopAsync(TcpClient tcp, Stream stream, CancellationToken cancellationToken)
    {
        var buffer = new byte[64 * 1024];
        var pending = new MemoryStream();
        Exception? error = null;
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var read = await stream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
                if (read == 0)
                {
                    break;
                }

                pending.Write(buffer, 0, read);
                DispatchFrames(pending);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            error = ex;
        }

        // Only the loop of the current connection may close it; a loop whose link was already
        // closed by Disconnect (or replaced by a new ConnectAsync) ends quietly.
        bool current;
        lock (_stateLock)
        {
            current = ReferenceEquals(_tcp, tcp);
        }

        if (!current || !CloseLink())
        {
            return;
        }

        if (error is not null)
        {
            RaiseConnectionFailed(error);
        }

        RaiseDisconnected();
    }

    /// <summary>
    /// Hands every complete frame in pending to ProtocalReceived and keeps the partial rest.
    /// A bad length throws (the stream cannot be resynchronised); a body that is not a packet is
    /// skipped, as its frame boundary is still known.
    /// </summary>
    private void DispatchFrames(MemoryStream pending)
    {
        var data = pending.GetBuffer().AsSpan(0, (int)pending.Length);
        var offset = 0;
        while (_codec.TryDecode(data[offset..], out var body, out var consumed))
        {
            offset += consumed;
            Protocal? protocal;
            try
            {
                protocal = Protocal.FromBytes(body);
            }
            catch (JsonException)
            {
                continue;
            }

            try
            {
                ProtocalReceived?.Invoke(protocal);
            }
            catch
            {
                // A failing handler must not end the connection.
            }
        }

        if (offset == 0)
        {
            return;
        }

        var rest = data[offset..].ToArray();
        pending.SetLength(0);
        pending.Write(rest, 0, rest.Length);
    }

    private void RaiseConnectionFailed(Exception ex)
    {
        try
        {
            ConnectionFailed?.Invoke(ex);
        }
        catch
        {
        }
    }

    private void RaiseDisconnected()
    {
        try
        {
            Disconnected?.Invoke();
        }
        catch
        {
        }
    }
}
