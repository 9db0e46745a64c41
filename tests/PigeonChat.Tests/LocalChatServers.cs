using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using PigeonChat.MobileTcp;

namespace PigeonChat.Tests;

/// <summary>
/// Plays the chat server on the address app-config.json names (127.0.0.1:19919) over TLS, as the
/// login service always connects with TLS: accepts login and keep-alive, acks QoS data and records
/// every CommonData frame the client sends.
/// </summary>
internal sealed class LocalImServer : IDisposable
{
    /// <summary>
    /// A throwaway certificate for 127.0.0.1, trusted through the current user's root store. HOME
    /// is pointed into the test folder first, so that store is a temporary one.
    /// </summary>
    private static readonly X509Certificate2 Certificate = CreateTrustedCertificate();

    private readonly TcpListener _listener = new(IPAddress.Parse(MobileTcpConst.ImServerHost), MobileTcpConst.ImServerPort);
    private readonly MobileTcpFrameCodec _codec = new();
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private SslStream? _stream;

    public ConcurrentQueue<Protocal> Received { get; } = new();

    public LocalImServer()
    {
        _listener.Start();
        _ = AcceptAsync();
    }

    /// <summary>Sends a frame to the connected client as the server would relay it.</summary>
    public Task PushAsync(Protocal protocal) => WriteAsync(protocal);

    public async Task<Protocal> WaitForAsync(Func<Protocal, bool> match)
    {
        for (var i = 0; i < 200; i++)
        {
            var hit = Received.FirstOrDefault(match);
            if (hit != null)
                return hit;
            await Task.Delay(25);
        }

        throw new TimeoutException("the client sent no matching frame");
    }

    private async Task AcceptAsync()
    {
        try
        {
            while (true)
            {
                var client = await _listener.AcceptTcpClientAsync();
                var stream = new SslStream(client.GetStream());
                await stream.AuthenticateAsServerAsync(Certificate);
                _stream = stream;
                _ = ReadAsync(stream);
            }
        }
        catch (ObjectDisposedException)
        {
        }
        catch (SocketException)
        {
        }
    }

    private async Task ReadAsync(SslStream stream)
    {
        var pending = new List<byte>();
        var buffer = new byte[64 * 1024];
        try
        {
            int read;
            while ((read = await stream.ReadAsync(buffer)) > 0)
            {
                pending.AddRange(buffer.AsSpan(0, read).ToArray());
                while (_codec.TryDecode(pending.ToArray(), out var body, out var consumed))
                {
                    pending.RemoveRange(0, consumed);
                    await AnswerAsync(Protocal.FromBytes(body));
                }
            }
        }
        catch (Exception)
        {
            // The client went away.
        }
    }

    private Task AnswerAsync(Protocal protocal)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        switch (protocal.Type)
        {
            case ProtocalType.Client.Login:
                return WriteAsync(new Protocal { Type = 50, DataContent = "{\"code\":0,\"currLoginTime\":" + now + "}", Sm = now });
            case ProtocalType.Client.KeepAlive:
                return WriteAsync(new Protocal { Type = 51, Sm = now });
            case ProtocalType.Client.CommonData:
                Received.Enqueue(protocal);
                return protocal.QoS
                    ? WriteAsync(new Protocal { Type = 4, From = "0", To = protocal.From, DataContent = protocal.FingerPrint, FingerPrint = protocal.FingerPrint, Sm = now })
                    : Task.CompletedTask;
            default:
                return Task.CompletedTask;
        }
    }

    private async Task WriteAsync(Protocal protocal)
    {
        var stream = _stream ?? throw new InvalidOperationException("no client connected");
        await _writeLock.WaitAsync();
        try
        {
            await stream.WriteAsync(_codec.Encode(protocal));
        }
        finally
        {
            _writeLock.Release();
        }
    }

    public void Dispose()
    {
        _listener.Stop();
        _stream?.Dispose();
    }

    private static X509Certificate2 CreateTrustedCertificate()
    {
        var home = Path.Combine(TestEnvironment.Root, "home");
        Directory.CreateDirectory(home);
        Environment.SetEnvironmentVariable("HOME", home);

        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=" + MobileTcpConst.ImServerHost, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Parse(MobileTcpConst.ImServerHost));
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));

        using var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        root.Open(OpenFlags.ReadWrite);
        root.Add(X509CertificateLoader.LoadCertificate(created.RawData));
        return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
    }
}

/// <summary>
/// Plays the HTTP API on the root app-config.json names (http://127.0.0.1:19980/). rest_post
/// envelopes are answered by the route registered for (processorId, jobDispatchId, actionId)
/// with success=true and the route's returnValue; other paths (uploads) get 200. Every request is
/// recorded.
/// </summary>
internal sealed class LocalHttpApi : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Dictionary<(int, int, int), Func<string, JsonNode?>> _routes = new();

    public ConcurrentQueue<(string Path, string Body)> Requests { get; } = new();

    public LocalHttpApi()
    {
        _listener.Prefixes.Add("http://127.0.0.1:19980/");
        _listener.Start();
        _ = ServeAsync();
    }

    /// <summary>The handler gets the envelope's newData text and returns the returnValue.</summary>
    public LocalHttpApi Route(int processorId, int jobDispatchId, int actionId, Func<string, JsonNode?> handler)
    {
        lock (_routes)
            _routes[(processorId, jobDispatchId, actionId)] = handler;
        return this;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception)
            {
                return;
            }

            string body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                body = await reader.ReadToEndAsync();
            var path = context.Request.Url!.AbsolutePath;
            Requests.Enqueue((path, body));

            var reply = "ok";
            if (path.EndsWith("/rest_post", StringComparison.Ordinal))
            {
                var envelope = JsonNode.Parse(body)!.AsObject();
                var key = ((int)envelope["processorId"]!, (int)envelope["jobDispatchId"]!, (int)envelope["actionId"]!);
                Func<string, JsonNode?>? handler;
                lock (_routes)
                    _routes.TryGetValue(key, out handler);
                reply = new JsonObject
                {
                    ["success"] = true,
                    ["returnValue"] = handler?.Invoke((string)envelope["newData"]!)
                }.ToJsonString();
            }

            var bytes = Encoding.UTF8.GetBytes(reply);
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
