/*
 * Wraps the moments (friend feed) backend for the client: timeline and user-wall pages,
 * interaction notifications, post detail, publishing, comments, likes and deletions. Each public
 * call follows the same path. It validates the uid and token locally, builds a JSON payload, sends
 * it through ImMomentsHttpApi as a read or a write action, unwraps the business object, and maps
 * it to a page or result model. Successful post, comment and notification rows pass through
 * MomentsDisplayNameHelper so friend remarks replace raw names before the caller sees them. Local
 * failures return early without any network call, and the message comes from localized strings.
 * ApplyLikedState is purely local and changes no server state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using PigeonChat.Infrastructure;
using PigeonChat.Localization;
using PigeonChat.MobileTcp.Models;

namespace PigeonChat.MobileTcp
{
    /// <summary>朋友圈业务接口。</summary>
    public static class ImMomentsService
    {
        /// <summary>
        /// Loads one page of the viewer's own timeline. A null or non-positive cursorPostId
        /// requests the first page. To fetch the next page, pass the NextCursorPostId returned by
        /// the previous call. Success stays unset on every failure path, so callers should check it
        /// before reading Posts.
        /// </summary>
        public static async Task<MomentsTimelinePage> LoadTimelineAsync(
            string uid,
            long? cursorPostId,
            string token,
            int limit = ImMomentsConst.DefaultTimelineLimit,
            CancellationToken cancellationToken = default)
        {
            MomentsTimelinePage page = new() { };
            // TryParseUid accepts only positive integers, so "0", "-1", "abc", blank or null uids
            // are reported as not logged in and no request is sent.
            if (!TryParseUid(uid, out int myUid) || string.IsNullOrWhiteSpace(token))
            {
                page.Message = L10n.S("Common_NotLoggedIn");
                return page;
            }

            JsonObject payload = new()
            {
                ["uid"] = myUid,
                ["limit"] = limit > 0 ? limit : ImMomentsConst.DefaultTimelineLimit
            };
            // The cursor field is omitted entirely rather than sent as 0, so a null or 0 cursor
            // both mean "start from the newest".
            if (cursorPostId is > 0L)
            {
                payload["cursor_post_id"] = cursorPostId.Value;
            }

            string json = payload.ToJsonString();
            JsonObject? response = await ImMomentsHttpApi.PostReadAsync(ImMomentsConst.ActionTimeline, json, token, cancellationToken);
            JsonObject? biz = ImMomentsHttpApi.ParseBizJson(response);
            if (!ImMomentsHttpApi.IsBizSuccess(biz))
            {
                // Message priority is the server's business message first, then a network error
                // when no response object came back at all, then a generic load failure when a
                // response arrived but was not a success.
                page.Message = ImMomentsHttpApi.GetBizMessage(biz) ?? (response == null
                    ? L10n.S("Common_NetworkError")
                    : L10n.S("Common_LoadFailed"));
                return page;
            }

            page.Success = true;
            // A success response without a "posts" array still counts as success and yields an
            // empty page, which also makes ParseNextCursor return null.
            if ((biz!["posts"] as JsonArray) is { } posts)
            {
                foreach (JsonNode? node in posts)
                {
                    // Entries that are not objects or that the parser rejects are skipped
                    // silently, so Posts can be shorter than the server's array.
                    if (ImMomentsParser.ParsePostObject(node as JsonObject) is { } item)
                    {
                        MomentsDisplayNameHelper.ApplyFriendRemarks(item);
                        page.Posts.Add(item);
                    }
                }
            }

            // The cursor is computed after filtering, so the fallback uses the last post that
            // actually parsed.
            page.NextCursorPostId = ParseNextCursor(biz, page.Posts);
            return page;
        }

        /// <summary>
        /// Same flow as LoadTimelineAsync but scoped to one author's posts as seen by the viewer.
        /// Both uids must be positive integers. A bad pair is reported as an invalid parameter
        /// rather than as not logged in.
        /// </summary>
        public static async Task<MomentsTimelinePage> LoadUserWallAsync(
            string viewerUid,
            string authorUid,
            long? cursorPostId,
            string token,
            int limit = ImMomentsConst.DefaultTimelineLimit,
            CancellationToken cancellationToken = default)
        {
            MomentsTimelinePage page = new() { };
            if (!TryParseUid(viewerUid, out int myUid) ||
                !TryParseUid(authorUid, out int targetUid) ||
                string.IsNullOrWhiteSpace(token))
            {
                page.Message = L10n.S("Common_InvalidParam");
                return page;
            }

            JsonObject payload = new()
            {
                ["uid"] = myUid,
                ["author_uid"] = targetUid,
                ["limit"] = limit > 0 ? limit : ImMomentsConst.DefaultTimelineLimit
            };
            if (cursorPostId is > 0L)
            {
                payload["cursor_post_id"] = cursorPostId.Value;
            }

            string json = payload.ToJsonString();
            JsonObject? response = await ImMomentsHttpApi.PostReadAsync(ImMomentsConst.ActionUserWall, json, token, cancellationToken);
            JsonObject? biz = ImMomentsHttpApi.ParseBizJson(response);
            if (!ImMomentsHttpApi.IsBizSuccess(biz))
            {
                page.Message = ImMomentsHttpApi.GetBizMessage(biz) ?? (response == null
                    ? L10n.S("Common_NetworkError")
                    : L10n.S("Common_LoadFailed"));
                return page;
            }

            page.Success = true;
            if ((biz!["posts"] as JsonArray) is { } posts)
            {
                foreach (JsonNode? node in posts)
                {
                    if (ImMomentsParser.ParsePostObject(node as JsonObject) is { } item)
                    {
                        MomentsDisplayNameHelper.ApplyFriendRemarks(item);
                        page.Posts.Add(item);
                    }
                }
            }

            page.NextCursorPostId = ParseNextCursor(biz, page.Posts);
            return page;
        }

        /// <summary>
        /// Loads interaction notifications such as likes and comments on the user's posts, together
        /// with the unread count. Paging works by notification id in the same way the timeline
        /// pages by post id.
        /// </summary>
        public static async Task<MomentsNotificationPage> LoadNotificationsAsync(
            string uid,
            long? cursorNotificationId,
            string token,
            int limit = ImMomentsConst.DefaultNotificationLimit,
            CancellationToken cancellationToken = default)
        {
            MomentsNotificationPage page = new() { };
            if (!TryParseUid(uid, out int myUid) || string.IsNullOrWhiteSpace(token))
            {
                page.Message = L10n.S("Common_NotLoggedIn");
                return page;
            }

            JsonObject payload = new()
            {
                ["uid"] = myUid,
                ["limit"] = Math.Clamp(limit <= 0 ? ImMomentsConst.DefaultNotificationLimit : limit, 1, 100)
            };
            if (cursorNotificationId is > 0L)
            {
                payload["cursor_notification_id"] = cursorNotificationId.Value;
            }

            JsonObject? response = await ImMomentsHttpApi.PostReadAsync(ImMomentsConst.ActionInteractionNotifications, payload.ToJsonString(), token, cancellationToken);
            JsonObject? biz = ImMomentsHttpApi.ParseBizJson(response);
            if (!ImMomentsHttpApi.IsBizSuccess(biz))
            {
                page.Message = ImMomentsHttpApi.GetBizMessage(biz) ?? (response == null
                    ? L10n.S("Common_NetworkError")
                    : L10n.S("Common_LoadFailed"));
                return page;
            }

            page.Success = true;
            // A missing unread_count is treated as zero instead of failing the page.
            page.UnreadCount = biz!.GetIntOrNull("unread_count") ?? 0;
            page.NextCursorNotificationId = biz.GetLongOrNull("next_cursor_notification_id");
            // The relational pattern does not match null, so a missing cursor stays null, and 0 or
            // a negative value is also turned into null. Callers can then treat null alone as "no
            // more pages".
            if (page.NextCursorNotificationId is <= 0)
            {
                page.NextCursorNotificationId = null;
            }

            page.Notifications = ImMomentsParser.ParseNotifications(biz);
            foreach (MomentInteractionNotification row in page.Notifications)
            {
                MomentsDisplayNameHelper.ApplyFriendRemarks(row);
            }

            return page;
        }

        /// <summary>将消息通知中心标记为已读（写接口 27）。</summary>
        public static async Task<MomentsWriteResult> MarkNotificationsReadAsync(
            string uid,
            long? maxNotificationId,
            string token,
            CancellationToken cancellationToken = default)
        {
            // Success is set only after the server confirms, so early returns leave the result in
            // its failed state.
            MomentsWriteResult result = new() { };
            if (!TryParseUid(uid, out int myUid) || string.IsNullOrWhiteSpace(token))
            {
                result.Message = L10n.S("Common_NotLoggedIn");
                return result;
            }

            JsonObject payload = new()
            {
                ["uid"] = myUid
            };
            // When maxNotificationId is null or non-positive the field is left out, and the
            // request carries only the uid.
            if (maxNotificationId is > 0L)
            {
                payload["max_notification_id"] = maxNotificationId.Value;
            }

            JsonObject? response = await ImMomentsHttpApi.PostWriteAsync(ImMomentsConst.ActionMarkNotificationsRead, payload.ToJsonString(), token, cancellationToken);
            JsonObject? biz = ImMomentsHttpApi.ParseBizJson(response);
            if (!ImMomentsHttpApi.IsBizSuccess(biz))
            {
                result.Message = ImMomentsHttpApi.GetBizMessage(biz) ?? (response == null
                    ? L10n.S("Common_NetworkError")
                    : L10n.S("Moments_MarkReadFailed"));
                return result;
            }

            result.Success = true;
            return result;
        }

        /// <summary>
        /// Deletion reuses the generic post action, which also validates that postId is positive
        /// and fills Liked only if the server reports a liked field.
        /// </summary>
        public static async Task<MomentsWriteResult> DeletePostAsync(
            string uid,
            long postId,
            string token,
            CancellationToken cancellationToken = default)
        {
            return await PostActionAsync(ImMomentsConst.ActionDeletePost, uid, postId, token, cancellationToken);
        }

        public static async Task<MomentsWriteResult> DeleteCommentAsync(
            string uid,
            long commentId,
            string token,
            CancellationToken cancellationToken = default)
        {
            MomentsWriteResult result = new() { };
            // A non-positive commentId is rejected locally together with a bad uid or a blank
            // token, all under one invalid-parameter message.
            if (!TryParseUid(uid, out int myUid) || string.IsNullOrWhiteSpace(token) || commentId <= 0)
            {
                result.Message = L10n.S("Common_InvalidParam");
                return result;
            }

            JsonObject payload = new()
            {
                ["uid"] = myUid,
                ["comment_id"] = commentId
            };
            JsonObject? response = await ImMomentsHttpApi.PostWriteAsync(ImMomentsConst.ActionDeleteComment, payload.ToJsonString(), token, cancellationToken);
            JsonObject? biz = ImMomentsHttpApi.ParseBizJson(response);
            if (!ImMomentsHttpApi.IsBizSuccess(biz))
            {
                result.Message = ImMomentsHttpApi.GetBizMessage(biz) ?? (response == null
                    ? L10n.S("Common_NetworkError")
                    : L10n.S("Moments_DeleteFailed"));
                return result;
            }

            result.Success = true;
            return result;
        }

        /// <summary>
        /// Returns the parsed post, or null for invalid input, a network or business failure, or a
        /// response whose "post" is missing or unparseable. Callers cannot tell these cases apart.
        /// </summary>
        public static async Task<MomentItem?> LoadPostDetailAsync(
            string uid,
            long postId,
            string token,
            CancellationToken cancellationToken = default)
        {
            if (!TryParseUid(uid, out int myUid) || string.IsNullOrWhiteSpace(token) || postId <= 0)
            {
                return null;
            }

            JsonObject payload = new()
            {
                ["uid"] = myUid,
                ["post_id"] = postId
            };
            JsonObject? response = await ImMomentsHttpApi.PostReadAsync(ImMomentsConst.ActionPostDetail, payload.ToJsonString(), token, cancellationToken);
            JsonObject? biz = ImMomentsHttpApi.ParseBizJson(response);
            if (!ImMomentsHttpApi.IsBizSuccess(biz))
            {
                return null;
            }

            MomentItem? item = ImMomentsParser.ParsePostObject(biz!["post"] as JsonObject);
            MomentsDisplayNameHelper.ApplyFriendRemarks(item);
            return item;
        }

        /// <summary>
        /// Publishes a post with text, media, visibility rules, mentions and an optional location.
        /// On success the result carries the new post id and, when the server returns it, the
        /// parsed post. Validation happens in three stages: login, then momentId, then after the
        /// payload is built, the check that content or media exists.
        /// </summary>
        public static async Task<MomentsWriteResult> PublishAsync(
            string uid,
            string momentId,
            string content,
            IReadOnlyList<MomentsPublishMediaItem>? mediaItems,
            int visibilityType = ImMomentsConst.VisibilityPublic,
            IReadOnlyList<int>? visibleUids = null,
            IReadOnlyList<int>? deniedUids = null,
            IReadOnlyList<int>? mentionUids = null,
            string? locationName = null,
            double? locationLat = null,
            double? locationLng = null,
            string token = "",
            CancellationToken cancellationToken = default)
        {
            MomentsWriteResult result = new() { };
            if (!TryParseUid(uid, out int myUid) || string.IsNullOrWhiteSpace(token))
            {
                result.Message = L10n.S("Common_NotLoggedIn");
                return result;
            }

            if (string.IsNullOrWhiteSpace(momentId))
            {
                result.Message = L10n.S("Moments_MissingClientRequestId");
                return result;
            }

            // The request id joins the uid and the caller's momentId. For example, uid 42 and
            // momentId "a1b2" give "pc-42-a1b2", so repeating the call with the same momentId
            // sends the same request id.
            string clientRequestId = $"pc-{myUid}-{momentId}";
            // The media array is built before the payload because its count decides both whether
            // "media" is attached and whether an empty-text post is allowed.
            JsonArray mediaPayload = BuildMediaPayload(mediaItems);
            JsonObject payload = new()
            {
                ["uid"] = myUid,
                ["post_type"] = 1,
                ["content"] = content?.Trim() ?? string.Empty,
                ["visibility_type"] = visibilityType,
                ["comment_permission"] = 1,
                ["client_request_id"] = clientRequestId,
                ["source_device"] = ImMomentsConst.SourceDevicePc
            };

            if (mentionUids is { Count: > 0 })
            {
                payload["mention_uids"] = BuildUidJsonArray(mentionUids);
            }

            // Only the list that matches the visibility type is sent. visibleUids is ignored
            // unless the type is Partial, and deniedUids is ignored unless it is Exclude, so
            // passing both never sends both.
            if (visibilityType == ImMomentsConst.VisibilityPartial && visibleUids is { Count: > 0 })
            {
                payload["visible_uids"] = BuildUidJsonArray(visibleUids);
            }
            else if (visibilityType == ImMomentsConst.VisibilityExclude && deniedUids is { Count: > 0 })
            {
                payload["denied_uids"] = BuildUidJsonArray(deniedUids);
            }

            if (!string.IsNullOrWhiteSpace(locationName))
            {
                payload["location_name"] = locationName;
            }

            // GetValueOrDefault turns null into 0, so both a missing coordinate and an exact 0.0
            // are left out.
            if (locationLat.GetValueOrDefault() != 0d)
            {
                // Coordinates are sent as invariant-culture strings rounded to at most six
                // decimals, with trailing zeros dropped. For example, 31.2304167 becomes
                // "31.230417" and 120.5 becomes "120.5", whatever the machine's locale.
                payload["location_lat"] = locationLat!.Value.ToString("0.######", CultureInfo.InvariantCulture);
            }

            if (locationLng.GetValueOrDefault() != 0d)
            {
                payload["location_lng"] = locationLng!.Value.ToString("0.######", CultureInfo.InvariantCulture);
            }

            if (mediaPayload.Count > 0)
            {
                payload["media"] = mediaPayload;
            }

            // This check reads back the trimmed content already in the payload, so whitespace-only
            // text with no valid media fails locally. Media items that were skipped for lacking an
            // object key do not count.
            if (string.IsNullOrWhiteSpace(payload.GetString("content")) && mediaPayload.Count == 0)
            {
                result.Message = L10n.S("Moments_PublishNeedContentApi");
                return result;
            }

            JsonObject? response = await ImMomentsHttpApi.PostWriteAsync(ImMomentsConst.ActionPublish, payload.ToJsonString(), token, cancellationToken);
            JsonObject? biz = ImMomentsHttpApi.ParseBizJson(response);
            if (!ImMomentsHttpApi.IsBizSuccess(biz))
            {
                result.Message = ImMomentsHttpApi.GetBizMessage(biz) ?? (response == null
                    ? L10n.S("Common_NetworkError")
                    : L10n.S("Moments_PublishFailed"));
                return result;
            }

            result.Success = true;
            // The post id is copied from any non-null node as its string form, so numeric and
            // string ids both end up as text.
            if (biz!["post_id"] is { } pidNode && !pidNode.IsNullOrNullKind())
            {
                result.PostId = pidNode.ToString();
            }

            if (biz["post"] is JsonObject postObj)
            {
                result.PublishedPost = ImMomentsParser.ParsePostObject(postObj);
                // When the top-level post_id is absent, the id of the embedded post object is used
                // instead.
                if (string.IsNullOrWhiteSpace(result.PostId) && result.PublishedPost != null &&
                    !string.IsNullOrWhiteSpace(result.PublishedPost.Id))
                {
                    result.PostId = result.PublishedPost.Id;
                }
            }

            return result;
        }

        /// <summary>
        /// Sends a like for the post. The result's Liked reflects the server's reported state when
        /// present. Use ApplyLikedState to update the local item.
        /// </summary>
        public static async Task<MomentsWriteResult> LikeAsync(
            string uid,
            long postId,
            string token,
            CancellationToken cancellationToken = default)
        {
            return await PostActionAsync(ImMomentsConst.ActionLike, uid, postId, token, cancellationToken);
        }

        /// <summary>
        /// Removes the like through the same generic action path as LikeAsync.
        /// </summary>
        public static async Task<MomentsWriteResult> UnlikeAsync(
            string uid,
            long postId,
            string token,
            CancellationToken cancellationToken = default)
        {
            return await PostActionAsync(ImMomentsConst.ActionUnlike, uid, postId, token, cancellationToken);
        }

        /// <summary>
        /// Adds a comment to a post, optionally as a reply. The text is trimmed and must be
        /// non-empty and no longer than MaxCommentLength. parentCommentId and toUid arrive as
        /// strings and are sent only if they parse as numbers.
        /// </summary>
        public static async Task<MomentsWriteResult> CommentAsync(
            string uid,
            long postId,
            string content,
            string? parentCommentId,
            string? toUid,
            string token,
            CancellationToken cancellationToken = default)
        {
            MomentsWriteResult result = new() { };
            if (!TryParseUid(uid, out int myUid) || string.IsNullOrWhiteSpace(token) || postId <= 0)
            {
                result.Message = L10n.S("Common_InvalidParam");
                return result;
            }

            string body = content?.Trim() ?? string.Empty;
            if (string.IsNullOrEmpty(body))
            {
                result.Message = L10n.S("Moments_CommentEmpty");
                return result;
            }

            // The length is measured after trimming in UTF-16 code units, so surrounding spaces do
            // not count toward the limit.
            if (body.Length > ImMomentsConst.MaxCommentLength)
            {
                result.Message = L10n.F("Moments_CommentTooLong", ImMomentsConst.MaxCommentLength);
                return result;
            }

            JsonObject payload = new()
            {
                ["uid"] = myUid,
                ["post_id"] = postId,
                ["content"] = body
            };
            // A parent id that is blank, non-numeric or not positive is dropped, and the comment
            // is then posted as a top-level comment instead of failing.
            if (!string.IsNullOrWhiteSpace(parentCommentId) &&
                long.TryParse(parentCommentId, out long parentId) &&
                parentId > 0)
            {
                payload["parent_comment_id"] = parentId;
            }

            // A non-numeric toUid is silently omitted rather than rejected.
            if (!string.IsNullOrWhiteSpace(toUid) && int.TryParse(toUid, out int targetUid))
            {
                payload["to_uid"] = targetUid;
            }

            JsonObject? response = await ImMomentsHttpApi.PostWriteAsync(ImMomentsConst.ActionComment, payload.ToJsonString(), token, cancellationToken);
            JsonObject? biz = ImMomentsHttpApi.ParseBizJson(response);
            if (!ImMomentsHttpApi.IsBizSuccess(biz))
            {
                result.Message = ImMomentsHttpApi.GetBizMessage(biz) ?? (response == null
                    ? L10n.S("Common_NetworkError")
                    : L10n.S("Moments_CommentFailed"));
                return result;
            }

            result.Success = true;
            // The comment can be null even on success if the server returns no parsable comment
            // object. Remarks are applied only when one was parsed.
            result.Comment = ImMomentsParser.ParseComment(biz!["comment"] as JsonObject);
            if (result.Comment != null)
            {
                MomentsDisplayNameHelper.ApplyFriendRemarksToComments(new[] { result.Comment });
            }

            return result;
        }

        /// <summary>
        /// Updates a post's like state in memory, for example right after LikeAsync or UnlikeAsync,
        /// so the UI changes without reloading. The current user is identified by nickname.
        /// </summary>
        public static void ApplyLikedState(MomentItem item, bool liked, string myNickname, string myUid, string? myAvatar = null)
        {
            item.Liked = liked;
            // The lists are created before the nickname check, so even a blank nickname leaves
            // them non-null for the UI.
            item.LikeNames ??= new List<string>();
            item.Likes ??= new List<MomentLike>();
            if (string.IsNullOrWhiteSpace(myNickname))
            {
                return;
            }

            if (liked)
            {
                if (!item.LikeNames.Contains(myNickname))
                {
                    item.LikeNames.Add(myNickname);
                }

                // Likes entries are matched by nickname ignoring case, so a repeated like does not
                // add a second entry for the same user.
                if (!item.Likes.Any(l =>
                        string.Equals(l.Nickname, myNickname, StringComparison.OrdinalIgnoreCase)))
                {
                    item.Likes.Add(new MomentLike
                    {
                        Uid = myUid,
                        Nickname = myNickname,
                        AvatarFileName = myAvatar
                    });
                }
            }
            else
            {
                // List.Remove drops only the first exact match in LikeNames, while RemoveAll
                // clears every Likes entry with that nickname in any case.
                item.LikeNames.Remove(myNickname);
                item.Likes.RemoveAll(l =>
                    string.Equals(l.Nickname, myNickname, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// Shared implementation for delete, like and unlike. All three send only uid and post_id
        /// to the given write action and share one generic failure message.
        /// </summary>
        private static async Task<MomentsWriteResult> PostActionAsync(
            int actionId,
            string uid,
            long postId,
            string token,
            CancellationToken cancellationToken)
        {
            MomentsWriteResult result = new() { };
            if (!TryParseUid(uid, out int myUid) || string.IsNullOrWhiteSpace(token) || postId <= 0)
            {
                result.Message = L10n.S("Common_InvalidParam");
                return result;
            }

            JsonObject payload = new() { ["uid"] = myUid, ["post_id"] = postId };

            JsonObject? response = await ImMomentsHttpApi.PostWriteAsync(
                    actionId,
                    payload.ToJsonString(),
                    token,
                    cancellationToken);

            JsonObject? biz = ImMomentsHttpApi.ParseBizJson(response);
            if (!ImMomentsHttpApi.IsBizSuccess(biz))
            {
                result.Message = ImMomentsHttpApi.GetBizMessage(biz) ?? (response == null
                    ? L10n.S("Common_NetworkError")
                    : L10n.S("Common_OperationFailed"));
                return result;
            }

            result.Success = true;
            // The liked flag is read from every successful post action. For a delete it is usually
            // null because the server has no such field to report.
            result.Liked = ParseLikedFlag(biz!);
            return result;
        }

        /// <summary>
        /// Interprets the "liked" field leniently. The strings "1" and "true" (any case) mean
        /// liked, "0" and "false" mean not liked, and a JSON boolean is read directly. Anything
        /// else, including a missing field, gives null, so callers can tell "not reported" from
        /// false.
        /// </summary>
        private static bool? ParseLikedFlag(JsonObject biz)
        {
            string values = biz.GetString("liked");
            if (string.Equals(values, "1", StringComparison.Ordinal) ||
                string.Equals(values, "true", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (string.Equals(values, "0", StringComparison.Ordinal) ||
                string.Equals(values, "false", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            JsonNode? node = biz["liked"];
            if (node is not null && node.IsBooleanKind())
            {
                return biz.GetBool("liked");
            }

            return null;
        }

        /// <summary>
        /// Converts the publish media list into the server's array shape. Null input yields an
        /// empty array rather than null, so PublishAsync can always check its Count.
        /// </summary>
        private static JsonArray BuildMediaPayload(IReadOnlyList<MomentsPublishMediaItem>? mediaItems)
        {
            JsonArray array = new();
            if (mediaItems == null)
            {
                return array;
            }

            foreach (MomentsPublishMediaItem media in mediaItems)
            {
                // Items with no object key are skipped, so the server never receives media it
                // cannot locate. Their sort numbers are passed on unchanged, which can leave gaps.
                if (media == null || string.IsNullOrWhiteSpace(media.ObjectKey))
                {
                    continue;
                }

                JsonObject obj = new()
                {
                    ["media_type"] = media.MediaType,
                    ["sort_no"] = media.SortNo,
                    ["object_key"] = media.ObjectKey
                };
                // Image dimensions are sent as JSON numbers, while the video branch below sends
                // duration and dimensions as invariant strings. Media types other than image and
                // video send only the three base fields.
                if (media.MediaType == ImMomentsConst.MediaTypeImage)
                {
                    if (media.Width > 0)
                    {
                        obj["width"] = media.Width;
                    }

                    if (media.Height > 0)
                    {
                        obj["height"] = media.Height;
                    }
                }
                else if (media.MediaType == ImMomentsConst.MediaTypeVideo)
                {
                    if (!string.IsNullOrWhiteSpace(media.CoverUrl))
                    {
                        obj["cover_url"] = media.CoverUrl;
                    }

                    if (!string.IsNullOrWhiteSpace(media.Md5))
                    {
                        obj["md5"] = media.Md5;
                    }

                    if (media.DurationMs > 0)
                    {
                        obj["duration_ms"] = media.DurationMs.ToString(CultureInfo.InvariantCulture);
                    }

                    if (media.Width > 0)
                    {
                        obj["width"] = media.Width.ToString(CultureInfo.InvariantCulture);
                    }

                    if (media.Height > 0)
                    {
                        obj["height"] = media.Height.ToString(CultureInfo.InvariantCulture);
                    }
                }

                array.Add(obj);
            }

            return array;
        }

        /// <summary>
        /// Copies uids in order into a JSON array of numbers. Duplicates are kept as given.
        /// </summary>
        private static JsonArray BuildUidJsonArray(IReadOnlyList<int> uids)
        {
            JsonArray array = new();
            foreach (int uidInt in uids)
            {
                array.Add(uidInt);
            }

            return array;
        }

        /// <summary>
        /// Picks the cursor for the next page. A positive server-provided next_cursor_post_id wins.
        /// Otherwise the id of the last parsed post is used, for example posts ending in id "1057"
        /// give 1057. An empty page or a non-numeric last id gives null.
        /// </summary>
        private static long? ParseNextCursor(JsonObject biz, IReadOnlyList<MomentItem> posts)
        {
            if (biz.GetLongOrNull("next_cursor_post_id") is { } cursor && cursor > 0)
            {
                return cursor;
            }

            if (posts.Count == 0)
            {
                return null;
            }

            return long.TryParse(posts[^1].Id, out long last) && last > 0 ? last : null;
        }

        /// <summary>
        /// Parses uids with the invariant culture and Integer style, which allows surrounding
        /// whitespace and a sign. The result must be positive, so " 42 " passes while "-3" and "0"
        /// fail.
        /// </summary>
        private static bool TryParseUid(string? uid, out int uidInt)
        {
            return int.TryParse(uid, NumberStyles.Integer, CultureInfo.InvariantCulture, out uidInt) && uidInt > 0;
        }
    }
}
