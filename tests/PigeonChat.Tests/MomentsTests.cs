/*
 * Drives ImMomentsService against FakeMomentsServer. Each fake handler maps an action id to a JSON
 * answer, or to null for actions it does not serve, and the server records every request's
 * envelope and new-data so that tests can check what was sent. The tests cover timeline parsing
 * and the first-page cache, likes and comments, post detail and deletion, notifications, and
 * failure messages. The constructor loads the app config and installs the authenticated session
 * before each test.
 */
using System.Text.Json.Nodes;
using PigeonChat.Infrastructure;
using PigeonChat.LocalDb;
using PigeonChat.Localization;
using PigeonChat.MobileTcp;
using PigeonChat.MobileTcp.Models;
using Xunit;

namespace PigeonChat.Tests;

/// <summary>
/// Moments against the moments HTTP server of app-config.json (127.0.0.1:19981), played by
/// FakeMomentsServer.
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

    /// <summary>
    /// Builds a post in the server's shape, with a fixed author, a timestamp in seconds and empty
    /// media, like and comment arrays by default.
    /// </summary>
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
        // The third post has no post_id, and the parsed page leaves it out.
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

        // With a null cursor the request carries no cursor_post_id field.
        var page = await ImMomentsService.LoadTimelineAsync(Uid, null, Token);

        Assert.True(page.Success);
        var request = server.Requests.Single();
        // The envelope names processor 1009 and carries the session token.
        Assert.Equal(1009, request.Envelope.GetIntOrNull("processorId"));
        Assert.Equal(Token, request.Envelope.GetString("token"));
        Assert.False(request.NewData.ContainsKey("cursor_post_id"));
        Assert.Equal(new[] { "12", "9" }, page.Posts.Select(p => p.Id));
        var first = page.Posts[0];
        var s3 = MobileTcpConst.S3ServerUrl.TrimEnd('/');
        // An image object key is mapped to the S3 base followed by "/MomentsPicture/" and the key.
        Assert.Equal(new[] { s3 + "/MomentsPicture/a/b.jpg" }, first.ImagePaths);
        Assert.Equal((640, 480), (first.ImageWidth, first.ImageHeight));
        // published_at is in seconds, so 1_700_000_000 becomes 1_700_000_000_000 ms.
        Assert.Equal(1_700_000_000_000, first.CreateTimeMs);
        // A like without a nickname stays in Likes; its name comes from the friend-remark pass.
        Assert.Equal("Carol", first.LikeNames[0]);
        // Both likes are kept, although the second one has no nickname.
        Assert.Equal(2, first.Likes.Count);
        // The comment without from_nickname is not in the parsed list, so only "nice" remains.
        Assert.Equal("nice", first.Comments.Single().Text);
        // The first video ends the scan: the image before it is dropped.
        var video = page.Posts[1];
        Assert.True(video.HasVideo);
        Assert.False(video.HasImages);
        Assert.Equal(s3 + "/MomentsVideo/v.mp4", video.VideoPath);
        // The video cover key is mapped under "/MomentsVideo/", the same folder as the video.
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

        // Load reads the plain legacy file, returns its items and cursor, and deletes the file.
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
        // Here code and liked arrive as strings, and they still read as success and liked.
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
        // A local post with no likes, which ApplyLikedState then changes.
        var post = ImMomentsParser.ParsePostObject(Post(12, "hello"))!;

        var like = await ImMomentsService.LikeAsync(Uid, 12, Token);
        Assert.True(like.Success);
        Assert.True(like.Liked);
        // Marking the post liked adds this user's own like, with its name and uid.
        ImMomentsService.ApplyLikedState(post, like.Liked!.Value, "Me", Uid);
        Assert.True(post.Liked);
        Assert.Equal(new[] { "Me" }, post.LikeNames);
        Assert.Equal(Uid, post.Likes.Single().Uid);

        // The text is trimmed, and the parent comment id and target uid given as strings are sent
        // as numbers.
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
        // The first request was the like, and it also carried post 12.
        Assert.Equal(12, server.Requests[0].NewData.GetLongOrNull("post_id"));

        // Unliking takes the own like out again.
        ImMomentsService.ApplyLikedState(post, false, "Me", Uid);
        Assert.False(post.Liked);
        Assert.Empty(post.LikeNames);
        Assert.Empty(post.Likes);
    }

    [Fact]
    public async Task PostDetail_LoadsById_ThenItsOwnCommentAndThePostAreDeleted()
    {
        // Post detail answers only for post 12; any other id gets code 4.
        using var server = new FakeMomentsServer((action, data) => action switch
        {
            ImMomentsConst.ActionPostDetail => data.GetLongOrNull("post_id") == 12
                ? new JsonObject
                {
                    ["code"] = 0,
                    ["post"] = Post(12, "hello", comments: new JsonArray(
                        new JsonObject { ["comment_id"] = 7, ["from_uid"] = int.Parse(Uid), ["from_nickname"] = "Me", ["content"] = "mine" }))
                }
                : new JsonObject { ["code"] = 4, ["message"] = "gone" },
            ImMomentsConst.ActionDeleteComment or ImMomentsConst.ActionDeletePost => new JsonObject { ["code"] = 0 },
            _ => null
        });

        // A notification opens its post by id; a post that is gone loads as null.
        var post = await ImMomentsService.LoadPostDetailAsync(Uid, 12, Token);
        var gone = await ImMomentsService.LoadPostDetailAsync(Uid, 13, Token);
        // The comment id is held as text on the parsed post and is converted to a long for the
        // delete call.
        var comment = await ImMomentsService.DeleteCommentAsync(Uid, long.Parse(post!.Comments.Single().CommentId), Token);
        var deleted = await ImMomentsService.DeletePostAsync(Uid, 12, Token);

        Assert.Equal("hello", post.Content);
        Assert.Equal(Uid, post.Comments.Single().FromUid);
        Assert.Null(gone);
        Assert.True(comment.Success);
        // Requests arrive in call order: the two detail loads, then the comment delete and then
        // the post delete.
        Assert.Equal(ImMomentsConst.ActionDeleteComment, server.Requests[2].Envelope.GetIntOrNull("actionId"));
        Assert.Equal(7, server.Requests[2].NewData.GetLongOrNull("comment_id"));
        Assert.True(deleted.Success);
        Assert.Equal(ImMomentsConst.ActionDeletePost, server.Requests[3].Envelope.GetIntOrNull("actionId"));
        Assert.Equal(12, server.Requests[3].NewData.GetLongOrNull("post_id"));
    }

    [Fact]
    public async Task Notifications_LoadWithTheirUnreadCount_AndAreMarkedRead()
    {
        // The second notification has no id, and the parsed page leaves it out.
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

        // A limit of 500 is asked for, but the request carries 100.
        var page = await ImMomentsService.LoadNotificationsAsync(Uid, null, Token, limit: 500);
        var read = await ImMomentsService.MarkNotificationsReadAsync(Uid, 31, Token);

        Assert.True(page.Success);
        Assert.Equal(3, page.UnreadCount);
        // A next cursor of 0 is read as null, meaning there are no more pages.
        Assert.Null(page.NextCursorNotificationId);
        var row = page.Notifications.Single();
        Assert.Equal(("31", "Carol", "12", "nice"), (row.NotificationId, row.SenderNickname, row.PostId, row.PayloadContent));
        Assert.Equal("http://127.0.0.1:19981/t.jpg", row.PostThumbUrl);
        Assert.Equal(100, server.Requests[0].NewData.GetIntOrNull("limit"));
        Assert.True(read.Success);
        // Marking read sends the given id as max_notification_id.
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

        // The server's own message, "busy", is passed on as the failure reason, and cursor 40 is
        // still sent.
        var refused = await ImMomentsService.LoadTimelineAsync(Uid, 40, Token);
        // Code 0 with success false still counts as a failure and gets the generic
        // operation-failed text.
        var like = await ImMomentsService.LikeAsync(Uid, 12, Token);
        // The fake has no answer for notifications, and the service reports this as the network
        // error text.
        var unhandled = await ImMomentsService.LoadNotificationsAsync(Uid, null, Token);
        // A blank token fails with the not-logged-in text before any request is sent, which is why
        // only three requests arrive.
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
}
