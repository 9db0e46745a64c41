/*
 * Turns loosely shaped JSON from the moments service into MomentItem, MomentComment and
 * MomentInteractionNotification models, and keeps no state of its own. Each field is read from a
 * list of alternative key names through FirstNonEmpty, so the first non-blank spelling in argument
 * order wins, and absent values fall back to null, empty string, zero or false. ParsePostObject
 * fills a post's scalar fields and then passes its nested media, likes, comments and mention
 * arrays to private helpers. ParseNotifications walks a notification list and builds one preview
 * item per entry. Media object keys pass through NormalizeTimelineObjectKey and BuildMediaUrl to
 * become absolute URLs under the S3 server address.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using PigeonChat.Infrastructure;
using PigeonChat.MobileTcp.Models;

namespace PigeonChat.MobileTcp;

public static class ImMomentsParser
{
    /// <summary>
    /// Returns null for a null post or for one whose id resolves blank. Otherwise the item is
    /// always marked non-local and always gets Likes, LikeNames, Comments and the two mention
    /// lists, which may be empty. Media fields are set only by ParseMedia, and only when the media
    /// array has entries.
    /// </summary>
    public static MomentItem? ParsePostObject(JsonObject? post)
    {
        if (post is null)
            return null;

        var item = new MomentItem
        {
            Id = FirstNonEmpty(post.GetString("post_id"), post.GetString("id")) ?? string.Empty,
            UserId = FirstNonEmpty(post.GetString("author_uid"), post.GetString("user_id")) ?? string.Empty,
            Nickname = FirstNonEmpty(post.GetString("author_nickname"), post.GetString("nickname")) ?? string.Empty,
            AvatarFileName = FirstNonEmpty(post.GetString("author_avatar_file_name"), post.GetString("avatar_file_name")),
            Content = post.GetString("content") ?? string.Empty,
            VisibilityType = post.GetIntOrNull("visibility_type") ?? ImMomentsConst.VisibilityPublic,
            CreateTimeMs = ParseTimeMillis(FirstNonEmpty(
                post.GetString("published_at"),
                post.GetString("created_at"),
                post["published_at"]?.ToString(),
                post["created_at"]?.ToString())),
            LocationName = NullIfEmpty(post.GetString("location_name")?.Trim()),
            Liked = post.GetBoolOrNull("liked") ?? false,
            IsLocal = false
        };

        // The id check runs after the item is built, so a post without an id is dropped before any
        // nested arrays are parsed.
        if (string.IsNullOrWhiteSpace(item.Id))
            return null;

        ParseMedia(post["media"] as JsonArray, item);
        item.Likes = ParseLikes(post["likes"] as JsonArray);
        // LikeNames is derived from the parsed likes. A like that carries only a uid contributes
        // no name.
        item.LikeNames = item.Likes
            .Where(l => !string.IsNullOrWhiteSpace(l.Nickname))
            .Select(l => l.Nickname)
            .ToList();
        item.Comments = ParseComments(post["comments"] as JsonArray);
        item.MentionUserIds = ParseMentionUserIds(post);
        item.MentionNicknames = ParseMentionNicknames(post);
        return item;
    }

    /// <summary>
    /// Rejects a comment unless both a nickname and a text resolve non-blank. Id fields go through
    /// StringifyId, so numeric and string ids both end up as text.
    /// </summary>
    public static MomentComment? ParseComment(JsonObject? c)
    {
        if (c is null)
            return null;

        var nickname = FirstNonEmpty(c.GetString("from_nickname"), c.GetString("nickname"));
        var content = FirstNonEmpty(c.GetString("content"), c.GetString("text"));
        if (string.IsNullOrWhiteSpace(nickname) || string.IsNullOrWhiteSpace(content))
            return null;

        return new MomentComment
        {
            CommentId = StringifyId(c["comment_id"]) ?? StringifyId(c["id"]),
            FromUid = StringifyId(c["from_uid"]),
            ToUid = StringifyId(c["to_uid"]),
            ParentCommentId = StringifyId(c["parent_comment_id"]),
            Nickname = nickname,
            Text = content,
            ReplyTo = FirstNonEmpty(c.GetString("to_nickname"), c.GetString("reply_to_nickname")),
            FromAvatarFileName = FirstNonEmpty(
                c.GetString("from_avatar_file_name"),
                c.GetString("avatar_file_name"),
                c.GetString("user_avatar_file_name")),
            CreatedAtMs = ParseTimeMillis(FirstNonEmpty(
                c.GetString("created_at"),
                c.GetString("comment_time"),
                c.GetString("published_at"),
                c["created_at"]?.ToString()))
        };
    }

    /// <summary>
    /// Absolute http or https input is returned trimmed and otherwise unchanged. Any other key is
    /// prefixed by media type and joined to the server URL with exactly one slash. For example, a
    /// key "/a.jpg" becomes the server URL + "/" + the picture prefix + "//a.jpg" path segment
    /// after normalization, because only the leading slash of the whole key is trimmed.
    /// </summary>
    public static string BuildMediaUrl(string objectKeyOrUrl, int mediaType)
    {
        if (string.IsNullOrWhiteSpace(objectKeyOrUrl))
            return string.Empty;

        var raw = objectKeyOrUrl.Trim();
        if (raw.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            raw.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return raw;

        var key = NormalizeTimelineObjectKey(raw, mediaType);
        return MobileTcpConst.S3ServerUrl.TrimEnd('/') + "/" + key.TrimStart('/');
    }

    /// <summary>
    /// Blank input is returned as is, not converted to null or empty.
    /// </summary>
    public static string NormalizeTimelineObjectKey(string objectKey, int mediaType)
    {
        if (string.IsNullOrWhiteSpace(objectKey))
            return objectKey;

        if (objectKey.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            objectKey.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return objectKey;

        // Keys already carrying one of these four folder forms are left alone, so normalizing a
        // key twice does not stack prefixes for these forms.
        if (objectKey.StartsWith("MomentsPicture/", StringComparison.Ordinal) ||
            objectKey.StartsWith("MomentsVideo/", StringComparison.Ordinal) ||
            objectKey.StartsWith("Moments/Picture/", StringComparison.Ordinal) ||
            objectKey.StartsWith("Moments/Video/", StringComparison.Ordinal))
            return objectKey;

        // Any media type other than video, including 0 for a missing type, gets the picture
        // prefix.
        return (mediaType == ImMomentsConst.MediaTypeVideo ? ImMomentsConst.S3PrefixVideo : ImMomentsConst.S3PrefixPicture) + "/" + objectKey;
    }

    /// <summary>
    /// Collects image URLs in array order. The first video entry that yields a URL wins and ends
    /// the method at once, so ImagePaths is then left unassigned and later entries are not read.
    /// </summary>
    private static void ParseMedia(JsonArray? media, MomentItem item)
    {
        if (media is null || media.Count == 0)
            return;

        var imagePaths = new List<string>();
        var imageWidth = 0;
        var imageHeight = 0;

        foreach (var node in media)
        {
            if (node is not JsonObject m)
                continue;

            var mediaType = m.GetIntOrNull("media_type") ?? 0;
            // An empty object_key normalizes to empty, BuildMediaUrl returns empty, and the entry
            // is skipped unless it has an explicit URL.
            var objectKey = NormalizeTimelineObjectKey(m.GetString("object_key") ?? string.Empty, mediaType);

            if (mediaType == ImMomentsConst.MediaTypeVideo)
            {
                var originUrl = FirstNonEmpty(
                    m.GetString("origin_url"),
                    BuildMediaUrl(objectKey, mediaType));
                if (string.IsNullOrWhiteSpace(originUrl))
                    continue;

                item.VideoPath = originUrl;
                var cover = m.GetString("cover_url");
                if (!string.IsNullOrWhiteSpace(cover))
                    item.VideoCoverUrl = cover.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                        ? cover
                        : BuildMediaUrl(cover, ImMomentsConst.MediaTypeVideo);
                item.VideoWidth = m.GetIntOrNull("width") ?? 0;
                item.VideoHeight = m.GetIntOrNull("height") ?? 0;
                return;
            }

            // Prefers the original over the thumbnail, and only then builds a URL from the object
            // key.
            var url = FirstNonEmpty(
                m.GetString("origin_url"),
                m.GetString("thumb_url"),
                BuildMediaUrl(objectKey, ImMomentsConst.MediaTypeImage));
            if (string.IsNullOrWhiteSpace(url))
                continue;

            // Dimensions are taken only from the first accepted image.
            if (imagePaths.Count == 0)
            {
                imageWidth = m.GetIntOrNull("width") ?? 0;
                imageHeight = m.GetIntOrNull("height") ?? 0;
            }

            imagePaths.Add(url);
        }

        item.ImagePaths = imagePaths;
        // Dimensions are applied only when exactly one image was found and both sides are
        // positive. Multi-image posts leave ImageWidth and ImageHeight untouched.
        if (imagePaths.Count == 1 && imageWidth > 0 && imageHeight > 0)
        {
            item.ImageWidth = imageWidth;
            item.ImageHeight = imageHeight;
        }
    }

    /// <summary>
    /// Accepts two entry shapes. Objects are kept if they have a uid or a nickname, and a null
    /// nickname becomes empty. Bare scalar entries are kept as a like holding only that text as the
    /// nickname.
    /// </summary>
    private static List<MomentLike> ParseLikes(JsonArray? likes)
    {
        var result = new List<MomentLike>();
        if (likes is null)
            return result;

        foreach (var node in likes)
        {
            if (node is JsonObject o)
            {
                var uid = FirstNonEmpty(o.GetString("uid"), o.GetString("user_id"), o.GetString("from_uid"), o.GetString("liker_uid"), o.GetString("author_uid"));
                var nick = FirstNonEmpty(o.GetString("nickname"), o.GetString("user_nickname"), o.GetString("from_nickname"));
                var avatar = FirstNonEmpty(
                    o.GetString("avatar_file_name"),
                    o.GetString("user_avatar_file_name"),
                    o.GetString("from_avatar_file_name"));

                if (!string.IsNullOrWhiteSpace(uid) || !string.IsNullOrWhiteSpace(nick))
                {
                    result.Add(new MomentLike
                    {
                        Uid = uid,
                        Nickname = nick ?? string.Empty,
                        AvatarFileName = avatar
                    });
                }
            }
            else if (node is not null && !string.IsNullOrWhiteSpace(node.ToString()))
            {
                result.Add(new MomentLike { Nickname = node.ToString() });
            }
        }

        return result;
    }

    private static List<MomentComment> ParseComments(JsonArray? comments)
    {
        var result = new List<MomentComment>();
        if (comments is null)
            return result;

        foreach (var node in comments)
        {
            var comment = ParseComment(node as JsonObject);
            if (comment != null)
                result.Add(comment);
        }

        return result;
    }

    /// <summary>
    /// Keeps each non-null, non-blank entry's text in array order. Duplicates are kept.
    /// </summary>
    private static List<string> ParseMentionUserIds(JsonObject post)
    {
        var list = new List<string>();
        if (post["mention_uids"] is JsonArray arr)
        {
            foreach (var node in arr)
            {
                if (node is not null && !string.IsNullOrWhiteSpace(node.ToString()))
                    list.Add(node.ToString());
            }
        }

        return list;
    }

    /// <summary>
    /// Follows the same rules as ParseMentionUserIds, but reads mention_nicknames.
    /// </summary>
    private static List<string> ParseMentionNicknames(JsonObject post)
    {
        var list = new List<string>();
        if (post["mention_nicknames"] is JsonArray arr)
        {
            foreach (var node in arr)
            {
                if (node is not null && !string.IsNullOrWhiteSpace(node.ToString()))
                    list.Add(node.ToString());
            }
        }

        return list;
    }

    /// <summary>
    /// Returns 0 for blank or unparseable input. Integer values at or above 10000000000 are taken
    /// as milliseconds. Smaller ones are taken as seconds, so 1700000000 yields 1700000000000.
    /// </summary>
    private static long ParseTimeMillis(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return 0L;

        if (long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var epoch))
        {
            // 毫秒
            if (epoch >= 10000000000L)
                return epoch;
            // 秒
            return epoch * 1000L;
        }

        // Date strings without an offset are read as UTC.
        if (DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var dto))
            return dto.ToUnixTimeMilliseconds();

        return 0L;
    }

    /// <summary>
    /// Reads entries from the first non-empty array among four candidate keys. Non-object entries
    /// and entries without an id are dropped.
    /// </summary>
    public static List<MomentInteractionNotification> ParseNotifications(JsonObject biz)
    {
        var result = new List<MomentInteractionNotification>();
        if (biz is null)
            return result;

        var arr = FirstNonEmptyArray(
            biz["notifications"] as JsonArray,
            biz["notification_list"] as JsonArray,
            biz["items"] as JsonArray,
            biz["list"] as JsonArray);

        if (arr == null)
            return result;

        foreach (var node in arr)
        {
            if (node is not JsonObject obj)
                continue;

            var item = ParseNotificationObject(obj);
            if (item != null)
                result.Add(item);
        }

        return result;
    }

    private static MomentInteractionNotification? ParseNotificationObject(JsonObject obj)
    {
        // The id may arrive as a string or as a number, and StringifyId handles the numeric form.
        var id = FirstNonEmpty(
            obj.GetString("notification_id"),
            obj.GetString("id"),
            StringifyId(obj["notification_id"]),
            StringifyId(obj["id"]));
        if (string.IsNullOrWhiteSpace(id))
            return null;

        var notificationType = obj.GetIntOrNull("notification_type") ?? obj.GetIntOrNull("type") ?? 0;
        var status = obj.GetIntOrNull("status") ?? 0;
        var payload = obj["payload"] as JsonObject;
        // Media is taken from the top-level array when it is non-empty, and otherwise from the
        // payload's array.
        var media = FirstNonEmptyArray(
            obj["media"] as JsonArray,
            payload?["media"] as JsonArray);

        var item = new MomentInteractionNotification
        {
            NotificationId = id,
            ReceiverUid = FirstNonEmpty(obj.GetString("receiver_uid"), StringifyId(obj["receiver_uid"])),
            SenderUid = FirstNonEmpty(obj.GetString("sender_uid"), obj.GetString("from_uid"), StringifyId(obj["sender_uid"])),
            PostId = FirstNonEmpty(obj.GetString("post_id"), StringifyId(obj["post_id"])),
            CommentId = FirstNonEmpty(obj.GetString("comment_id"), StringifyId(obj["comment_id"])),
            NotificationType = notificationType,
            Status = status,
            CreatedAtMs = ParseTimeMillis(FirstNonEmpty(obj.GetString("created_at"), obj["created_at"]?.ToString())),
            SenderNickname = FirstNonEmpty(
                obj.GetString("sender_nickname"),
                obj.GetString("from_nickname"),
                obj.GetString("nickname")) ?? string.Empty,
            SenderAvatarFileName = FirstNonEmpty(
                obj.GetString("sender_avatar_file_name"),
                obj.GetString("from_avatar_file_name"),
                obj.GetString("avatar_file_name")),
            PayloadContent = FirstNonEmpty(payload?.GetString("content"), obj.GetString("content")),
            PayloadReplyToNickname = FirstNonEmpty(payload?.GetString("to_nickname"), payload?.GetString("reply_to_nickname")),
            PostContent = FirstNonEmpty(
                obj.GetString("post_content"),
                obj.GetString("post_content_preview")),
            PostContentPreview = obj.GetString("post_content_preview")
        };

        // Only the first media entry feeds the preview, and only when it is an object.
        if (media is { Count: > 0 } && media[0] is JsonObject m0)
        {
            var mt = m0.GetIntOrNull("media_type") ?? 0;
            item.HasPostMedia = true;
            item.PostPreviewMediaType = mt;

            if (mt == ImMomentsConst.MediaTypeVideo)
            {
                item.PostVideoPath = FirstNonEmpty(
                    m0.GetString("origin_url"),
                    BuildMediaUrl(m0.GetString("object_key") ?? string.Empty, mt));
                var cover = m0.GetString("cover_url");
                item.PostVideoCoverUrl = string.IsNullOrWhiteSpace(cover)
                    ? null
                    : cover.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                        ? cover
                        : BuildMediaUrl(cover, ImMomentsConst.MediaTypeVideo);
                // A video thumbnail uses the cover when there is one, and falls back to the video
                // URL.
                item.PostThumbUrl = item.PostVideoCoverUrl ?? item.PostVideoPath;
            }
            else
            {
                // For images the thumbnail is preferred over the original, the reverse of the
                // post-media order in ParseMedia.
                item.PostThumbUrl = FirstNonEmpty(
                    m0.GetString("thumb_url"),
                    m0.GetString("origin_url"),
                    BuildMediaUrl(m0.GetString("object_key") ?? string.Empty, ImMomentsConst.MediaTypeImage));
            }
        }

        return item;
    }

    /// <summary>
    /// Returns the first array that is non-null and has entries, or null if none does.
    /// </summary>
    private static JsonArray? FirstNonEmptyArray(params JsonArray?[] arrays)
    {
        foreach (var arr in arrays)
        {
            if (arr is { Count: > 0 })
                return arr;
        }

        return null;
    }

    /// <summary>
    /// Returns null for a missing node, for a node that IsNullOrNullKind reports as null, or for
    /// blank text. Otherwise the node's text is returned, so the number 42 becomes "42".
    /// </summary>
    private static string? StringifyId(JsonNode? token)
    {
        if (token is null || token.IsNullOrNullKind())
            return null;

        var raw = token.ToString();
        return string.IsNullOrWhiteSpace(raw) ? null : raw;
    }

    /// <summary>
    /// Returns the first argument that is not null, empty or whitespace. The value is returned
    /// untrimmed.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values)
    {
        foreach (var v in values)
        {
            if (!string.IsNullOrWhiteSpace(v))
                return v;
        }

        return null;
    }

    private static string? NullIfEmpty(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value;
}
