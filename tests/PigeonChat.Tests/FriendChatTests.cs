/*
 * Exercises friend chat end to end against a local chat server and a local HTTP API. Each test
 * logs in a fresh account, and post-login sync then fills the local store from the routes set up
 * in the constructor. Sends are checked three ways: as uploads on the API, as frames the chat
 * server receives, and as rows in the local store. Frames pushed by the server are checked through
 * the service events they raise, and every handler is removed in finally. Dispose resets the login
 * session before it closes both servers.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using PigeonChat.Infrastructure;
using PigeonChat.LocalDb;
using PigeonChat.Models;
using PigeonChat.MobileTcp;
using PigeonChat.MobileTcp.Models;
using PigeonChat.Services;
using Xunit;

namespace PigeonChat.Tests;

/// <summary>
/// A logged-in session against the local chat server and HTTP API: the roster names one friend
/// (with a key pair of its own) and one group, and history holds one message from the friend.
/// </summary>
[Collection("LocalServers")]
public sealed class FriendChatTests : IDisposable
{
    /// <summary>
    /// Created once for the class and shared by all its tests. The self pair goes into the session
    /// and the friend's public half into the roster, so tests can decrypt with either private half.
    /// </summary>
    private static readonly (string Public, string Private) SelfKeys = NewKeys();
    private static readonly (string Public, string Private) FriendKeys = NewKeys();

    private readonly LocalImServer _im = new();
    private readonly LocalHttpApi _api = new();
    private readonly string _uid;
    /// <summary>
    /// A random eight-digit id keeps each test's friend apart from rows that other tests leave in
    /// the shared store.
    /// </summary>
    private readonly string _friend = Random.Shared.Next(10_000_000, 99_999_999).ToString();
    private readonly string _group = "g" + Random.Shared.Next(10_000_000, 99_999_999);
    /// <summary>
    /// Five minutes in the past; the post-login test expects this value back unchanged as the
    /// conversation's DateMs.
    /// </summary>
    private readonly long _historyMs = DateTimeOffset.UtcNow.AddMinutes(-5).ToUnixTimeMilliseconds();

    public FriendChatTests()
    {
        _uid = TestLocalDb.NewAccount();
        // The session holds this account's keys before login, because sends also encrypt a copy
        // for the account itself.
        MobileTcpDebugLoginSettings.ApplyAuthenticatedSession("token", new JsonObject
        {
            ["user_uid"] = _uid,
            ["public_key"] = SelfKeys.Public,
            ["private_key"] = SelfKeys.Private
        });
        // The first route returns one friend carrying FriendKeys' public key. The second returns
        // one group named Team and owned by this account. The third returns one history row from
        // the friend with _historyMs and the text "hi from history".
        _api.Route(1008, 2, 7, _ => new JsonArray(new JsonObject
            {
                ["user_uid"] = _friend, ["nickname"] = "Bob", ["is_friend"] = 1, ["public_key"] = FriendKeys.Public
            }))
            .Route(1016, 25, 7, _ => new JsonArray(new JsonObject
            {
                ["g_id"] = _group, ["g_name"] = "Team", ["g_owner_user_uid"] = _uid, ["is_in_group"] = "1"
            }))
            .Route(1008, 26, 9, _ => new JsonArray(new JsonArray(
                _friend, "Bob", "", _uid, "Me", "", "0", "0", "hi from history", "", "",
                _historyMs.ToString(), "", "", "hist-" + _friend, "")));
    }

    [Fact]
    public async Task PostLoginSync_FillsFriendGroupAndConversationTables()
    {
        // Logging in runs post-login sync against the routes above; each count of one comes from a
        // route returning a single row.
        await LogInAsync();

        using var ctx = LocalDbContext.Open(_uid);
        Assert.Equal(1, FriendRepository.CountFriends(ctx.Connection, _uid));
        Assert.Equal(1, GroupRepository.CountGroups(ctx.Connection, _uid));
        // Single with a predicate fails if the friend's conversation is stored twice.
        var conversation = Assert.Single(LocalDbService.LoadConversations(_uid), c => c.DataId == _friend);
        Assert.Equal(_historyMs, conversation.DateMs);
        Assert.Contains(LocalDbService.LoadFriendMessages(_uid, _friend), m => m.Text == "hi from history");
    }

    [Fact]
    public async Task TextImageAndFile_ToAFriend_ReachTheServerAndTheLocalStore()
    {
        await LogInAsync();
        var send = new ChatSendService();
        var target = new ChatSendTarget { SessionId = _friend, DisplayName = "Bob", AlarmType = 4 };
        var localFile = Path.Combine(TestEnvironment.Root, "report-" + _friend + ".pdf");
        // The same four bytes serve as the source for both the image and the file; only routes,
        // frames and stored rows are checked, never the content.
        await File.WriteAllBytesAsync(localFile, new byte[] { 1, 2, 3, 4 });

        var text = await send.SendTextAsync(target, "hello Bob", "Me");
        // Image and file fingerprints are chosen here and also embedded in their server paths,
        // while the text send makes its own and returns it.
        var imageFp = Protocal.GenFingerPrint();
        var image = await send.SendImageAsync(target, new ImageMeta { PhotoName = "img.jpg", PhotoWidth = 1, PhotoHeight = 1 }, localFile,
            $"{_uid}/{_friend}/{imageFp}_img.jpg", "Me", imageFp);
        var fileFp = Protocal.GenFingerPrint();
        var filePath = $"{_uid}/{_friend}/{fileFp}_report.pdf";
        var file = await send.SendFileAsync(target, new FileMeta { FileName = filePath, FileLength = 4 }, localFile,
            filePath, "Me", fileFp);

        Assert.True(text.Success, text.ErrorMessage);
        Assert.True(image.Success, image.ErrorMessage);
        Assert.True(file.Success, file.ErrorMessage);
        // The sends were awaited above, so the uploads they needed have already reached the API.
        Assert.Contains(_api.Requests, r => r.Path == "/MsgImageUploader");
        Assert.Contains(_api.Requests, r => r.Path == "/BigFileUploader" && r.Body.Contains(filePath));
        // Each fingerprint is paired with the message type its frame must carry: 0 for text, 1 for
        // image, 5 for file.
        foreach (var (fp, type) in new[] { (text.FingerPrint!, 0), (imageFp, 1), (fileFp, 5) })
        {
            var frame = await _im.WaitForAsync(p => p.FingerPrint == fp);
            Assert.Equal((UserProtocalsType.Mt03OfChattingMessage, _friend), (frame.Typeu, frame.To));
            var body = MsgBody4Friend.FromJson(frame.DataContent!)!;
            Assert.Equal(type, body.MessageType);
            // Readable by the friend, and by this account's other devices through "s".
            var forFriend = RsaEncryptionHelper.DecryptMessage(body.Message, FriendKeys.Private);
            // Decrypting m with the friend's private key and s with this account's private key
            // must give the same plaintext.
            Assert.Equal(forFriend, RsaEncryptionHelper.DecryptMessage(body.SyncMessage, SelfKeys.Private));
        }

        Assert.Equal("hello Bob", RsaEncryptionHelper.DecryptMessage(
            MsgBody4Friend.FromJson((await _im.WaitForAsync(p => p.FingerPrint == text.FingerPrint)).DataContent!)!.Message,
            FriendKeys.Private));
        var stored = LocalDbService.LoadFriendMessages(_uid, _friend);
        // The text row stores the plaintext, and the file row's stored text must contain the
        // server path.
        Assert.Contains(stored, m => m.FingerPrint == text.FingerPrint && m.Text == "hello Bob");
        Assert.Contains(stored, m => m.FingerPrint == imageFp);
        Assert.Contains(stored, m => m.FingerPrint == fileFp && m.Text.Contains(filePath));
    }

    [Fact]
    public async Task VoipRecord_IsStoredListedAndSentUnderOneFingerprint_OrMarkedFailed()
    {
        await LogInAsync();
        var send = new ChatSendService();
        var meta = new VoipRecordMeta { VoipType = 1, RecordType = 3, Duration = 65 };
        // The caller chooses the fingerprint, and the frame, the stored row and the conversation
        // must all carry this same one.
        var fp = Protocal.GenFingerPrint();

        var result = await send.SendVoipRecordAsync(
            new ChatSendTarget { SessionId = _friend, DisplayName = "Bob", AlarmType = MobileTcpConst.AlarmTypeFriendChat }, meta, "Me", fp);

        Assert.True(result.Success, result.ErrorMessage);
        var body = MsgBody4Friend.FromJson((await _im.WaitForAsync(p => p.FingerPrint == fp)).DataContent!)!;
        Assert.Equal(MobileTcpConst.MsgTypeVoipRecord, body.MessageType);
        // The frame body is meta.ToJson() encrypted for the friend, while the stored row keeps the
        // same JSON in clear.
        Assert.Equal(meta.ToJson(), RsaEncryptionHelper.DecryptMessage(body.Message, FriendKeys.Private));
        Assert.Contains(LocalDbService.LoadFriendMessages(_uid, _friend),
            m => m.FingerPrint == fp && m.MsgType == MobileTcpConst.MsgTypeVoipRecord && m.Text == meta.ToJson());
        var conversation = Assert.Single(LocalDbService.LoadConversations(_uid), c => c.DataId == _friend);
        Assert.Equal((fp, VoipRecordMeta.FormatPreviewText(meta)), (conversation.FingerPrint, conversation.PreviewContent));

        // No key to encrypt for: the stored row stays and is marked failed.
        var noKeyPeer = Random.Shared.Next(10_000_000, 99_999_999).ToString();
        var failedFp = Protocal.GenFingerPrint();
        var failed = await send.SendVoipRecordAsync(
            new ChatSendTarget { SessionId = noKeyPeer, DisplayName = "Eve", AlarmType = MobileTcpConst.AlarmTypeFriendChat }, meta, "Me", failedFp);
        Assert.False(failed.Success);
        // Single also shows that the failed send stored exactly one row for that peer.
        Assert.Equal(2, Assert.Single(LocalDbService.LoadFriendMessages(_uid, noKeyPeer)).SendStatus);
    }

    [Fact]
    public async Task IncomingFriendMessage_IsParsedAndStored()
    {
        await LogInAsync();
        // Continuations run asynchronously so the test does not resume on the thread that raises
        // the event.
        var received = new TaskCompletionSource<ImIncomingFriendMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnFriendMessage(ImIncomingFriendMessage m) => received.TrySetResult(m);
        MobileTcpDebugLoginService.Instance.FriendMessageReceived += OnFriendMessage;
        try
        {
            // Encrypted with this account's public key, since the frame is addressed to this
            // account.
            var body = MsgBody4Friend.CreateText(_friend, _uid, RsaEncryptionHelper.EncryptMessage("are you there?", SelfKeys.Public)!);
            await _im.PushAsync(new Protocal
            {
                Type = 2, Typeu = UserProtocalsType.Mt03OfChattingMessage, From = _friend, To = _uid, QoS = true,
                FingerPrint = Protocal.GenFingerPrint(), DataContent = body.ToJson(), Sm = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            });

            var incoming = await received.Task.WaitAsync(TimeSpan.FromSeconds(5));
            // IsSelfMultiDeviceSync is false because the frame comes from the friend, not from
            // another device of this account.
            Assert.Equal(("are you there?", _friend, false), (incoming.PlainText, incoming.FromUserId, incoming.IsSelfMultiDeviceSync));

            // As the message coordinator stores it.
            var result = LocalDbService.TryPersistInboundFriendMessageBundle(incoming, "Bob", "Bob", incoming.ServerTimestamp, false, true, false);
            Assert.True(result.Succeeded);
            Assert.Contains(LocalDbService.LoadFriendMessages(_uid, _friend),
                m => m.FingerPrint == incoming.FingerPrint && m.Text == "are you there?");
        }
        finally
        {
            // Instance is shared across tests, so the handler is removed even when an assert
            // fails.
            MobileTcpDebugLoginService.Instance.FriendMessageReceived -= OnFriendMessage;
        }
    }

    [Fact]
    public async Task Presence_SeededFromTheRoster_FollowsOnlineAndOfflineNotices_AcrossRosterReloads()
    {
        await LogInAsync();
        // Notices arrive on the connection's thread, so a blocking collection hands them to the
        // test with a timeout.
        var changes = new System.Collections.Concurrent.BlockingCollection<(string Uid, int Status)>();
        void OnChanged(string uid, int status) => changes.Add((uid, status));
        // As the main window reads the roster and listens for notices.
        void ReloadRoster() => ImPresenceService.SeedFromRoster(LocalDbService.LoadPostLoginSync(_uid).Friends);
        ImPresenceService.LiveStatusChanged += OnChanged;
        try
        {
            ReloadRoster();
            // Seeding from the synced roster leaves the friend offline until a notice arrives.
            Assert.False(ImPresenceService.IsOnline(_friend));

            // A server frame from "0" whose data names the friend under onlineUid.
            await _im.PushAsync(new Protocal { Type = 2, Typeu = 1, From = "0", To = _uid, DataContent = "{\"onlineUid\":\"" + _friend + "\"}" });
            Assert.True(changes.TryTake(out var online, TimeSpan.FromSeconds(5)));
            Assert.Equal((_friend, ImPresenceService.LiveStatusOnline), online);
            // A roster reload keeps a confirmed online state even where the store still reads 0.
            ReloadRoster();
            Assert.True(ImPresenceService.IsOnline(_friend));

            // The offline notice clears the state that the reload above kept.
            await _im.PushAsync(new Protocal { Type = 2, Typeu = 2, From = "0", To = _uid, DataContent = "{\"offlineUid\":\"" + _friend + "\"}" });
            Assert.True(changes.TryTake(out var offline, TimeSpan.FromSeconds(5)));
            Assert.Equal((_friend, ImPresenceService.LiveStatusOffline), offline);
            Assert.False(ImPresenceService.IsOnline(_friend));
        }
        finally
        {
            ImPresenceService.LiveStatusChanged -= OnChanged;
        }
    }

    [Fact]
    public async Task RemovedFromAGroupByTheServer_DropsTheStoredGroup_AndHandsOnTheHint()
    {
        await LogInAsync();
        var left = new TaskCompletionSource<(string, string?)>(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnLeft(string gid, string? hint) => left.TrySetResult((gid, hint));
        ImGroupLeaveService.GroupLeft += OnLeft;
        try
        {
            // The notice names this account as the removed member of the group that the roster
            // route created.
            var notice = new GroupSystemMessage { Sort = 3, RemovedUid = "777", RemovedNickName = "Owner", BeRemovedUid = _uid };
            await _im.PushAsync(new Protocal
            {
                Type = 2, Typeu = 66, From = "0", To = _uid, FingerPrint = Protocal.GenFingerPrint(),
                DataContent = new MsgBody4Group { FromUserId = "777", ToGroupId = _group, Message = AppJson.Serialize(notice) }.ToJson()
            });

            // The hint handed on is FormatKickedHint applied to "Team", the name the roster gave
            // the group.
            Assert.Equal((_group, ImGroupLeaveService.FormatKickedHint("Team")), await left.Task.WaitAsync(TimeSpan.FromSeconds(5)));
            Assert.DoesNotContain(LocalDbService.LoadPostLoginSync(_uid).Groups, g => g.GroupId == _group);
        }
        finally
        {
            ImGroupLeaveService.GroupLeft -= OnLeft;
        }
    }

    [Fact]
    public async Task BlockingAFriend_DropsTheStoredChatAndItsRow()
    {
        await LogInAsync();
        // History sync stored one message from the friend, so the later Empty shows that blocking
        // removed it.
        Assert.NotEmpty(LocalDbService.LoadFriendMessages(_uid, _friend));
        // The id with a leading zero finds the friend row by its digits only.
        Assert.True(await ImBlockUserService.SetBlockedAsync("0" + _friend, true));

        // Both calls must report true; the chat and its conversation row are checked only after
        // this second call.
        Assert.True(await ImBlockUserService.SetBlockedAsync(_friend, true));
        Assert.Empty(LocalDbService.LoadFriendMessages(_uid, _friend));
        Assert.DoesNotContain(LocalDbService.LoadConversations(_uid), c => c.DataId == _friend);
    }

    [Fact]
    public void ParseIncoming_ReadsOwnCopiesFromS_AndLeavesOtherFramesToTheOtherParsers()
    {
        // Frames built here are parsed directly, with no login or server involved.
        Protocal Frame(MsgBody4Friend body, int typeu = UserProtocalsType.Mt03OfChattingMessage) =>
            new() { Type = 2, Typeu = typeu, FingerPrint = Protocal.GenFingerPrint(), DataContent = body.ToJson() };

        // A copy of our own message from another device: "m" is for the friend, "s" for us.
        var own = MsgBody4Friend.CreateText(_uid, _friend, RsaEncryptionHelper.EncryptMessage("sent elsewhere", FriendKeys.Public)!);
        own.SyncMessage = RsaEncryptionHelper.EncryptMessage("sent elsewhere", SelfKeys.Public);
        var parsedOwn = ImFriendChatService.ParseIncoming(Frame(own))!;
        // ToUserId is the friend because the other device sent the message to them; the text comes
        // from s, decrypted with this account's own key.
        Assert.Equal(("sent elsewhere", true, _friend), (parsedOwn.PlainText, parsedOwn.IsSelfMultiDeviceSync, parsedOwn.ToUserId));

        // Typing carries no text worth reading and still arrives.
        Assert.Equal(MobileTcpConst.MsgTypeTyping,
            ImFriendChatService.ParseIncoming(Frame(MsgBody4Friend.CreatePayload(_friend, _uid, "", MobileTcpConst.MsgTypeTyping)))!.MessageType);

        // Each frame below must be refused with null: one with the temp-chat frame type, one with
        // a gift payload, and one whose ChatType marks a group.
        var text = MsgBody4Friend.CreateText(_friend, _uid, "plain");
        Assert.Null(ImFriendChatService.ParseIncoming(Frame(text, UserProtocalsType.Mt43OfTempChatMsgServerToB)));
        Assert.Null(ImFriendChatService.ParseIncoming(Frame(MsgBody4Friend.CreatePayload(_friend, _uid, "gift", MobileTcpConst.MsgTypeGiftSend))));
        // Changing ChatType on the same body is enough to move it out of friend-chat parsing.
        text.ChatType = MobileTcpConst.ChatTypeGroupInt;
        Assert.Null(ImFriendChatService.ParseIncoming(Frame(text)));
    }

    private Task LogInAsync() => LocalImServer.LogInAsync(_uid);

    private static (string Public, string Private) NewKeys()
    {
        // Produces 2048-bit keys exported as Base64 SubjectPublicKeyInfo and PKCS#8, the forms the
        // session and the roster carry here.
        using var rsa = RSA.Create(2048);
        return (Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo()), Convert.ToBase64String(rsa.ExportPkcs8PrivateKey()));
    }

    public void Dispose()
    {
        // The login service is a shared singleton, so its session is reset before the servers it
        // talks to are disposed.
        MobileTcpDebugLoginService.Instance.ResetForAuthenticatedSession();
        _im.Dispose();
        _api.Dispose();
    }
}
