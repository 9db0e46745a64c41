using PigeonChat.Models;
using PigeonChat.MobileTcp;
using PigeonChat.MobileTcp.Models;
using Xunit;
using static PigeonChat.MobileTcp.ChatMessageActionId;

namespace PigeonChat.Tests;

/// <summary>
/// The message right-click menu as ChatMessageContextMenuService builds it for MessageActionPopup:
/// which actions show and in which order, and when the face-reply row shows.
/// </summary>
public sealed class ChatMessageMenuTests
{
    private static readonly ChatMessageMenuContext Chat = new() { SessionId = "2001", LocalUserId = "1001" };

    private static readonly long Now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    private static int[] Ids(Message message, ChatMessageMenuContext? context = null) =>
        ChatMessageMenuBuilder.Build(message, context ?? Chat).Actions.Select(a => a.ActionId).ToArray();

    [Fact]
    public void TextMessage_ShowsActionsInMenuOrder_WithFaceRow_AndEditOnlyForOwnSentWithin72Hours()
    {
        var model = ChatMessageMenuBuilder.Build(new Message { Type = 1, SenderId = "2001", Content = "hi", DateMs = Now }, Chat);
        Assert.Equal(new[] { Quote, Copy, Forward, MultiSelect, Delete }, model.Actions.Select(a => a.ActionId));
        Assert.Equal(Delete, model.Actions.Single(a => a.IsDelete).ActionId);
        Assert.True(model.ShowReactionFaces);
        Assert.Equal(ReplyFaceCatalog.Entries.Select(f => f.FileName), model.ReactionFaces.Select(f => f.FileName));

        var sent = new Message { Type = 0, SenderId = "1001", SendStatus = 1, Content = "hi", DateMs = Now };
        Assert.Equal(new[] { Quote, Copy, Forward, MultiSelect, Edit, Delete }, Ids(sent));
        sent.DateMs = Now - 73L * 3600 * 1000;
        Assert.DoesNotContain(Edit, Ids(sent));
        sent.DateMs = 0;
        Assert.Contains(Edit, Ids(sent));
        sent.SenderId = "1002";
        Assert.DoesNotContain(Edit, Ids(sent));
    }

    [Fact]
    public void UnsentAndVoiceMessages_LoseForwardAndFaceRow()
    {
        // Failed (2) and still sending (0) texts: no quote, forward or faces; only the failed one loses edit.
        var failed = new Message { Type = 0, SenderId = "1001", SendStatus = 2, Content = "hi", DateMs = Now };
        Assert.Equal(new[] { Copy, Delete }, Ids(failed));
        Assert.False(ChatMessageMenuBuilder.Build(failed, Chat).ShowReactionFaces);
        Assert.Equal(new[] { Copy, Edit, Delete }, Ids(new Message { Type = 0, SendStatus = 0, Content = "hi", DateMs = Now }));

        // Voice is quoted but never forwarded or copied; its type is inferred from the voice file
        // when MsgType is 0, and a failed outgoing voice cannot be quoted.
        var voice = new Message { Type = 1, VoiceFileName = "a.amr" };
        Assert.Equal(2, ChatMessageMenuRules.ResolveMsgType(voice));
        Assert.Equal(new[] { Quote, Delete }, Ids(voice));
        Assert.False(ChatMessageMenuBuilder.Build(voice, Chat).ShowReactionFaces);
        Assert.Equal(new[] { Delete }, Ids(new Message { Type = 0, MsgType = 2, SendStatus = 2 }));
    }

    [Fact]
    public void SystemNotificationChat_OffersOnlyDelete_AndControlMessagesOfferNothing()
    {
        var system = new ChatMessageMenuContext { SessionId = "100000", LocalUserId = "1001" };
        var model = ChatMessageMenuBuilder.Build(new Message { Type = 1, Content = "notice", DateMs = Now }, system);
        Assert.Equal(new[] { Delete }, model.Actions.Select(a => a.ActionId));
        Assert.False(model.ShowReactionFaces);

        // Nothing to show, so ChatMessageContextMenuService opens no popup at all.
        var control = ChatMessageMenuBuilder.Build(new Message { Type = 1, MsgType = 90 }, Chat);
        Assert.Empty(control.Actions);
        Assert.False(control.ShowReactionFaces);
    }
}
