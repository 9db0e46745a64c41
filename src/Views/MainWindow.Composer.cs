/*
 * Connects ChatComposerViewModel to the window and keeps outgoing messages in the chat. Each send
 * shows a row at once, built by BuildOutgoingRow and placed by AppendOutgoingRow. The row's
 * SendStatus then moves from 0 to 1 on a receipt (OnSendStatusChanged) or to 2 on failure. Media,
 * stickers and cards get their fingerprint before sending. Text rows get theirs afterwards,
 * matched in FIFO order through _rowsAwaitingFingerPrint by BindOutgoingFingerPrint, or marked
 * failed by ShowComposerMessage. Every send time comes from PrepareOutgoingDateMs, and callbacks
 * that arrive off the UI thread go through RunOnUi.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using PigeonChat.LocalDb;
using PigeonChat.Localization;
using PigeonChat.MobileTcp;
using PigeonChat.MobileTcp.Models;
using PigeonChat.Models;
using PigeonChat.Services;
using PigeonChat.Utils;
using PigeonChat.ViewModels;

namespace PigeonChat.Views;

/// <summary>
/// The composer under the chat: the callbacks ChatComposerViewModel calls into the window, the
/// optimistic outgoing rows, media uploads, voice recording, stickers and contact cards.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Assigned in InitializeComposer; every other member here assumes that has already run.
    /// </summary>
    private ChatComposerViewModel _composer = null!;
    private readonly ChatSendService _chatSendService = new();
    /// <summary>
    /// Created on the first recording and reused afterwards; it is disposed when the window closes.
    /// </summary>
    private ImVoiceRecorder? _voiceRecorder;

    /// <summary>
    /// Text rows appended before the send returns its fingerprint, oldest first; each send that
    /// ends binds the oldest one, or marks it failed (sends run in the order they were queued).
    /// </summary>
    private readonly Queue<(Message Row, ChatSendTarget Target)> _rowsAwaitingFingerPrint = new();

    /// <summary>
    /// The callbacks are the only way the view model reaches window state. The close actions
    /// unsubscribe the static status event, so a closed window stops receiving status changes, and
    /// they also stop voice playback.
    /// </summary>
    partial void InitializeComposer()
    {
        _composer = new ChatComposerViewModel(_chatSendService, new ChatComposerCallbacks
        {
            GetSendContext = BuildSendContext,
            PrepareOutgoingTextDateMs = () => PrepareOutgoingDateMs(ResolveSendTarget()),
            OptimisticAppendText = OptimisticAppendText,
            RefreshConversationList = sessionId => RunOnUi(() => RefreshMessageConversationList(sessionId)),
            ShowLocalized = ShowComposerMessage,
            LegacySendText = LegacySendText,
            GetSenderDisplayName = () => SelfDisplayName,
            GetAccountUid = () => MobileTcpDebugLoginSettings.LoginUserId,
            GetActiveUiMessages = () => (IList<Message>?)_session.ActivePager?.Messages ?? new List<Message>(),
            ExitEditMode = ExitEditMode,
            OnEditApplied = OnEditApplied,
            OnEditSendFailed = OnEditSendFailed,
            ValidateChatTarget = ValidateChatTarget,
            SendPendingComposeItemAsync = SendPendingComposeItemAsync,
            StartVoiceRecording = StartVoiceRecording,
            ExitVoiceRecordingMode = ExitVoiceRecordingMode,
            FinishVoiceRecording = showCancelHint => _ = FinishVoiceRecordingAsync(showCancelHint),
            FocusComposeInput = FocusComposeInput,
            OnComposeDraftSourcesChanged = OnComposeDraftSourcesChanged,
            BindOutgoingFingerPrint = BindOutgoingFingerPrint
        });
        _shell.AttachComposer(_composer);
        _detachOnClose.Add(() => _voiceRecorder?.Dispose());
        ChatMessageQosDeliveryHelper.SendStatusChanged += OnSendStatusChanged;
        _detachOnClose.Add(() =>
        {
            ChatMessageQosDeliveryHelper.SendStatusChanged -= OnSendStatusChanged;
            ImVoicePlayer.Stop();
        });
    }

    /// <summary>
    /// A server receipt (1) or a lost or failed send (2), raised off the UI thread: every loaded
    /// row with that fingerprint takes the state on the UI thread.
    /// </summary>
    private void OnSendStatusChanged(string fingerPrint, int sendStatus)
    {
        RunOnUi(() =>
        {
            // Every loaded session is searched, not only the open one, because the receipt may
            // belong to a chat the user has since left.
            foreach (var messages in _session.MessagesMap.Values)
            {
                foreach (var row in messages)
                {
                    // An exact ordinal match. A text row that is still waiting has no fingerprint
                    // and is not matched until BindOutgoingFingerPrint sets one.
                    if (string.Equals(row.FingerPrint, fingerPrint, StringComparison.Ordinal))
                    {
                        row.SendStatus = sendStatus;
                    }
                }
            }
        });
    }

    private ChatSendSelectionContext BuildSendContext()
    {
        var selected = SelectedConversation;
        // The selected row names the active chat only while it is that chat.
        var activeName = selected != null && _session.IsActiveConversation(selected) ? selected.Name : null;
        return new ChatSendSelectionContext
        {
            UseImMode = ChatSessionViewModel.UseImMode,
            WithFriend = _session.WithFriend,
            FriendListSelectedIndex = ConversationList.SelectedIndex,
            GroupListSelectedIndex = ConversationList.SelectedIndex,
            ConversationCount = ConversationList.Items.Count,
            SelectedConversation = selected,
            ActiveDataId = _session.ActiveDataId,
            ActiveIsSingleChat = _session.ActiveIsSingleChat,
            ActiveAlarmType = _session.ActiveAlarmType,
            ActiveDisplayName = activeName,
            LegacyFriends = _shell.Friends,
            LegacyGroups = _shell.Groups
        };
    }

    private ChatSendTarget? ResolveSendTarget() => ChatSendContextResolver.ResolveCurrentTarget(BuildSendContext());

    /// <summary>
    /// The send time of a new outgoing row: the server clock, kept after the session's last stored
    /// message so the row sorts last; the send service persists under the same value.
    /// </summary>
    private static long PrepareOutgoingDateMs(ChatSendTarget? target)
    {
        var now = ServerClock.NowMs();
        // With no resolvable target the raw server time is returned without any ordering against
        // stored messages.
        if (target == null)
        {
            return now;
        }

        var accountUid = MobileTcpDebugLoginSettings.LoginUserId;
        return target.IsGroup
            ? ChatMessageDateOrder.EnsureMonotonicForGroup(accountUid, target.SessionId, now)
            : ChatMessageDateOrder.EnsureMonotonicForPeer(accountUid, target.SessionId, now);
    }

    private void RunOnUi(Action action)
    {
        // On the UI thread the action runs inline before RunOnUi returns. Otherwise it is queued
        // with BeginInvoke and runs later, so callers cannot count on it having finished.
        if (Dispatcher.CheckAccess())
        {
            action();
        }
        else
        {
            Dispatcher.BeginInvoke(action);
        }
    }

    private Message BuildOutgoingRow(ChatSendTarget target, int msgType, string payload, string? fingerPrint, long dateMs)
    {
        var row = new Message
        {
            Username = SelfDisplayName,
            Type = 0,
            SendTime = FormatImMessageTime(dateMs),
            DateMs = dateMs,
            UserAvatar = _selfAvatar
        };
        ChatMessageUiHelper.ApplyPayload(row, msgType, payload, playLottieWhenShown: msgType == MobileTcpConst.ChatMsgTypeLottie);
        // Status 0 is "sending" until the delivery receipt arrives.
        ChatMessageMetadataHelper.Apply(row, msgType, fingerPrint, MobileTcpDebugLoginSettings.LoginUserId, sendStatus: 0);
        if (target.IsGroup)
        {
            // Group rows also carry their own fingerprint as the parent fingerprint.
            row.ParentFingerPrint = fingerPrint;
        }

        return row;
    }

    /// <summary>
    /// Puts an outgoing row into the target's loaded message list (a chat not loaded picks it up
    /// from the database when opened) and scrolls the open chat to it.
    /// </summary>
    private void AppendOutgoingRow(ChatSendTarget target, Message row)
    {
        var cacheKey = target.IsGroup
            ? ChatSessionViewModel.ResolveGroupMessageCacheKey(target.SessionId)
            : ChatSessionViewModel.ResolveMessageCacheKey(target.SessionId);
        // When the target's pager is not loaded, nothing is added here; the caller still updates
        // the row object, but it is not in any list.
        if (!_session.TryGetPager(cacheKey, out var pager) || pager is not { IsLoaded: true })
        {
            return;
        }

        // Checked before the append. If grouping was current, the new count is marked as applied
        // after the tail is regrouped; otherwise it is left stale for a later full pass.
        var groupingWasCurrent = pager.IsBubbleGroupingCurrent(pager.Messages.Count);
        pager.AppendLatestMessage(row);
        ChatBubbleLayoutHelper.ApplyGroupingTail(pager.Messages, target.IsGroup);
        if (groupingWasCurrent)
        {
            pager.MarkBubbleGroupingApplied(pager.Messages.Count);
        }

        if (ReferenceEquals(pager, _session.ActivePager))
        {
            // Finds the ListBox showing this pager's collection, so only the open chat scrolls.
            var list = MessagePaneContainer.Children.OfType<ListBox>()
                .FirstOrDefault(l => ReferenceEquals(l.ItemsSource, pager.Messages));
            list?.ScrollIntoView(row);
        }
    }

    private void OptimisticAppendText(string content, string time, QuoteMeta? quoteMeta, long dateMs)
    {
        var target = ResolveSendTarget();
        if (target == null)
        {
            return;
        }

        // Built without a fingerprint; BindOutgoingFingerPrint sets it once the send returns one.
        var row = BuildOutgoingRow(target, MobileTcpConst.ChatMsgTypeText, content, null, dateMs);
        // The time text comes from the view model rather than from formatting dateMs.
        row.SendTime = time;
        ChatMessageQuoteUiHelper.Apply(row, quoteMeta);
        // Queued even when the target's pager is not loaded, so there is one queue entry per text
        // send and later bindings stay in step.
        _rowsAwaitingFingerPrint.Enqueue((row, target));
        AppendOutgoingRow(target, row);
    }

    /// <summary>
    /// Called from the send thread once the text is stored and sent; the row gets its fingerprint
    /// on the UI thread, after the append queued with it, and the list shows the new preview.
    /// </summary>
    private void BindOutgoingFingerPrint(string fingerPrint)
    {
        RunOnUi(() =>
        {
            // For example, with queue [A, B] the first fingerprint goes to A and the second to B.
            // A row already failed by ShowComposerMessage has left the queue.
            while (_rowsAwaitingFingerPrint.Count > 0)
            {
                var (row, target) = _rowsAwaitingFingerPrint.Dequeue();
                if (!string.IsNullOrWhiteSpace(row.FingerPrint))
                {
                    // Entries that already have a fingerprint are dropped, and the loop moves on
                    // to the next one.
                    continue;
                }

                row.FingerPrint = fingerPrint;
                if (target.IsGroup)
                {
                    row.ParentFingerPrint = fingerPrint;
                }

                RefreshMessageConversationList(target.SessionId);
                // Only one row is bound per fingerprint; the rest stay queued for their own sends.
                return;
            }
        });
    }

    /// <summary>
    /// Only the background text sends report from another thread, and only when that send failed:
    /// such a report also marks the oldest row still waiting for its fingerprint as failed.
    /// </summary>
    private void ShowComposerMessage(string key, string arg)
    {
        // Read before RunOnUi, because inside the lambda the code is always on the UI thread.
        var fromSendThread = !Dispatcher.CheckAccess();
        RunOnUi(() =>
        {
            if (fromSendThread)
            {
                // Drops entries until it reaches the oldest row with no fingerprint, marks that
                // row failed and stops. Rows that already have a fingerprint are discarded on the
                // way.
                while (_rowsAwaitingFingerPrint.Count > 0)
                {
                    var (row, _) = _rowsAwaitingFingerPrint.Dequeue();
                    if (string.IsNullOrWhiteSpace(row.FingerPrint))
                    {
                        row.SendStatus = 2;
                        break;
                    }
                }
            }

            AlertWindow.ShowLocalized(key, arg);
        });
    }

    /// <summary>The socket path of the legacy numeric-id server (only when the IM client is off).</summary>
    private void LegacySendText(ChatSendTarget target, string message, string time)
    {
        // A session id that is not numeric cannot be addressed on the legacy server, so nothing is
        // sent and the box keeps its text.
        if (!int.TryParse(target.SessionId, out var friendId))
        {
            return;
        }

        SocketUtil.GetStream();
        SocketUtil.SendMessage(_user.Id, friendId, message, target.IsGroup ? MessageType.Group : MessageType.Private, time);
        var row = BuildOutgoingRow(target, MobileTcpConst.ChatMsgTypeText, message, null, ServerClock.NowMs());
        // Marked delivered at once, because this path never gets a receipt to move it out of
        // status 0.
        row.SendStatus = 1;
        row.SendTime = time;
        AppendOutgoingRow(target, row);
        // Clearing the composer text is this callback's job on the legacy path.
        _composer.ComposeText = null;
    }

    /// <summary>
    /// Leaves edit mode. With restoreTextMode the composer goes back to an empty text box; without
    /// it the typed text stays and is sent as a new message.
    /// </summary>
    private void ExitEditMode(bool restoreTextMode)
    {
        _composer.ClearEdit();
        if (restoreTextMode)
        {
            _composer.ComposeText = null;
        }
    }

    private void OnEditApplied(ChatEditApplyArgs args)
    {
        ChatMessageEditHelper.ApplyLocalEdit(
            MobileTcpDebugLoginSettings.LoginUserId,
            args.SessionId,
            args.IsGroup,
            args.AlarmType,
            args.FingerPrint,
            args.EditedContent,
            args.UiMessages,
            args.IsGroup ? L10n.S("Main_Me") : null);
        RefreshMessageConversationList(args.SessionId);
    }

    /// <summary>
    /// Nothing was changed before the edit went out, so only the edit is given back to the
    /// composer (when that chat is still open and the box is free) for another try.
    /// </summary>
    private void OnEditSendFailed(ChatEditRestoreArgs args)
    {
        AlertWindow.ShowLocalized("Msg_ImSendFailed", args.ErrorMessage);
        // The edit comes back only when the composer is not already editing, the box is empty, the
        // same chat is open, and it is of the same kind (a one-to-one chat for a one-to-one edit,
        // a group for a group edit).
        if (!_composer.ChatEditMode
            && string.IsNullOrEmpty(_composer.ComposeText)
            && PeerSessionIdHelper.Equals(_session.ActiveDataId, args.SessionId)
            && _session.ActiveIsSingleChat != args.IsGroup)
        {
            _composer.BeginEdit(args.SessionId, args.IsGroup, args.AlarmType, args.FingerPrint, args.OriginContent, args.EditedContent);
        }
    }

    private bool ValidateChatTarget()
    {
        var context = BuildSendContext();
        if (ChatSendContextResolver.ValidateChatTargetSelected(context))
        {
            return true;
        }

        // The hint names a friend or a group depending on which mode the window is in.
        AlertWindow.ShowLocalized(context.WithFriend ? "Msg_SelectFriendToSend" : "Msg_SelectGroupToSend");
        return false;
    }

    private void FocusComposeInput()
    {
        ComposeTextBox.Focus();
        Keyboard.Focus(ComposeTextBox);
        // The caret goes to the end so typing continues after any existing text.
        ComposeTextBox.CaretIndex = ComposeTextBox.Text.Length;
    }

    /// <summary>
    /// The text and attachments are empty now: when the user emptied them here (typing, removing
    /// or sending), the open chat's stored draft and its list marker go too. Changes made while
    /// switching chats, with the focus elsewhere, leave drafts alone.
    /// </summary>
    private void OnComposeDraftSourcesChanged()
    {
        // Returns when text or an attachment remains, or when the keyboard focus is outside the
        // composer (as during a chat switch), so a saved draft survives.
        if (_composer.HasComposeText || _composer.HasPendingImage || !ComposerPanel.IsKeyboardFocusWithin)
        {
            return;
        }

        var conversation = SelectedConversation;
        // Only a selected row that is also the active chat has its draft cleared.
        if (conversation == null || !_session.IsActiveConversation(conversation))
        {
            return;
        }

        // Null text and null images clear both the stored draft and the list marker.
        _conversations.SaveDraft(conversation.AlarmType, conversation.DataId, null, null);
    }

    /// <summary>
    /// Sends one queued attachment: a decodable image as a picture, an mp4 as a short video (the
    /// only video the protocol carries) and anything else as a file.
    /// </summary>
    private async Task SendPendingComposeItemAsync(PendingComposeImage pending)
    {
        var target = ResolveSendTarget();
        if (target == null)
        {
            return;
        }

        try
        {
            // A file with a visual preview that is not a chat image falls through to the mp4 check
            // and, failing that, is sent as a file.
            if (pending.IsVisualPreview && ImImageService.IsChatImageFile(pending.FilePath))
            {
                await SendImageFileAsync(target, pending.FilePath);
            }
            else if (ImShortVideoService.IsMp4File(pending.FilePath))
            {
                await SendVideoFileAsync(target, pending.FilePath);
            }
            else
            {
                await SendAttachedFileAsync(target, pending.FilePath, pending.DisplayName);
            }
        }
        catch (Exception ex)
        {
            // Any failure while preparing or sending is logged and shown; a row appended before
            // the failure stays in the list.
            MobileTcpDebugLoginService.LogStatic("send pending compose item failed: " + ex.Message);
            AlertWindow.ShowLocalized("Msg_ImSendFailed", ex.Message);
        }
    }

    private async Task SendImageFileAsync(ChatSendTarget target, string filePath)
    {
        var fingerPrint = Protocal.GenFingerPrint();
        // Image preparation runs on a worker thread, and this awaits the returned task through
        // Task.Run's unwrapping overload.
        var prepared = await Task.Run(() => ImImageService.PrepareOutgoingAsync(filePath, fingerPrint));
        var pathSegment = ImImageService.BuildPathSegment(
            MobileTcpDebugLoginSettings.LoginUserId, target.SessionId, fingerPrint, prepared.LocalFileName);
        var meta = new ImageMeta { PhotoName = pathSegment, PhotoWidth = prepared.Width, PhotoHeight = prepared.Height };
        var dateMs = PrepareOutgoingDateMs(target);
        var row = BuildOutgoingRow(target, MobileTcpConst.ChatMsgTypeImage, meta.ToJson(), fingerPrint, dateMs);
        // The local cached copy lets the bubble show the picture before the upload finishes.
        row.ImageLocalPath = prepared.LocalCachePath;
        AppendOutgoingRow(target, row);
        // Only a failed send sets status 2; on success the status stays 0 until a receipt arrives
        // through OnSendStatusChanged.
        if (!await _composer.SendImageAsync(target, meta, prepared.LocalCachePath, pathSegment, fingerPrint, dateMs))
        {
            row.SendStatus = 2;
        }
    }

    private async Task SendVideoFileAsync(ChatSendTarget target, string filePath)
    {
        var fingerPrint = Protocal.GenFingerPrint();
        var prepared = await ImShortVideoService.PrepareOutgoingAsync(filePath, fingerPrint);
        var pathSegment = ImShortVideoService.BuildPathSegment(
            MobileTcpDebugLoginSettings.LoginUserId, target.SessionId, fingerPrint, prepared.DurationMd5FileName);
        var meta = new FileMeta
        {
            FileName = pathSegment,
            FileMd5 = prepared.FileMd5,
            FileLength = prepared.FileLength,
            VideoWidth = prepared.VideoWidth,
            VideoHeight = prepared.VideoHeight,
            DurationMs = prepared.DurationMs
        };
        var dateMs = PrepareOutgoingDateMs(target);
        var row = BuildOutgoingRow(target, MobileTcpConst.ChatMsgTypeVideo, meta.ToJson(), fingerPrint, dateMs);
        row.VideoLocalPath = prepared.LocalVideoPath;
        row.VideoThumbLocalPath = prepared.ThumbLocalPath;
        // Set before the append, so the bubble shows the transfer state from its first render.
        row.IsVideoTransferring = true;
        AppendOutgoingRow(target, row);
        // Progress<T> made here reports on the UI thread; the bubble pauses through the gate,
        // which the upload registers under the fingerprint.
        var progress = new Progress<FileDownloadProgress>(p =>
        {
            row.VideoTransferPercent = p.Percent;
            row.VideoTransferSpeedText = p.FormatSpeedText();
        });
        try
        {
            // Each upload gets its own pause gate.
            if (!await _composer.SendShortVideoAsync(target, meta, prepared, pathSegment, fingerPrint, progress, dateMs, new StreamPauseGate()))
            {
                row.SendStatus = 2;
            }
        }
        finally
        {
            // Runs in finally, so even when the send throws, the bubble leaves its transfer and
            // paused states; the exception then reaches SendPendingComposeItemAsync's catch.
            row.IsVideoTransferring = false;
            row.IsVideoUploadPaused = false;
        }
    }

    private async Task SendAttachedFileAsync(ChatSendTarget target, string filePath, string displayName)
    {
        var fingerPrint = Protocal.GenFingerPrint();
        // The hash and length are computed on a worker thread, so large files do not block the UI.
        var (md5, length) = await Task.Run(() =>
            (LocalMediaCrypto.ComputeMd5Hex(filePath), LocalMediaCrypto.GetPlainLength(filePath)));
        // Same "sender/receiver/fingerprint_name" key as the other chat media.
        var pathSegment = $"{MobileTcpDebugLoginSettings.LoginUserId}/{target.SessionId}/{fingerPrint}_{displayName}";
        // FilePath carries the display name, not the local path.
        var meta = new FileMeta { FileName = pathSegment, FileMd5 = md5, FileLength = length, FilePath = displayName };
        var dateMs = PrepareOutgoingDateMs(target);
        var row = BuildOutgoingRow(target, MobileTcpConst.ChatMsgTypeFile, meta.ToJson(), fingerPrint, dateMs);
        // The local path goes on the row itself rather than into the sent metadata.
        row.AttachFileLocalPath = filePath;
        row.IsFileTransferring = true;
        AppendOutgoingRow(target, row);
        var progress = new Progress<FileDownloadProgress>(p =>
        {
            row.FileTransferPercent = p.Percent;
            row.FileTransferSpeedText = p.FormatSpeedText();
        });
        try
        {
            if (!await _composer.SendFileAsync(target, meta, filePath, pathSegment, fingerPrint, dateMs, progress, new StreamPauseGate()))
            {
                row.SendStatus = 2;
            }
        }
        finally
        {
            row.IsFileTransferring = false;
            row.IsFileUploadPaused = false;
        }
    }

    /// <summary>Entering voice mode starts a recording at once.</summary>
    private void StartVoiceRecording()
    {
        try
        {
            // A failure to create or start the recorder is caught below and turns voice mode off
            // again.
            _voiceRecorder ??= new ImVoiceRecorder();
            _voiceRecorder.Start();
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic("voice record start failed: " + ex.Message);
            _composer.VoiceInputMode = false;
            AlertWindow.ShowLocalized("Composer_VoiceRecordFailed", L10n.FormatException(ex));
        }
    }

    /// <summary>Drops a running recording; with restoreTextMode the composer returns to the keyboard.</summary>
    private void ExitVoiceRecordingMode(bool restoreTextMode)
    {
        if (_voiceRecorder?.IsRecording == true)
        {
            // A running clip is stopped with cancel, so it is dropped instead of being kept for
            // sending.
            _voiceRecorder.StopAndEncode(cancel: true);
        }

        if (restoreTextMode)
        {
            _composer.VoiceInputMode = false;
            FocusComposeInput();
        }
    }

    /// <summary>
    /// Stops the recording and sends it; voice mode stays on for the next one. With
    /// showCancelHint the user is told when the clip was not sent (too short or silent).
    /// </summary>
    private async Task FinishVoiceRecordingAsync(bool showCancelHint)
    {
        var recorder = _voiceRecorder;
        // Nothing is running, for example a release after the start failed, so there is nothing to
        // send.
        if (recorder == null || !recorder.IsRecording)
        {
            return;
        }

        // Taken before the encode, so a chat switch meanwhile does not move the clip.
        var target = ResolveSendTarget();
        try
        {
            // Stop and encode run on a worker thread so the UI stays responsive.
            var result = await Task.Run(() => recorder.StopAndEncode());
            if (!result.IsSuccess)
            {
                MobileTcpDebugLoginService.LogStatic("voice not sent status=" + result.Status);
                if (showCancelHint)
                {
                    AlertWindow.ShowLocalized(result.Status == ImVoiceRecorder.VoiceRecordStatus.TooShort
                        ? "Composer_VoiceTooShort"
                        : "TcpErr_VoiceNotFound");
                }

                return;
            }

            // Checked after the encode, so the clip is recorded in full but is not sent while
            // offline.
            if (target == null || !_chatSendService.IsOnline)
            {
                AlertWindow.ShowLocalized("Msg_MobileTcpOffline");
                return;
            }

            var localPath = result.LocalFilePath!;
            var fingerPrint = Protocal.GenFingerPrint();
            // Here the length is the size of the encoded file on disk.
            var (md5, length) = await Task.Run(() => (LocalMediaCrypto.ComputeMd5Hex(localPath), new FileInfo(localPath).Length));
            var pathSegment = ImVoiceService.BuildPathSegment(
                MobileTcpDebugLoginSettings.LoginUserId, target.SessionId, fingerPrint, result.DurationMs, md5, result.Extension);
            var meta = VoiceMeta.Create(pathSegment, result.DurationMs, length);
            var dateMs = PrepareOutgoingDateMs(target);
            var row = BuildOutgoingRow(target, MobileTcpConst.ChatMsgTypeVoice, meta.ToJson(), fingerPrint, dateMs);
            row.VoiceLocalPath = localPath;
            AppendOutgoingRow(target, row);
            if (!await _composer.SendVoiceAsync(target, meta, localPath, pathSegment, fingerPrint, dateMs))
            {
                row.SendStatus = 2;
            }
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic("voice send failed: " + ex.Message);
            AlertWindow.ShowLocalized("Msg_ImSendFailed", ex.Message);
        }
    }

    /// <summary>Hold to talk: pressing starts a recording when none is running.</summary>
    private void RecordVoiceButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // A second press while a clip is running does not start another recording.
        if (_voiceRecorder?.IsRecording != true)
        {
            StartVoiceRecording();
        }
    }

    /// <summary>Releasing sends what was recorded.</summary>
    private void RecordVoiceButton_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        _ = FinishVoiceRecordingAsync(showCancelHint: true);
    }

    /// <summary>Enter sends, Shift+Enter starts a new line, Ctrl+V takes a copied image as an attachment.</summary>
    private void ComposeTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            // Shift+Enter replaces the selection with a newline and puts the caret after it.
            if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
            {
                var start = ComposeTextBox.SelectionStart;
                ComposeTextBox.SelectedText = Environment.NewLine;
                ComposeTextBox.CaretIndex = start + Environment.NewLine.Length;
                return;
            }

            // Enter is handled even when the send command cannot run, so it never inserts a
            // newline by itself.
            if (_composer.SendTextCommand.CanExecute(null))
            {
                _composer.SendTextCommand.Execute(null);
            }

            return;
        }

        // Taken only when the clipboard holds no text, so a normal text paste keeps its default
        // behaviour.
        if (e.Key == Key.V && (Keyboard.Modifiers & ModifierKeys.Control) != 0 && !Clipboard.ContainsText()
            && ClipboardImageHelper.TryGetImage(out var bitmap, out var existingFilePath))
        {
            e.Handled = true;
            // An existing file path is preferred; otherwise the bitmap is saved to a temporary
            // PNG.
            var path = existingFilePath ?? (bitmap != null ? ScreenshotService.SavePngToTemp(bitmap) : null);
            _composer.AddPendingImage(path);
        }
    }

    private void ImageButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Multiselect = true,
            Filter = L10n.S("Main_ImageVideo") + "|*.jpg;*.jpeg;*.png;*.gif;*.mp4"
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        foreach (var file in dialog.FileNames)
        {
            _composer.AddPendingImage(file);
        }
    }

    private async void FileButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Multiselect = true, Filter = L10n.S("Main_File") + "|*.*" };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        foreach (var file in dialog.FileNames)
        {
            // Awaited one at a time, so files join the pending list in the order they were picked.
            await _composer.AddPendingFileAsync(file);
        }
    }

    private void ScreenshotButton_Click(object sender, RoutedEventArgs e)
    {
        var path = ScreenshotService.CaptureWithEditor(this);
        if (!string.IsNullOrWhiteSpace(path))
        {
            _composer.AddPendingImage(path);
        }
    }

    private void LottieButton_Click(object sender, RoutedEventArgs e)
    {
        var recent = LottieRecentStore.GetRecentEntries();
        LottieRecentList.ItemsSource = recent;
        // The recent panel is hidden when nothing has been sent yet.
        LottieRecentPanel.Visibility = recent.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        LottieAllList.ItemsSource = LottieDefaultCatalog.Entries;
        LottiePopup.IsOpen = true;
    }

    private async void LottieItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: LottieEntry entry })
        {
            return;
        }

        LottiePopup.IsOpen = false;
        // The popup closes before the checks, so it is gone even when the send is refused.
        if (!ValidateChatTarget())
        {
            return;
        }

        var target = ResolveSendTarget();
        if (target == null || !_chatSendService.IsOnline)
        {
            AlertWindow.ShowLocalized("Msg_MobileTcpOffline");
            return;
        }

        // The sticker is recorded as recent before sending, so it is listed even when the send
        // fails.
        LottieRecentStore.Record(entry.Name);
        var meta = LottieMeta.FromEntry(entry.Name, entry.DisplayName);
        var fingerPrint = Protocal.GenFingerPrint();
        var dateMs = PrepareOutgoingDateMs(target);
        var row = BuildOutgoingRow(target, MobileTcpConst.ChatMsgTypeLottie, meta.ToJson(), fingerPrint, dateMs);
        AppendOutgoingRow(target, row);
        if (!await _composer.SendLottieAsync(target, meta, fingerPrint, dateMs))
        {
            row.SendStatus = 2;
        }
    }

    private void ContactCardButton_Click(object sender, RoutedEventArgs e)
    {
        // Anchors the menu to the button so it opens there instead of at the mouse.
        ContactCardButton.ContextMenu.PlacementTarget = ContactCardButton;
        ContactCardButton.ContextMenu.IsOpen = true;
    }

    private async void UserCardMenu_Click(object sender, RoutedEventArgs e)
    {
        var items = _shell.Friends
            .Select(f =>
            {
                // A friend with no uid is carded by its numeric Id instead.
                var uid = string.IsNullOrWhiteSpace(f.UserUid) ? f.Id.ToString() : f.UserUid;
                return new ContactCardPickItem
                {
                    Id = uid,
                    Name = f.Name ?? uid,
                    Desc = ContactMeta.BuildDefaultDesc(ContactMeta.TypeUser, uid),
                    CardType = ContactMeta.TypeUser,
                    AvatarFileName = _shell.FriendAvatarFileNames.GetValueOrDefault(uid)
                };
            })
            .ToList();
        await PickAndSendContactCardAsync(ContactMeta.TypeUser, items);
    }

    private async void GroupCardMenu_Click(object sender, RoutedEventArgs e)
    {
        var items = _shell.Groups
            .Select(g =>
            {
                // A group with no uid is carded by its numeric Id instead.
                var gid = string.IsNullOrWhiteSpace(g.GroupUid) ? g.Id.ToString() : g.GroupUid;
                return new ContactCardPickItem
                {
                    Id = gid,
                    Name = g.Name ?? gid,
                    Desc = ContactMeta.BuildDefaultDesc(ContactMeta.TypeGroup, gid),
                    CardType = ContactMeta.TypeGroup,
                    AvatarFileName = _shell.GroupAvatarFileNames.GetValueOrDefault(gid)
                };
            })
            .ToList();
        await PickAndSendContactCardAsync(ContactMeta.TypeGroup, items);
    }

    private async Task PickAndSendContactCardAsync(int cardType, IReadOnlyList<ContactCardPickItem> items)
    {
        if (!ValidateChatTarget())
        {
            return;
        }

        var picker = new ContactCardPickerWindow(cardType, items) { Owner = this };
        // The send is skipped when the dialog is cancelled or nothing was picked.
        if (picker.ShowDialog() != true || picker.SelectedItem is not { } picked)
        {
            return;
        }

        var target = ResolveSendTarget();
        if (target == null || !_chatSendService.IsOnline)
        {
            AlertWindow.ShowLocalized("Msg_MobileTcpOffline");
            return;
        }

        var meta = ContactMeta.CreateForOutgoing(cardType, picked.Id, picked.Name, picked.AvatarFileName, picked.Desc);
        var fingerPrint = Protocal.GenFingerPrint();
        var dateMs = PrepareOutgoingDateMs(target);
        var row = BuildOutgoingRow(target, MobileTcpConst.ChatMsgTypeContact, meta.ToJson(), fingerPrint, dateMs);
        AppendOutgoingRow(target, row);
        // Sent through the send service directly, so this method shows the failure itself.
        var result = await _chatSendService.SendContactAsync(target, meta, SelfDisplayName, fingerPrint, dateMs);
        if (!result.Success)
        {
            row.SendStatus = 2;
            AlertWindow.ShowLocalized("Msg_ImSendFailed", result.ErrorMessage ?? string.Empty);
            return;
        }

        // The preview is refreshed only on success; a failed card keeps status 2 and the list is
        // left unchanged.
        RefreshMessageConversationList(target.SessionId);
    }
}
