/*
 * Serves the context menu of the open chat's message bubbles. InitializeMessageMenu points the
 * static hooks of the context menu, multi-select and quote navigation services at this window and
 * clears them on close. Menu picks arrive at OnMessageMenuAction and go to copy, delete, forward,
 * quote, edit, multi-select and file actions. Each action resolves the menu context or send target
 * from _session afresh, so it always acts on the chat that is open at that moment. Delete and
 * forward are shared with the multi-select bar and return whether the user confirmed, so the bar
 * leaves multi-select only after a confirmed action.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using PigeonChat.LocalDb;
using PigeonChat.Localization;
using PigeonChat.MobileTcp;
using PigeonChat.MobileTcp.Models;
using PigeonChat.Models;
using PigeonChat.Services;
using PigeonChat.UserControls;
using PigeonChat.Utils;
using PigeonChat.ViewModels;

namespace PigeonChat.Views;

/// <summary>
/// The message bubbles' context menu for the open chat: the static hooks the bubbles call (menu
/// context, actions, reactions, multi-select, quote jumps) and the actions behind them, each done
/// through the helper that owns it.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Anything not a single chat counts as a group; guest chats are single chats here.
    /// </summary>
    private bool ActiveIsGroup => !_session.ActiveIsSingleChat;

    partial void InitializeMessageMenu()
    {
        // The hooks are static, so they serve whichever window set them last.
        ChatMessageContextMenuService.ResolveContext = ResolveMessageMenuContext;
        ChatMessageContextMenuService.OnAction = OnMessageMenuAction;
        // The reaction task is started and not awaited.
        ChatMessageContextMenuService.OnFaceReply = (message, face) => _ = SendFaceReplyAsync(message, face);
        ChatMessageContextMenuService.IsMultiSelectMode = () => _composer.IsMultiSelectMode;
        ChatMessageMultiSelectService.IsActive = () => _composer.IsMultiSelectMode;
        ChatMessageMultiSelectService.ToggleSelection = message => _composer.ToggleMultiSelect(message, ActiveIsGroup);
        ChatMessageQuoteNavigationService.NavigateToQuoted = NavigateToQuoted;
        _detachOnClose.Add(() =>
        {
            ChatMessageContextMenuService.Dismiss();
            ChatMessageContextMenuService.ResolveContext = null;
            ChatMessageContextMenuService.OnAction = null;
            ChatMessageContextMenuService.OnFaceReply = null;
            ChatMessageContextMenuService.IsMultiSelectMode = null;
            ChatMessageMultiSelectService.IsActive = null;
            ChatMessageMultiSelectService.ToggleSelection = null;
            ChatMessageQuoteNavigationService.NavigateToQuoted = null;
        });
    }

    /// <summary>
    /// The menu context of the open chat, or null (no menu) while none is open. In a group the
    /// owner flag and the own nickname there come from the local store.
    /// </summary>
    private ChatMessageMenuContext? ResolveMessageMenuContext()
    {
        // With no open chat the resolver returns null, and the bubbles get no menu.
        var sessionId = _session.ActiveDataId;
        if (string.IsNullOrWhiteSpace(sessionId))
            return null;

        var accountUid = MobileTcpDebugLoginSettings.LoginUserId;
        var isOwner = false;
        string? nickInGroup = null;
        if (ActiveIsGroup)
        {
            // The store is opened only for groups and disposed at the end of this block.
            using var ctx = LocalDbContext.Open(accountUid);
            isOwner = GroupRepository.IsGroupOwner(ctx.Connection, accountUid, sessionId);
            nickInGroup = GroupRepository.TryGetNicknameInGroup(ctx.Connection, accountUid, sessionId);
        }

        // The chat type is group when ActiveIsGroup, otherwise guest when the active alarm type is
        // the guest one, otherwise friend. The group nickname takes precedence over the account's
        // display name.
        return new ChatMessageMenuContext
        {
            SessionId = sessionId,
            ChatType = ActiveIsGroup ? MobileTcpConst.ChatTypeGroupInt
                : _session.ActiveAlarmType == MobileTcpConst.AlarmTypeGuestChat ? MobileTcpConst.ChatTypeGuestInt
                : MobileTcpConst.ChatTypeFriendInt,
            LocalUserId = accountUid,
            IsMultiSelectMode = _composer.IsMultiSelectMode,
            IsGroupOwner = isOwner,
            LocalDisplayName = nickInGroup ?? SelfDisplayName
        };
    }

    private void OnMessageMenuAction(int actionId, Message message)
    {
        switch (actionId)
        {
            case ChatMessageActionId.Copy:
                // An alert shows only when the copy failed and gave an error key; a failure
                // without a key stays silent.
                if (!ChatMessageCopyHelper.TryCopy(message, out var errorKey) && errorKey != null)
                    AlertWindow.ShowLocalized(errorKey);
                break;
            case ChatMessageActionId.Revoke:
                // No separate recall is sent: recalling is deleting for everyone.
                if (ResolveMessageMenuContext() is { } context && ChatMessageDeleteHelper.CanDeleteForEveryone(message, context))
                    _ = DeleteMessagesAsync(new[] { message }, forEveryone: true);
                break;
            case ChatMessageActionId.Delete:
                // The delete, forward and save tasks are started without being awaited.
                _ = AskAndDeleteMessagesAsync(new[] { message });
                break;
            case ChatMessageActionId.Forward:
                _ = ForwardMessagesAsync(new[] { message });
                break;
            case ChatMessageActionId.Quote:
                BeginQuote(message);
                break;
            case ChatMessageActionId.Edit:
                BeginEdit(message);
                break;
            case ChatMessageActionId.MultiSelect:
                // Multi-select needs the active pager and starts with this message.
                if (_session.ActivePager is { } pager)
                    _composer.EnterMultiSelectMode(pager.Messages, ActiveIsGroup, message);
                break;
            case ChatMessageActionId.OpenFileFolder:
                OpenMessageFileFolder(message);
                break;
            case ChatMessageActionId.SaveFileAs:
                _ = SaveMessageFileAsAsync(message);
                break;
        }
    }

    private void BeginQuote(Message message)
    {
        // Without an open chat or quote metadata for the message, quoting silently does nothing.
        if (ResolveMessageMenuContext() is not { } context
            || ChatMessageQuoteHelper.TryCreateQuoteMeta(message, context) is not { } quoteMeta)
        {
            return;
        }

        // The composer gets the quote metadata, a preview for the input and the message itself,
        // and focus then moves to the input.
        _composer.BeginQuote(quoteMeta, ChatMessageQuoteHelper.BuildInputPreview(message, context), message);
        FocusComposeInput();
    }

    /// <summary>The composer takes the message's text to edit; sending it sends the edit.</summary>
    private void BeginEdit(Message message)
    {
        // Editing needs a send target and a non-blank fingerprint on the message.
        if (ResolveSendTarget() is not { } target || string.IsNullOrWhiteSpace(message.FingerPrint))
            return;

        // A null content is edited as an empty string.
        var content = message.Content ?? string.Empty;
        _composer.BeginEdit(target.SessionId, target.IsGroup, target.AlarmType, message.FingerPrint, content, content);
        FocusComposeInput();
    }

    // ---- delete ----

    /// <summary>
    /// Asks whether to delete for me only or for everyone; the second is offered only when every
    /// message may be deleted for everyone.
    /// </summary>
    private async Task<bool> AskAndDeleteMessagesAsync(IReadOnlyList<Message> messages)
    {
        // False for an empty selection or when no chat is open, and the dialog is not shown.
        if (messages.Count == 0 || ResolveMessageMenuContext() is not { } context)
            return false;

        // The for-everyone option depends on All, which cannot run on an empty list here because
        // of the check above.
        var dialog = new DeleteMessageOptionsDialog(
            ActiveIsGroup,
            messages.All(m => ChatMessageDeleteHelper.CanDeleteForEveryone(m, context)))
        { Owner = this };
        dialog.ShowDialog();
        // Any result other than the two delete choices, such as closing the dialog, deletes
        // nothing and returns false.
        if (dialog.Choice is not (DeleteMessageChoice.DeleteForMe or DeleteMessageChoice.DeleteForEveryone))
            return false;

        await DeleteMessagesAsync(messages, dialog.Choice == DeleteMessageChoice.DeleteForEveryone);
        return true;
    }

    /// <summary>
    /// Deletes the messages of the open chat here; for everyone the other side is told first (in
    /// batches of the most one notice carries), and nothing is deleted where that failed.
    /// </summary>
    private async Task DeleteMessagesAsync(IReadOnlyList<Message> messages, bool forEveryone)
    {
        if (ResolveSendTarget() is not { } target || _session.ActivePager is not { } pager)
            return;

        var isGroup = target.IsGroup;
        // Each message's delete fingerprint depends on whether the chat is a group.
        var fingerPrints = messages.Select(m => ChatMessageDeleteHelper.ResolveDeleteFingerPrint(m, isGroup)).ToList();
        // Chunk cuts the fingerprints into batches of at most MaxFingerPrintCount: with a limit of
        // N, 2N+1 fingerprints give batches of N, N and 1.
        foreach (var batch in fingerPrints.Chunk(MultiMessagesDelMeta.MaxFingerPrintCount))
        {
            if (forEveryone)
            {
                var result = await _chatSendService.SendMultiDeletionsAsync(
                    target, MultiMessagesDelMeta.FromFingerPrints(batch), SelfDisplayName);
                // On a failed send the alert shows and the loop stops. That batch and all later
                // ones stay, while earlier batches are already deleted.
                if (!result.Success)
                {
                    AlertWindow.ShowLocalized("Msg_ImSendFailed", result.ErrorMessage ?? string.Empty);
                    break;
                }
            }

            // The soft delete updates the store and the pager's list. The remote flag is set only
            // for deletes for everyone.
            ChatMessageDeleteHelper.ApplyLocalSoftDelete(
                MobileTcpDebugLoginSettings.LoginUserId, target.SessionId, isGroup, batch, pager.Messages, deleteRemoteS3: forEveryone);
            // The composer is given each deleted batch's fingerprints.
            _composer.InvalidateForDeletedFingerPrints(batch);
        }

        // Regrouping and the list refresh run once after the loop, also after a break.
        RegroupPager(pager);
        RefreshMessageConversationList(target.SessionId);
    }

    // ---- forward ----

    /// <summary>
    /// Forwards the messages (oldest first) to one chat picked from the recent chats, the friends
    /// or the groups; a forward into the open chat shows there at once. False when none was picked.
    /// </summary>
    private async Task<bool> ForwardMessagesAsync(IReadOnlyList<Message> messages)
    {
        if (messages.Count == 0)
            return false;

        // Recent rows are taken only from chat alarm types and leave out system notification
        // sessions.
        var recent = _conversations.Items
            .Where(c => ImConversationActionService.IsChatAlarmType(c.AlarmType) && !PeerRelationHelper.IsSystemNotification(c.DataId))
            .Select(c => new ForwardPickRow(
                new ChatSendTarget { SessionId = c.DataId, DisplayName = c.Name, AlarmType = c.AlarmType, IsGroup = !c.IsSingleChat },
                c.Name,
                c.Avatar))
            .ToList();
        // Friends and groups without a name are shown and targeted by their uid.
        var friends = _shell.Friends
            .Select(f => new ForwardPickRow(
                new ChatSendTarget { SessionId = f.UserUid, DisplayName = f.Name ?? f.UserUid, AlarmType = MobileTcpConst.AlarmTypeFriendChat },
                f.Name ?? f.UserUid,
                f.Avatar))
            .ToList();
        var groups = _shell.Groups
            .Select(g => new ForwardPickRow(
                new ChatSendTarget { SessionId = g.GroupUid, DisplayName = g.Name ?? g.GroupUid, AlarmType = MobileTcpConst.AlarmTypeGroupChat, IsGroup = true },
                g.Name ?? g.GroupUid,
                g.Avatar))
            .ToList();
        var picker = new ForwardTargetPickerWindow(recent, friends, groups) { Owner = this };
        // A cancelled picker returns false, so a multi-select stays active.
        if (picker.ShowDialog() != true)
            return false;

        var target = picker.SelectedTarget;
        // Offline counts as a completed pick (true), so the bar still leaves multi-select although
        // nothing was sent.
        if (!_chatSendService.IsOnline)
        {
            AlertWindow.ShowLocalized("Msg_MobileTcpOffline");
            return true;
        }

        // The messages are sent oldest first by DateMs, with a send time prepared for the target.
        var (_, failCount) = await ChatMessageForwardHelper.ForwardMessagesAsync(
            _chatSendService, target, messages.OrderBy(m => m.DateMs).ToList(), SelfDisplayName, PrepareOutgoingDateMs(target));
        RefreshMessageConversationList(_session.ActiveDataId ?? string.Empty);
        // The open chat is reloaded only when it is the target by id and also of the same kind,
        // group or single.
        if (PeerSessionIdHelper.Equals(_session.ActiveDataId, target.SessionId) && ActiveIsGroup == target.IsGroup
            && ResolveSelectedOrActiveConversation() is { } open)
        {
            ReloadOpenConversationMessages(open, true);
        }

        // Failures are reported as failed/total, for example 1/3 when one of three messages
        // failed.
        if (failCount > 0)
            AlertWindow.ShowLocalized("Msg_ImSendFailed", $"{failCount}/{messages.Count}");
        return true;
    }

    // ---- multi-select bar ----

    /// <summary>The selection stays until the forward or delete is confirmed.</summary>
    private async void MultiSelectForward_Click(object sender, RoutedEventArgs e)
    {
        // An async void handler, because WPF click events return void. Multi-select ends only when
        // ForwardMessagesAsync returns true.
        if (_session.ActivePager is { } pager
            && await ForwardMessagesAsync(_composer.GetSelectedMessages(pager.Messages, ActiveIsGroup)))
        {
            _composer.ExitMultiSelectMode(pager.Messages);
        }
    }

    private async void MultiSelectDelete_Click(object sender, RoutedEventArgs e)
    {
        if (_session.ActivePager is { } pager
            && await AskAndDeleteMessagesAsync(_composer.GetSelectedMessages(pager.Messages, ActiveIsGroup)))
        {
            _composer.ExitMultiSelectMode(pager.Messages);
        }
    }

    private void MultiSelectExit_Click(object sender, RoutedEventArgs e)
    {
        if (_session.ActivePager is { } pager)
            _composer.ExitMultiSelectMode(pager.Messages);
    }

    // ---- reactions ----

    /// <summary>
    /// Shows the reaction here first, then sends it; picking the face already given by me takes
    /// it back.
    /// </summary>
    private async Task SendFaceReplyAsync(Message message, ReplyFaceEntry face)
    {
        // Without an open chat the reaction is dropped.
        if (ResolveSendTarget() is not { } target)
            return;

        var accountUid = MobileTcpDebugLoginSettings.LoginUserId;
        var targetFingerPrint = ChatMessageFaceReplyHelper.ResolveTargetFingerPrint(message, target.IsGroup);
        // The face name to send is resolved from the picked file name, the message and this
        // account.
        var faceName = ChatMessageFaceReplyHelper.ResolveToggleFaceName(message, face.FileName, accountUid);
        // The reaction is applied locally with the server clock's current time before it is sent.
        ChatMessageFaceReplyHelper.ApplyLocalFaceReply(
            accountUid, target.SessionId, target.IsGroup, targetFingerPrint, accountUid, faceName,
            ServerClock.NowMs(), _session.ActivePager?.Messages, FaceReplyAvatars());
        var result = await _chatSendService.SendFaceReplyAsync(
            target, ReplayFaceData.Create(targetFingerPrint, faceName), SelfDisplayName);
        // A failed send shows an alert with the error message.
        if (!result.Success)
            AlertWindow.ShowLocalized("Msg_ImSendFailed", result.ErrorMessage ?? string.Empty);
    }

    // ---- quote jumps ----

    /// <summary>
    /// Scrolls to the quoted message when it is loaded, otherwise shows the chat around it from
    /// the local store.
    /// </summary>
    private void NavigateToQuoted(Message message)
    {
        if (!message.IsQuoteClickable || _session.ActivePager is not { } pager)
            return;

        // IsQuoteClickable was checked above and is taken to mean QuoteFp is set.
        var quoteFp = message.QuoteFp!;
        if (ChatMessageQuoteNavigationHelper.FindQuotedTarget(pager.Messages, quoteFp, ActiveIsGroup) is { } quoted)
        {
            // Scrolls the active list box, if there is one, and starts the highlight flash without
            // awaiting it.
            _panes.ActiveListBox?.ScrollIntoView(quoted);
            _ = ChatMessageQuoteHighlightHelper.FlashAsync(quoted);
            return;
        }

        // A quoted message that is not loaded is reached by jumping in the selected or active
        // conversation.
        if (ResolveSelectedOrActiveConversation() is { } conversation)
            _ = JumpToMessageAsync(conversation, quoteFp);
    }

    // ---- files ----

    /// <summary>Selects the downloaded file in Explorer, or opens its cache folder before the download.</summary>
    private static void OpenMessageFileFolder(Message message)
    {
        // Any failure is only logged; the user sees nothing.
        try
        {
            if (ChatMessageMenuRules.TryResolveDownloadedFilePath(message) is { } path)
            {
                // Explorer's /select argument, with the path quoted, opens the containing folder
                // with the file selected.
                Process.Start("explorer.exe", $"/select,\"{path}\"");
                return;
            }

            if (ChatMessageMenuRules.TryResolveMediaCacheFolder(message) is { } folder)
            {
                // The folder is created first, so opening it through the shell works before
                // anything has been downloaded.
                Directory.CreateDirectory(folder);
                Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
            }
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic("open file folder failed: " + ex.Message);
        }
    }

    /// <summary>Writes the downloaded file, decrypted, where the user chooses.</summary>
    private async Task SaveMessageFileAsAsync(Message message)
    {
        // Only a downloaded file can be saved; otherwise nothing happens.
        if (ChatMessageMenuRules.TryResolveDownloadedFilePath(message) is not { } path)
            return;

        var dialog = new SaveFileDialog { FileName = ChatMessageMenuRules.ResolveSaveAsDisplayName(message, path) };
        if (dialog.ShowDialog(this) != true)
            return;

        var destination = dialog.FileName;
        try
        {
            // The copy runs on a pool thread so the UI stays responsive. The source is read
            // through LocalMediaCrypto, and the destination is created or overwritten.
            await Task.Run(() =>
            {
                using var source = LocalMediaCrypto.OpenRead(path);
                using var target = File.Create(destination);
                source.CopyTo(target);
            });
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic("save file as failed: " + ex.Message);
            // After the log entry, the exception is shown in an alert owned by this window.
            new AlertWindow(0) { Owner = this }.ShowDialog(L10n.FormatException(ex));
        }
    }
}
