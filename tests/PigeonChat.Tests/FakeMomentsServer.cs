/*
 * Serves two local HTTP ports from one HttpListener so tests can check what the client posts.
 * rest_post envelopes are parsed, recorded in Requests with their newData decoded, and answered
 * with whatever the handler returns for the action id. MsgImageUploader multipart forms are split
 * by hand, and their image bytes are kept in Uploads under the posted file name. A background loop
 * takes one request at a time and always writes a JSON-typed reply, so a failing handler shows up
 * as a status code. Dispose stops the listener, which ends the loop.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using PigeonChat.Infrastructure;

namespace PigeonChat.Tests;

/// <summary>
/// Plays the moments server (rest_post envelopes on 19981) and the file server's image uploader
/// (19980). The handler answers the business object for an action, or null for a 500 reply.
/// </summary>
internal sealed class FakeMomentsServer : IDisposable
{
    private readonly HttpListener _listener = new();
    /// <summary>
    /// Receives the envelope's actionId (or -1 when it has none) and the parsed newData; returning
    /// null turns the reply into a bare 500.
    /// </summary>
    private readonly Func<int, JsonObject, JsonObject?> _handler;
    private readonly Task _loop;

    public FakeMomentsServer(Func<int, JsonObject, JsonObject?> handler)
    {
        _handler = handler;
        _listener.Prefixes.Add("http://127.0.0.1:19981/");
        _listener.Prefixes.Add("http://127.0.0.1:19980/");
        _listener.Start();
        // The loop starts only after Start, because it exits as soon as IsListening reads false.
        _loop = Task.Run(LoopAsync);
    }

    /// <summary>
    /// Additions happen under a lock on this list because the loop runs on a pool thread while
    /// tests read it.
    /// </summary>
    public List<(JsonObject Envelope, JsonObject NewData)> Requests { get; } = new();

    /// <summary>
    /// Keyed by the form's file_name field, so a second upload with the same name replaces the
    /// first.
    /// </summary>
    public Dictionary<string, byte[]> Uploads { get; } = new();

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try
            {
                ctx = await _listener.GetContextAsync();
            }
            catch
            {
                // GetContextAsync throws once Dispose stops the listener, and that is the loop's
                // only way out.
                return;
            }

            // If HandleAsync throws, the reply keeps this 500 and carries the exception text as
            // its body.
            var status = 500;
            var body = string.Empty;
            try
            {
                (status, body) = await HandleAsync(ctx.Request);
            }
            catch (Exception ex)
            {
                body = ex.Message;
            }

            var bytes = Encoding.UTF8.GetBytes(body);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        }
    }

    private async Task<(int, string)> HandleAsync(HttpListenerRequest request)
    {
        if (request.Url!.AbsolutePath == "/MsgImageUploader")
        {
            var form = ReadMultipart(request);
            // The bytes are recorded before the Authorization check, so a 401 reply still leaves
            // them in Uploads.
            Uploads[Encoding.UTF8.GetString(form["file_name"])] = form["image1"];
            return string.IsNullOrEmpty(request.Headers["Authorization"]) ? (401, "{}") : (200, "{}");
        }

        if (request.Url.AbsolutePath != "/rest_post")
            return (404, string.Empty);

        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        var envelope = JsonNode.Parse(await reader.ReadToEndAsync())!.AsObject();
        // newData travels as a JSON string inside the envelope, so it is parsed a second time.
        var newData = JsonNode.Parse(envelope.GetString("newData"))!.AsObject();
        lock (Requests)
            Requests.Add((envelope, newData));
        var biz = _handler(envelope.GetIntOrNull("actionId") ?? -1, newData);
        if (biz == null)
            return (500, string.Empty);
        // returnValue travels as a JSON string, as the server sends it.
        return (200, new JsonObject { ["success"] = true, ["returnValue"] = biz.ToJsonString() }.ToJsonString());
    }

    private static Dictionary<string, byte[]> ReadMultipart(HttpListenerRequest request)
    {
        // Latin-1 maps bytes to chars one to one, so file bytes survive the split.
        var boundary = "--" + request.ContentType!.Split("boundary=")[1].Trim('"');
        using var ms = new MemoryStream();
        request.InputStream.CopyTo(ms);
        var parts = new Dictionary<string, byte[]>();
        foreach (var part in Encoding.Latin1.GetString(ms.ToArray()).Split(boundary))
        {
            var split = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            var name = System.Text.RegularExpressions.Regex.Match(part, "name=\"?([^\";\r\n]+)");
            if (split < 0 || !name.Success)
                continue;
            // The body starts after the four-character blank line and drops the two-character line
            // break before the next boundary; a part "H\r\n\r\nabc\r\n" keeps "abc".
            parts[name.Groups[1].Value] = Encoding.Latin1.GetBytes(part[(split + 4)..^2]);
        }

        return parts;
    }

    public void Dispose()
    {
        _listener.Stop();
        _listener.Close();
        // Waits up to five seconds for the loop to notice the stopped listener, and swallows any
        // fault from it.
        try { _loop.Wait(TimeSpan.FromSeconds(5)); } catch { /* ignore */ }
    }
}
