/*
 * Publishes a moment with an image against FakeMomentsServer. The picture is first uploaded
 * through ImMomentsMediaService, and the returned media is then passed to
 * ImMomentsService.PublishAsync. The fake's publish handler refuses any object key it has not
 * already received as an upload, so a successful result proves the upload came first. The
 * constructor loads the app config and installs the authenticated session before each test.
 */
using System.Text;
using System.Text.Json.Nodes;
using PigeonChat.Infrastructure;
using PigeonChat.MobileTcp;
using Xunit;

namespace PigeonChat.Tests;

/// <summary>
/// Publishing a moment with an image: with S3 off (the tests' app-config) the picture goes to the
/// file server's image uploader (127.0.0.1:19980), then the post to the moments server.
/// </summary>
[Collection("LocalServers")]
public class MomentsPublishTests
{
    private const string Uid = "1001";
    private const string Token = "tok-moments";

    public MomentsPublishTests()
    {
        MobileTcpAppConfig.EnsureLoaded();
        MobileTcpDebugLoginSettings.ApplyAuthenticatedSession(Token, new JsonObject { ["user_uid"] = Uid });
    }

    [Fact]
    public async Task PostWithImage_IsPublishedAfterItsUpload()
    {
        var image = Path.Combine(TestEnvironment.Root, "moment-" + Guid.NewGuid().ToString("N") + ".png");
        File.WriteAllBytes(image, Encoding.UTF8.GetBytes("not really a png"));
        // The handler lambda needs the server's Uploads, but it is built before the server exists;
        // the reference is filled in right after construction, before any request is sent.
        FakeMomentsServer? serverRef = null;
        using var server = new FakeMomentsServer((action, data) =>
        {
            if (action != ImMomentsConst.ActionPublish)
                return null;
            // Reads the object key of the first media entry in the publish request.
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

        // SyncProgress records each percentage as it is reported, so the list is complete by the
        // time the await returns.
        var media = await ImMomentsMediaService.UploadImagesAsync(Uid, new[] { image }, new SyncProgress(percents.Add));
        var result = await ImMomentsService.PublishAsync(Uid, "m1", " first post ", media, token: Token);

        var key = media.Single().ObjectKey;
        // The key is placed under the user's picture folder and keeps the source file's extension.
        Assert.StartsWith("MomentsPicture/" + Uid + "/", key);
        Assert.EndsWith(".png", key);
        Assert.Equal(File.ReadAllBytes(image), server.Uploads[key]);
        Assert.Equal(100f, percents.Last());
        Assert.True(result.Success, result.Message);
        Assert.Equal("77", result.PostId);
        // The published image path is the S3 base URL without its trailing slash, followed by "/"
        // and the object key.
        Assert.Equal(MobileTcpConst.S3ServerUrl.TrimEnd('/') + "/" + key, result.PublishedPost!.ImagePaths.Single());
        var sent = server.Requests.Single().NewData;
        // The content is trimmed before it is sent, and the client request id is built as "pc-" +
        // uid + "-" + the local id "m1".
        Assert.Equal("first post", sent.GetString("content"));
        Assert.Equal("pc-" + Uid + "-m1", sent.GetString("client_request_id"));
    }

    /// <summary>Reports on the caller's thread, unlike Progress&lt;T&gt;.</summary>
    private sealed class SyncProgress(Action<float> report) : IProgress<float>
    {
        /// <summary>
        /// Calls the callback directly on the reporting thread, with no captured context.
        /// </summary>
        public void Report(float value) => report(value);
    }
}
