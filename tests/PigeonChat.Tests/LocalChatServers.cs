using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using PigeonChat.LocalDb;
using PigeonChat.MobileTcp;

namespace PigeonChat.Tests;

/// <summary>
/// Keeps a <see cref="FakeChatServer"/> (TLS, trusted test certificate) answering on its own:
/// login succeeds, keep-alives and QoS data are answered, and every CommonData frame the client
/// sends is recorded. A dropped link is accepted again.
/// </summary>
internal sealed class LocalImServer : IDisposable
{
    private readonly FakeChatServer _server = new(FakeChatServer.TrustedCertificate);
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private volatile bool _stopped;

    public ConcurrentQueue<Protocal> Received { get; } = new();

    public LocalImServer() => _ = ServeAsync();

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

    /// <summary>Connects, logs in and waits until the post-login sync has finished.</summary>
    public static async Task LogInAsync(string uid)
    {
        MobileTcpDebugLoginService.Instance.ResetForAuthenticatedSession();
        await MobileTcpDebugLoginService.Instance.StartAsync();
        // A new account runs the first bootstrap, whose last step marks the checkpoint completed.
        for (var i = 0; i < 400; i++)
        {
            if (MobileTcpDebugLoginService.Instance.IsLoggedIn && LoginInitCheckpoint.HasCompletedInit(uid))
                return;

            await Task.Delay(25);
        }

        throw new TimeoutException("login or post-login sync did not finish");
    }

    private async Task ServeAsync()
    {
        while (!_stopped)
        {
            try
            {
                await _server.AcceptAsync();
                while (!_stopped)
                    await AnswerAsync(await _server.ReadAsync(TimeSpan.FromMinutes(5)));
            }
            catch (Exception)
            {
                // No client yet, or the link dropped: wait for the next connection.
            }
        }
    }

    private Task AnswerAsync(Protocal protocal)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        switch (protocal.Type)
        {
            case ProtocalType.Client.Login:
                return WriteAsync(new Protocal { Type = ProtocalType.Server.LoginResponse, DataContent = "{\"code\":0,\"currLoginTime\":" + now + "}", Sm = now });
            case ProtocalType.Client.KeepAlive:
                return WriteAsync(new Protocal { Type = ProtocalType.Server.KeepAliveResponse, Sm = now });
            case ProtocalType.Client.CommonData:
                Received.Enqueue(protocal);
                return protocal.QoS
                    ? WriteAsync(new Protocal { Type = ProtocalType.Client.Received, From = "0", To = protocal.From, DataContent = protocal.FingerPrint, FingerPrint = protocal.FingerPrint, Sm = now })
                    : Task.CompletedTask;
            default:
                return Task.CompletedTask;
        }
    }

    private async Task WriteAsync(Protocal protocal)
    {
        await _writeLock.WaitAsync();
        try
        {
            await _server.SendAsync(protocal);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    public void Dispose()
    {
        _stopped = true;
        _server.Dispose();
    }
}

/// <summary>
/// Plays the HTTP API on the root app-config.json names (http://127.0.0.1:19980/). rest_post
/// envelopes are answered by the route registered for (processorId, jobDispatchId, actionId)
/// with success=true and the route's returnValue; other paths (uploads) get 200. Every request is
/// recorded with its headers.
/// </summary>
internal sealed class LocalHttpApi : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Dictionary<(int, int, int), Func<string, JsonNode?>> _routes = new();

    public ConcurrentQueue<(string Path, string Body, NameValueCollection Headers)> Requests { get; } = new();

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
            Requests.Enqueue((path, body, context.Request.Headers));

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
