using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using PigeonChat.Infrastructure;
using PigeonChat.LocalDb;
using PigeonChat.Localization;
using PigeonChat.MobileTcp;
using PigeonChat.MobileTcp.Models;
using Xunit;

namespace PigeonChat.Tests;

/// <summary>
/// Moments against the moments HTTP server of app-config.json (127.0.0.1:19981) and, for image
/// uploads with S3 off, the file server (127.0.0.1:19980), both played by FakeMomentsServer.
/// </summary>
[Collection("LocalServers")]
public class MomentsTests
{
    private const string Uid = "1001";
    private const string Token = "tok-moments";

    public MomentsTests()
    {
        MobileTcpAppConfig.EnsureLoaded();
        MobileTcpDebugLoginSettings.ApplyAuthenticatedSession(Token, new JsonObject { ["user_uid"] = Uid });
    }

    private static JsonObject Post(long id, string content, JsonArray? media = null, JsonArray? likes = null,
        JsonArray? comments = null) => new()
    {
        ["post_id"] = id,
        ["author_uid"] = 2002,
        ["author_nickname"] = "Bob",
        ["content"] = content,
        ["published_at"] = 1_700_000_000,
        ["media"] = media ?? new JsonArray(),
        ["likes"] = likes ?? new JsonArray(),
        ["comments"] = comments ?? new JsonArray(),
        ["liked"] = false
    };

    [Fact]
    public async Task TimelineFirstPage_IsParsedIntoPosts_AndTheCachedPageLoadsBack()
    {
        using var server = new FakeMomentsServer((action, data) => action == ImMomentsConst.ActionTimeline
            ? new JsonObject
            {
                ["code"] = 0,
                ["posts"] = new JsonArray(
                    Post(12, "hello",
                        new JsonArray(new JsonObject { ["media_type"] = 1, ["object_key"] = "a/b.jpg", ["width"] = 640, ["height"] = 480 }),
                        new JsonArray(new JsonObject { ["uid"] = 3003, ["nickname"] = "Carol" }, new JsonObject { ["uid"] = 4004 }),
                        new JsonArray(new JsonObject { ["comment_id"] = 7, ["from_uid"] = 3003, ["from_nickname"] = "Carol", ["content"] = "nice" },
                            new JsonObject { ["comment_id"] = 8, ["from_uid"] = 3003, ["content"] = "no nickname" })),
                    Post(9, "clip", new JsonArray(
                        new JsonObject { ["media_type"] = 1, ["object_key"] = "x.jpg" },
                        new JsonObject { ["media_type"] = 2, ["object_key"] = "v.mp4", ["cover_url"] = "v.jpg", ["width"] = 720, ["height"] = 1280 })),
                    new JsonObject { ["content"] = "no id" })
            }
            : null);

        var page = await ImMomentsService.LoadTimelineAsync(Uid, null, Token);

        Assert.True(page.Success);
        var request = server.Requests.Single();
        Assert.Equal(1009, request.Envelope.GetIntOrNull("processorId"));
        Assert.Equal(Token, request.Envelope.GetString("token"));
        Assert.False(request.NewData.ContainsKey("cursor_post_id"));
        Assert.Equal(new[] { "12", "9" }, page.Posts.Select(p => p.Id));
        var first = page.Posts[0];
        var s3 = MobileTcpConst.S3ServerUrl.TrimEnd('/');
        Assert.Equal(new[] { s3 + "/MomentsPicture/a/b.jpg" }, first.ImagePaths);
        Assert.Equal((640, 480), (first.ImageWidth, first.ImageHeight));
        Assert.Equal(1_700_000_000_000, first.CreateTimeMs);
        // A like without a nickname stays in Likes; its name comes from the friend-remark pass.
        Assert.Equal("Carol", first.LikeNames[0]);
        Assert.Equal(2, first.Likes.Count);
        Assert.Equal("nice", first.Comments.Single().Text);
        // The first video ends the scan: the image before it is dropped.
        var video = page.Posts[1];
        Assert.True(video.HasVideo);
        Assert.False(video.HasImages);
        Assert.Equal(s3 + "/MomentsVideo/v.mp4", video.VideoPath);
        Assert.Equal(s3 + "/MomentsVideo/v.jpg", video.VideoCoverUrl);
        // No cursor from the server: the last post's id is the next cursor.
        Assert.Equal(9, page.NextCursorPostId);

        // The cache is DPAPI-protected on Windows; a cache of the older plain form is read here,
        // which the loader takes over and removes.
        var dir = Path.Combine(AndroidDbPaths.GetAppDataDirectory(), "moments_timeline_cache");
        Directory.CreateDirectory(dir);
        var legacy = Path.Combine(dir, "timeline_first_" + AndroidDbPaths.ShortHash(Uid) + ".json");
        File.WriteAllText(legacy, AppJson.Serialize(new JsonObject
        {
            ["items"] = JsonNode.Parse(AppJson.Serialize(page.Posts)),
            ["next_cursor_post_id"] = page.NextCursorPostId
        }));

        var cached = MomentsTimelineFirstPageCache.Load(Uid);

        Assert.NotNull(cached);
        Assert.Equal(9, cached!.NextCursorPostId);
        Assert.Equal(AppJson.Serialize(page.Posts), AppJson.Serialize(cached.Items));
        Assert.True(cached.Items[1].HasVideo);
        Assert.False(File.Exists(legacy));
    }

    [Fact]
    public async Task LikeAndComment_ChangeThePost()
    {
        using var server = new FakeMomentsServer((action, data) => action switch
        {
            ImMomentsConst.ActionLike => new JsonObject { ["code"] = "0", ["liked"] = "1" },
            ImMomentsConst.ActionComment => new JsonObject
            {
                ["code"] = 0,
                ["comment"] = new JsonObject
                {
                    ["comment_id"] = 55,
                    ["from_uid"] = int.Parse(Uid),
                    ["from_nickname"] = "Me",
                    ["to_nickname"] = "Carol",
                    ["content"] = data.GetString("content")
                }
            },
            _ => null
        });
        var post = ImMomentsParser.ParsePostObject(Post(12, "hello"))!;

        var like = await ImMomentsService.LikeAsync(Uid, 12, Token);
        Assert.True(like.Success);
        Assert.True(like.Liked);
        ImMomentsService.ApplyLikedState(post, like.Liked!.Value, "Me", Uid);
        Assert.True(post.Liked);
        Assert.Equal(new[] { "Me" }, post.LikeNames);
        Assert.Equal(Uid, post.Likes.Single().Uid);

        var comment = await ImMomentsService.CommentAsync(Uid, 12, "  reply text ", "7", "3003", Token);
        Assert.True(comment.Success);
        post.Comments.Add(comment.Comment!);
        Assert.Equal("reply text", post.Comments.Single().Text);
        Assert.Equal("Carol", post.Comments.Single().ReplyTo);

        var sent = server.Requests.Last().NewData;
        Assert.Equal(ImMomentsConst.ActionComment, server.Requests.Last().Envelope.GetIntOrNull("actionId"));
        Assert.Equal(12, sent.GetLongOrNull("post_id"));
        Assert.Equal(7, sent.GetLongOrNull("parent_comment_id"));
        Assert.Equal(3003, sent.GetIntOrNull("to_uid"));
        Assert.Equal(12, server.Requests[0].NewData.GetLongOrNull("post_id"));

        // Unliking takes the own like out again.
        ImMomentsService.ApplyLikedState(post, false, "Me", Uid);
        Assert.False(post.Liked);
        Assert.Empty(post.LikeNames);
        Assert.Empty(post.Likes);
    }

    [Fact]
    public async Task PostWithImage_IsPublishedAfterItsUpload()
    {
        var image = Path.Combine(TestEnvironment.Root, "moment-" + Guid.NewGuid().ToString("N") + ".png");
        File.WriteAllBytes(image, Encoding.UTF8.GetBytes("not really a png"));
        FakeMomentsServer? serverRef = null;
        using var server = new FakeMomentsServer((action, data) =>
        {
            if (action != ImMomentsConst.ActionPublish)
                return null;
            var key = data["media"]![0]!.GetString("object_key");
            // The server only accepts media that reached it before the publish request.
            if (!serverRef!.Uploads.ContainsKey(key))
                return new JsonObject { ["code"] = 1, ["message"] = "media missing" };
            return new JsonObject
            {
                ["code"] = 0,
                ["post_id"] = 77,
                ["post"] = new JsonObject
                {
                    ["post_id"] = 77,
                    ["author_uid"] = int.Parse(Uid),
                    ["content"] = data.GetString("content"),
                    ["media"] = new JsonArray(new JsonObject { ["media_type"] = 1, ["object_key"] = key })
                }
            };
        });
        serverRef = server;
        var percents = new List<float>();

        var media = await ImMomentsMediaService.UploadImagesAsync(Uid, new[] { image }, new SyncProgress(percents.Add));
        var result = await ImMomentsService.PublishAsync(Uid, "m1", " first post ", media, token: Token);

        var key = media.Single().ObjectKey;
        Assert.StartsWith("MomentsPicture/" + Uid + "/", key);
        Assert.EndsWith(".png", key);
        Assert.Equal(File.ReadAllBytes(image), server.Uploads[key]);
        Assert.Equal(100f, percents.Last());
        Assert.True(result.Success, result.Message);
        Assert.Equal("77", result.PostId);
        Assert.Equal(MobileTcpConst.S3ServerUrl.TrimEnd('/') + "/" + key, result.PublishedPost!.ImagePaths.Single());
        var sent = server.Requests.Single().NewData;
        Assert.Equal("first post", sent.GetString("content"));
        Assert.Equal("pc-" + Uid + "-m1", sent.GetString("client_request_id"));
    }

    [Fact]
    public async Task Notifications_LoadWithTheirUnreadCount_AndAreMarkedRead()
    {
        using var server = new FakeMomentsServer((action, data) => action switch
        {
            ImMomentsConst.ActionInteractionNotifications => new JsonObject
            {
                ["code"] = 0,
                ["unread_count"] = 3,
                ["next_cursor_notification_id"] = 0,
                ["notifications"] = new JsonArray(
                    new JsonObject
                    {
                        ["notification_id"] = 31, ["notification_type"] = 2, ["status"] = 1, ["sender_uid"] = 3003,
                        ["sender_nickname"] = "Carol", ["post_id"] = 12, ["payload"] = new JsonObject { ["content"] = "nice" },
                        ["media"] = new JsonArray(new JsonObject { ["media_type"] = 1, ["thumb_url"] = "http://127.0.0.1:19981/t.jpg" })
                    },
                    new JsonObject { ["notification_type"] = 1 })
            },
            ImMomentsConst.ActionMarkNotificationsRead => new JsonObject { ["code"] = 0 },
            _ => null
        });

        var page = await ImMomentsService.LoadNotificationsAsync(Uid, null, Token, limit: 500);
        var read = await ImMomentsService.MarkNotificationsReadAsync(Uid, 31, Token);

        Assert.True(page.Success);
        Assert.Equal(3, page.UnreadCount);
        Assert.Null(page.NextCursorNotificationId);
        var row = page.Notifications.Single();
        Assert.Equal(("31", "Carol", "12", "nice"), (row.NotificationId, row.SenderNickname, row.PostId, row.PayloadContent));
        Assert.Equal("http://127.0.0.1:19981/t.jpg", row.PostThumbUrl);
        Assert.Equal(100, server.Requests[0].NewData.GetIntOrNull("limit"));
        Assert.True(read.Success);
        Assert.Equal(31, server.Requests[1].NewData.GetLongOrNull("max_notification_id"));
    }

    [Fact]
    public async Task FailedCalls_CarryTheReason_AndNoLoginSendsNothing()
    {
        using var server = new FakeMomentsServer((action, data) => action switch
        {
            ImMomentsConst.ActionTimeline => new JsonObject { ["code"] = 5, ["message"] = "busy" },
            ImMomentsConst.ActionLike => new JsonObject { ["code"] = 0, ["success"] = false },
            _ => null
        });

        var refused = await ImMomentsService.LoadTimelineAsync(Uid, 40, Token);
        var like = await ImMomentsService.LikeAsync(Uid, 12, Token);
        var unhandled = await ImMomentsService.LoadNotificationsAsync(Uid, null, Token);
        var notLoggedIn = await ImMomentsService.LoadTimelineAsync(Uid, null, " ");

        Assert.False(refused.Success);
        Assert.Equal("busy", refused.Message);
        Assert.Equal(40, server.Requests[0].NewData.GetLongOrNull("cursor_post_id"));
        Assert.False(like.Success);
        Assert.Equal(L10n.S("Common_OperationFailed"), like.Message);
        Assert.False(unhandled.Success);
        Assert.Equal(L10n.S("Common_NetworkError"), unhandled.Message);
        Assert.Equal(L10n.S("Common_NotLoggedIn"), notLoggedIn.Message);
        Assert.Equal(3, server.Requests.Count);
    }

    /// <summary>Reports on the caller's thread, unlike Progress&lt;T&gt;.</summary>
    private sealed class SyncProgress(Action<float> report) : IProgress<float>
    {
        public void Report(float value) => report(value);
    }
}

/// <summary>
/// Plays the moments server (rest_post envelopes on 19981) and the file server's image uploader
/// (19980). The handler answers the business object for an action, or null for a 500 reply.
/// </summary>
internal sealed class FakeMomentsServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Func<int, JsonObject, JsonObject?> _handler;
    private readonly Task _loop;

    public FakeMomentsServer(Func<int, JsonObject, JsonObject?> handler)
    {
        _handler = handler;
        _listener.Prefixes.Add("http://127.0.0.1:19981/");
        _listener.Prefixes.Add("http://127.0.0.1:19980/");
        _listener.Start();
        _loop = Task.Run(LoopAsync);
    }

    public List<(JsonObject Envelope, JsonObject NewData)> Requests { get; } = new();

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
                return;
            }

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
            Uploads[Encoding.UTF8.GetString(form["file_name"])] = form["image1"];
            return string.IsNullOrEmpty(request.Headers["Authorization"]) ? (401, "{}") : (200, "{}");
        }

        if (request.Url.AbsolutePath != "/rest_post")
            return (404, string.Empty);

        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        var envelope = JsonNode.Parse(await reader.ReadToEndAsync())!.AsObject();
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
            parts[name.Groups[1].Value] = Encoding.Latin1.GetBytes(part[(split + 4)..^2]);
        }

        return parts;
    }

    public void Dispose()
    {
        _listener.Stop();
        _listener.Close();
        try { _loop.Wait(TimeSpan.FromSeconds(5)); } catch { /* ignore */ }
    }
}
