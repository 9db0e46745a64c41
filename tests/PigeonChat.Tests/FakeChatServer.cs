using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using PigeonChat.MobileTcp;

namespace PigeonChat.Tests;

/// <summary>
/// Plays the chat server on MobileTcpConst.ImServerHost:ImServerPort (app-config.json), one
/// connection at a time, in length-framed JSON, over TLS when given a certificate.
/// </summary>
internal sealed class FakeChatServer : IDisposable
{
    public static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

    private readonly TcpListener _listener = new(IPAddress.Parse(MobileTcpConst.ImServerHost), MobileTcpConst.ImServerPort);
    private readonly X509Certificate2? _certificate;
    private readonly MobileTcpFrameCodec _codec = new();
    private readonly List<byte> _pending = new();
    private TcpClient? _connection;
    private Stream? _stream;

    public FakeChatServer(X509Certificate2? certificate = null)
    {
        _certificate = certificate;
        _listener.Start();
    }

    /// <summary>When set, keep-alives (type 1) are answered with type 51 and skipped by ReadAsync.</summary>
    public bool AnswerKeepAlives { get; init; }

    public int KeepAlives { get; private set; }

    public async Task AcceptAsync()
    {
        _connection?.Dispose();
        _pending.Clear();
        _connection = await _listener.AcceptTcpClientAsync().WaitAsync(Wait);
        _stream = _connection.GetStream();
        if (_certificate is not null)
        {
            var ssl = new SslStream(_stream);
            await ssl.AuthenticateAsServerAsync(_certificate).WaitAsync(Wait);
            _stream = ssl;
        }
    }

    public async Task<Protocal> ReadAsync(TimeSpan? wait = null)
    {
        var buffer = new byte[4096];
        while (true)
        {
            if (_codec.TryDecode(_pending.ToArray(), out var body, out var consumed))
            {
                _pending.RemoveRange(0, consumed);
                var protocal = Protocal.FromBytes(body);
                if (AnswerKeepAlives && protocal.Type == ProtocalType.Client.KeepAlive)
                {
                    KeepAlives++;
                    await SendAsync(new Protocal { Type = ProtocalType.Server.KeepAliveResponse, From = "0", Sm = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
                    continue;
                }

                return protocal;
            }

            var read = await _stream!.ReadAsync(buffer).AsTask().WaitAsync(wait ?? Wait);
            if (read == 0)
            {
                throw new EndOfStreamException("client closed the link");
            }

            _pending.AddRange(buffer.AsSpan(0, read).ToArray());
        }
    }

    /// <summary>True when a whole frame has arrived or is waiting on the socket.</summary>
    public bool HasFrame() => _pending.Count > 0 || _connection!.Available > 0;

    public Task SendAsync(Protocal protocal) => WriteRawAsync(_codec.Encode(protocal));

    public async Task WriteRawAsync(byte[] bytes)
    {
        await _stream!.WriteAsync(bytes);
        await _stream.FlushAsync();
    }

    public void DropConnection() => _connection!.Dispose();

    public void Dispose()
    {
        _connection?.Dispose();
        _listener.Stop();
    }

    /// <summary>
    /// The one certificate every TLS test uses: .NET reads the CurrentUser root store once per
    /// process, so a certificate added after the first handshake would not be trusted.
    /// </summary>
    public static X509Certificate2 TrustedCertificate { get; } = CreateTrustedCertificate();

    /// <summary>
    /// A self-signed certificate for the server address, trusted for this process through the
    /// CurrentUser root store (on Linux a folder under HOME, which TestEnvironment points at a
    /// temporary folder).
    /// </summary>
    private static X509Certificate2 CreateTrustedCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=" + MobileTcpConst.ImServerHost, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Parse(MobileTcpConst.ImServerHost));
        request.CertificateExtensions.Add(names.Build());
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            store.Add(X509CertificateLoader.LoadCertificate(created.RawData));
        }

        return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
    }
}

/// <summary>Collects event arguments from other threads; Take waits up to FakeChatServer.Wait.</summary>
internal sealed class BlockingQueue<T>
{
    private readonly BlockingCollection<T> _items = new();
    public int Count => _items.Count;
    public void Add(T item) => _items.Add(item);
    public T Take() => _items.TryTake(out var item, FakeChatServer.Wait) ? item : throw new TimeoutException("no event");
}
