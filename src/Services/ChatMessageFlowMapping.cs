/*
 * Turns stored friend and group chat records into UI Message objects and loads them into a
 * ConversationMessagePager as its latest page. ExtractFriendMessages and ExtractGroupMessages drop
 * read-receipt and expired records, then build each Message with MapFriendRecord or
 * MapGroupRecord, using the ChatMessageMapContext callbacks for names, avatars and time text.
 * ApplyMappedFriendPage and ApplyMappedGroupPage then replace the pager contents, normalize
 * outgoing read status, seed the date-order floor from the newest timestamp and, if asked, apply
 * bubble grouping, telling the pager after each pass how many messages it covered. Group text that
 * resolves to plain text but is still stored encrypted starts a fire-and-forget repair of the
 * stored row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using System.Windows.Threading;
using PigeonChat.LocalDb;
using PigeonChat.Models;
using PigeonChat.MobileTcp;
using PigeonChat.Utils;
using PigeonChat.Views;

namespace PigeonChat.Services;

/// <summary>消息分页 + UI 映射。</summary>
public sealed class ChatMessageMapContext
{
    /// <summary>
    /// Defaults to returning null, so a peer with no Friend entry falls back to the record's own
    /// SenderDisplayName.
    /// </summary>
    public Func<string, Friend?> ResolveFriend { get; init; } = _ => null;
    /// <summary>
    /// Returns a stored avatar file name for a user id; null is passed through unchanged to the
    /// avatar helper.
    /// </summary>
    public Func<string, string?> ResolveFriendAvatarFileName { get; init; } = _ => null;
    public ImageSource? SelfAvatar { get; init; }
    public string SelfDisplayName { get; init; } = string.Empty;
    /// <summary>
    /// Compared ordinally with each record's SenderId to decide whether the message is the user's
    /// own.
    /// </summary>
    public string AccountUid { get; init; } = string.Empty;
    public Dispatcher? Dispatcher { get; init; }
    /// <summary>
    /// The default returns an empty string, which leaves SendTime blank unless the caller supplies
    /// a formatter.
    /// </summary>
    public Func<long, string> FormatMessageTime { get; init; } = _ => string.Empty;
}

public static class ChatMessagePageApplier
{
    /// <summary>
    /// Convenience path that maps the raw page and applies it; callers that already hold mapped
    /// messages call ApplyMappedFriendPage directly.
    /// </summary>
    public static void ApplyFriendPage(
        ConversationMessagePager pager,
        string peerUid,
        ChatMessagePageResult<FriendChatMessageRecord> page,
        ChatMessageMapContext context,
        bool applyBubbleGrouping = true)
    {
        var mapped = ExtractFriendMessages(page, peerUid, context);
        ApplyMappedFriendPage(pager, peerUid, mapped, page, context, applyBubbleGrouping);
    }

    public static void ApplyMappedFriendPage(
        ConversationMessagePager pager,
        string peerUid,
        IReadOnlyList<Message> messages,
        ChatMessagePageResult<FriendChatMessageRecord> page,
        ChatMessageMapContext context,
        bool applyBubbleGrouping = true)
    {
        // The pager's list is replaced first, because the steps below all read pager.Messages
        // rather than the incoming list.
        pager.ApplyLatestPage(messages, page.HasMoreOlder, page.HasMoreNewer);
        ChatReadReceiptService.NormalizeOutgoingReadStatus(pager.Messages);
        // Passes the current message count so the pager knows how many messages the normalization
        // pass covered.
        pager.MarkReadStatusNormalized(pager.Messages.Count);
        // The is > 0 pattern skips both null and non-positive values, so an empty page or an unset
        // timestamp never seeds the floor.
        if (pager.NewestDateMs is > 0)
        {
            // Seeds the ordering floor for this account and peer with the newest loaded timestamp,
            // keyed as a non-group conversation.
            ChatMessageDateOrder.SeedFloor(context.AccountUid, peerUid, isGroup: false, pager.NewestDateMs.Value);
        }

        if (applyBubbleGrouping)
        {
            // Friend chats group bubbles with isGroupChat false, while group chats pass true.
            ChatBubbleLayoutHelper.ApplyGrouping(pager.Messages, isGroupChat: false);
            pager.MarkBubbleGroupingApplied(pager.Messages.Count);
        }
    }

    public static void ApplyGroupPage(
        ConversationMessagePager pager,
        string groupId,
        ChatMessagePageResult<GroupChatMessageRecord> page,
        ChatMessageMapContext context,
        bool applyBubbleGrouping = true)
    {
        var mapped = ExtractGroupMessages(page, groupId, context);
        ApplyMappedGroupPage(pager, groupId, mapped, page, context, applyBubbleGrouping);
    }

    public static void ApplyMappedGroupPage(
        ConversationMessagePager pager,
        string groupId,
        IReadOnlyList<Message> messages,
        ChatMessagePageResult<GroupChatMessageRecord> page,
        ChatMessageMapContext context,
        bool applyBubbleGrouping = true)
    {
        // Same order as the friend path: replace the page, normalize read status, seed the date
        // floor, then group bubbles.
        pager.ApplyLatestPage(messages, page.HasMoreOlder, page.HasMoreNewer);
        ChatReadReceiptService.NormalizeOutgoingReadStatus(pager.Messages);
        pager.MarkReadStatusNormalized(pager.Messages.Count);
        if (pager.NewestDateMs is > 0)
        {
            ChatMessageDateOrder.SeedFloor(context.AccountUid, groupId, isGroup: true, pager.NewestDateMs.Value);
        }

        if (applyBubbleGrouping)
        {
            ChatBubbleLayoutHelper.ApplyGrouping(pager.Messages, isGroupChat: true);
            pager.MarkBubbleGroupingApplied(pager.Messages.Count);
        }
    }

    /// <summary>
    /// Self is detected by an exact ordinal match on SenderId; Type is 0 for the user's own
    /// messages and 1 for everyone else's.
    /// </summary>
    private static Message MapFriendRecord(FriendChatMessageRecord record, string peerUid, ChatMessageMapContext context)
    {
        var isSelf = string.Equals(record.SenderId, context.AccountUid, StringComparison.Ordinal);
        // The friend is resolved by peerUid rather than by SenderId, and its name takes priority
        // over the name stored on the record.
        var friend = context.ResolveFriend(peerUid);
        var message = new Message
        {
            Username = isSelf ? context.SelfDisplayName : friend?.Name ?? record.SenderDisplayName,
            Type = isSelf ? 0 : 1,
            SendTime = context.FormatMessageTime(record.DateMs),
            DateMs = record.DateMs,
            ExpireTime = record.ExpireTime,
            RowId = record.RowId,
            IsEdited = record.IsEdited
        };
        if (isSelf)
        {
            message.UserAvatar = context.SelfAvatar;
        }
        else
        {
            // Non-self senders get their avatar through the helper, with the stored file name, the
            // display name and the dispatcher from the context.
            ImAvatarUiHelper.AssignUserAvatar(
                message,
                record.SenderId,
                context.ResolveFriendAvatarFileName(record.SenderId),
                message.Username,
                context.Dispatcher);
        }

        // Payload is applied before metadata, quotes, forwards and face replies, all reading from
        // the same record.
        ChatMessageUiHelper.ApplyPayload(message, record.MsgType, record.Text);
        ChatMessageMetadataHelper.Apply(
            message,
            record.MsgType,
            record.FingerPrint,
            record.SenderId,
            record.SendStatus,
            record.ReadStatus);
        ChatMessageQuoteUiHelper.ApplyFromRecord(message, record);
        ChatMessageForwardUiHelper.ApplyFromRecord(message, record);
        // A new avatar load context is built for every record, each wrapping the same MapContext
        // callbacks.
        var faceReplyCtx = CreateFaceReplyAvatarLoadContext(context);
        ChatMessageFaceReplyHelper.ApplyStoreJsonToMessage(
            message,
            record.FaceRepliesJson,
            context.AccountUid,
            faceReplyCtx);
        return message;
    }

    /// <summary>
    /// Unlike the friend path, the name comes from the record itself, falling back to SenderId when
    /// the display name is blank, and only other people's messages use the group layout.
    /// </summary>
    private static Message MapGroupRecord(GroupChatMessageRecord record, string groupId, ChatMessageMapContext context)
    {
        var isSelf = string.Equals(record.SenderId, context.AccountUid, StringComparison.Ordinal);
        var message = new Message
        {
            Username = isSelf
                ? context.SelfDisplayName
                : string.IsNullOrWhiteSpace(record.SenderDisplayName) ? record.SenderId : record.SenderDisplayName,
            Type = isSelf ? 0 : 1,
            SendTime = context.FormatMessageTime(record.DateMs),
            DateMs = record.DateMs,
            ExpireTime = record.ExpireTime,
            RowId = record.RowId,
            UsesGroupLayout = !isSelf,
            IsEdited = record.IsEdited
        };
        if (isSelf)
        {
            message.UserAvatar = context.SelfAvatar;
        }
        else
        {
            ImAvatarUiHelper.AssignUserAvatar(
                message,
                record.SenderId,
                context.ResolveFriendAvatarFileName(record.SenderId),
                message.Username,
                context.Dispatcher);
        }

        // The protocol fingerprint is preferred when present; the stored FingerPrint is still kept
        // as ParentFingerPrint below.
        var fp = string.IsNullOrWhiteSpace(record.ProtocolFingerPrint) ? record.FingerPrint : record.ProtocolFingerPrint;
        var displayPayload = ResolveGroupRecordDisplayText(
            groupId,
            record.MsgType,
            record.Text,
            fp,
            context.AccountUid);
        ChatMessageUiHelper.ApplyPayload(message, record.MsgType, displayPayload);
        ChatMessageMetadataHelper.Apply(
            message,
            record.MsgType,
            fp,
            record.SenderId,
            record.SendStatus,
            record.ReadStatus);
        message.ParentFingerPrint = record.FingerPrint;
        ChatMessageQuoteUiHelper.ApplyFromRecord(message, record);
        ChatMessageForwardUiHelper.ApplyFromRecord(message, record);
        var faceReplyCtx = CreateFaceReplyAvatarLoadContext(context);
        ChatMessageFaceReplyHelper.ApplyStoreJsonToMessage(
            message,
            record.FaceRepliesJson,
            context.AccountUid,
            faceReplyCtx);
        return message;
    }

    /// <summary>
    /// Returns the text to show for a group record and, when the stored copy is still encrypted but
    /// now resolves to plain text, queues a rewrite of the stored row.
    /// </summary>
    private static string ResolveGroupRecordDisplayText(
        string groupId,
        int msgType,
        string? storedText,
        string? fingerPrint,
        string accountUid)
    {
        var plain = ImGroupChatService.ResolveStoredPlainText(groupId, msgType, storedText);
        // All conditions must hold: a text message whose stored text differs from a non-blank
        // resolved plain text, still looks encrypted, and has a fingerprint, an account id and an
        // initialized database key.
        if (msgType == (int)GroupChatMsgType.Text
            && !string.IsNullOrWhiteSpace(storedText)
            && !string.IsNullOrWhiteSpace(plain)
            && !string.Equals(storedText, plain, StringComparison.Ordinal)
            && RsaEncryptionHelper.LooksLikeEncryptedPayload(storedText)
            && !string.IsNullOrWhiteSpace(fingerPrint)
            && !string.IsNullOrWhiteSpace(accountUid)
            && DatabaseKeyManager.IsInitialized)
        {
            // The task is discarded, so mapping never waits for the repair; it opens its own
            // LocalDbContext for the account and disposes it when done.
            _ = System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    using var localDb = LocalDbContext.Open(accountUid);
                    ChatMessageRepository.RepairGroupMessagePlainText(
                        localDb.Connection,
                        accountUid,
                        groupId,
                        fingerPrint,
                        plain);
                }
                catch
                {
                    // ignore background repair failures
                }
            });
        }

        // System events pass through the auto-clear service with applyLocalSetting false, while
        // every other type returns the resolved plain text as is.
        if (msgType == (int)GroupChatMsgType.SystemEvent)
        {
            return ImAutoClearService.ResolveGroupSystemDisplayText(groupId, plain, applyLocalSetting: false);
        }

        return plain;
    }

    /// <summary>
    /// Display names resolve to SelfDisplayName for the account itself, then to the friend's name,
    /// and finally to the raw uid.
    /// </summary>
    private static FaceReplyAvatarLoadContext CreateFaceReplyAvatarLoadContext(ChatMessageMapContext context)
    {
        return new FaceReplyAvatarLoadContext
        {
            Dispatcher = context.Dispatcher,
            SelfAvatar = context.SelfAvatar,
            ResolveAvatarFileName = context.ResolveFriendAvatarFileName,
            ResolveDisplayName = uid =>
            {
                if (string.Equals(uid, context.AccountUid, StringComparison.Ordinal))
                {
                    return context.SelfDisplayName;
                }

                return context.ResolveFriend(uid)?.Name ?? uid;
            }
        };
    }


    public static List<Message> ExtractFriendMessages(
        ChatMessagePageResult<FriendChatMessageRecord> page,
        string peerUid,
        ChatMessageMapContext context)
    {
        // Read-receipt records and expired records are filtered out before mapping; the remaining
        // records keep their page order.
        return page.Items
            .Where(record => record.MsgType != MobileTcpConst.MsgTypeRead)
            .Where(record => !IsExpiredRecord(record.ExpireTime))
            .Select(record => MapFriendRecord(record, peerUid, context))
            .ToList();
    }

    public static List<Message> ExtractGroupMessages(
        ChatMessagePageResult<GroupChatMessageRecord> page,
        string groupId,
        ChatMessageMapContext context)
    {
        return page.Items
            .Where(record => record.MsgType != MobileTcpConst.MsgTypeRead)
            .Where(record => !IsExpiredRecord(record.ExpireTime))
            .Select(record => MapGroupRecord(record, groupId, context))
            .ToList();
    }

    /// <summary>
    /// An ExpireTime of 0 means the record never expires.
    /// </summary>
    private static bool IsExpiredRecord(long expireTime)
    {
        if (expireTime == 0)
        {
            return false;
        }

        // Compared with server time in milliseconds, inclusively: an ExpireTime of 5000 is already
        // expired when ServerClock.NowMs() returns 5000.
        return expireTime <= ServerClock.NowMs();
    }
}
