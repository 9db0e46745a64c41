/*
 * View model for a chat composer: it holds the text box, pending attachments, at-mentions and the
 * edit, reply-quote, multi-select and voice states, and turns the send command into an edit, a
 * quoted reply, file sends or a plain text send through IChatSendService. Window-side effects such
 * as toasts, focus, optimistic rows, voice recording and leaving edit mode go through
 * ChatComposerCallbacks. The modes exclude one another by clearing: BeginEdit drops the quote and
 * pending files, BeginQuote and adding a file drop the edit, and EnterMultiSelectMode drops all of
 * them. Typing notices are throttled by a timestamp and a 5-second idle timer. The media send
 * methods take the target captured when the send started and return whether it went out.
 */
#nullable enable
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PigeonChat.Localization;
using PigeonChat.LocalDb;
using PigeonChat.Models;
using PigeonChat.MobileTcp;
using PigeonChat.MobileTcp.Models;
using PigeonChat.Services;
using PigeonChat.Utils;
using PigeonChat.Views;

namespace PigeonChat.ViewModels;

public sealed partial class ChatComposerViewModel : ViewModelBase
{
    /// <summary>
    /// Supplies the online check and every network send; text and quote sends call it from
    /// thread-pool threads.
    /// </summary>
    private readonly IChatSendService _sendService;
    /// <summary>
    /// Hooks into the window: toasts, focus, the send context, voice recording, edit exit,
    /// optimistic rows and fingerprint binding.
    /// </summary>
    private readonly ChatComposerCallbacks _callbacks;
    /// <summary>
    /// Copy of the quote being replied to, set by BeginQuote and nulled by ClearQuote; the
    /// thumbnail loader compares its QuoteFp to detect a quote that was replaced or cleared
    /// meanwhile.
    /// </summary>
    private QuoteMeta? _pendingQuoteMeta;
    /// <summary>
    /// Typing throttle: the first keystroke sends a notice at once, later keystrokes at most every
    /// 5000 ms, and both fields go back to false/0 after 5 s without typing or when the box
    /// empties.
    /// </summary>
    private bool _hasSentInitialTyping;
    private long _lastTypingSendTimeMs;
    /// <summary>Set while RestoreDraftText puts a stored draft in the box, which is no typing.</summary>
    private bool _restoringDraft;
    /// <summary>
    /// Created on first use by EnsureStopTypingTimer and restarted on each keystroke that reaches
    /// the typing path.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _stopTypingTimer;
    /// <summary>
    /// Checked before classifying a file and again after its preview loads, because other adds can
    /// land during those awaits.
    /// </summary>
    private const int MaxPendingImages = 20;
    /// <summary>
    /// 20 MiB, i.e. 20,971,520 bytes; images up to this size are replaced by a sealed draft copy,
    /// larger ones keep their own path.
    /// </summary>
    private const long SealComposeDraftMaxBytes = 20L * 1024 * 1024;
    public ObservableCollection<PendingComposeImage> PendingImages { get; } = new();
    /// <summary>
    /// Filled by InsertAtMentions and emptied when text is cleared or a message is sent.
    /// </summary>
    private readonly PigeonChat.MobileTcp.GroupAtMentionState _atMentions = new();
    /// <summary>
    /// Keys from GetSelectionKey rather than Message references, so a selection survives the
    /// message list being rebuilt and is re-applied by ApplyMultiSelectChrome.
    /// </summary>
    private readonly HashSet<string> _multiSelectedKeys = new(StringComparer.Ordinal);

    public ChatComposerViewModel(IChatSendService sendService, ChatComposerCallbacks callbacks)
    {
        _sendService = sendService;
        _callbacks = callbacks;
        // The collection change handler keeps HasPendingImage and HasSendContent in step with
        // adds, removes and Clear.
        PendingImages.CollectionChanged += OnPendingImagesChanged;
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(VoiceModeButtonToolTip))]
    private bool voiceInputMode;

    [ObservableProperty]
    private string? composeText;

    [ObservableProperty]
    private string? editQuotePreview;

    [ObservableProperty]
    private bool isMultiSelectMode;

    [ObservableProperty]
    private bool isPeerBlocked;

    [ObservableProperty]
    private int multiSelectCount;

    public string EditQuoteLabel => L10n.S("ChatMessageEdit_QuoteLabel");

    /// <summary>
    /// The quote bar reads both mode flags, so each flag refreshes all three derived bar
    /// properties.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ComposerQuoteBarVisible))]
    [NotifyPropertyChangedFor(nameof(ComposerQuoteBarLabel))]
    [NotifyPropertyChangedFor(nameof(ComposerQuoteBarPreview))]
    private bool chatEditMode;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ComposerQuoteBarVisible))]
    [NotifyPropertyChangedFor(nameof(ComposerQuoteBarLabel))]
    [NotifyPropertyChangedFor(nameof(ComposerQuoteBarPreview))]
    private bool chatQuoteMode;

    [ObservableProperty]
    private string? replyQuotePreview;

    [ObservableProperty]
    private System.Windows.Media.ImageSource? replyQuoteThumb;

    [ObservableProperty]
    private bool replyQuoteThumbIsVideo;

    /// <summary>
    /// The ChatEdit* properties describe the message being edited; BeginEdit sets them together and
    /// ClearEdit resets them together.
    /// </summary>
    [ObservableProperty]
    private string? chatEditFingerPrint;

    [ObservableProperty]
    private string? chatEditOriginContent;

    [ObservableProperty]
    private bool chatEditMessageDeleted;

    [ObservableProperty]
    private string? chatEditSessionId;

    [ObservableProperty]
    private bool chatEditIsGroup;

    [ObservableProperty]
    private int chatEditAlarmType;

    public string ReplyQuoteLabel => L10n.S("ChatMessageQuote_Label");

    /// <summary>
    /// BeginEdit and BeginQuote each clear the other mode; if both flags were ever true, the quote
    /// side wins the label and preview below.
    /// </summary>
    public bool ComposerQuoteBarVisible => ChatEditMode || ChatQuoteMode;

    public string ComposerQuoteBarLabel => ChatQuoteMode ? ReplyQuoteLabel : EditQuoteLabel;

    public string? ComposerQuoteBarPreview => ChatQuoteMode ? ReplyQuotePreview : EditQuotePreview;

    public string VoiceModeButtonToolTip =>
        VoiceInputMode ? L10n.S("Composer_SwitchToKeyboard") : L10n.S("Composer_VoiceMessage");

    /// <summary>
    /// Whitespace-only text does not count as content, although OnComposeTextChanged still treats
    /// it as typing.
    /// </summary>
    public bool HasComposeText => !string.IsNullOrWhiteSpace(ComposeText);

    public bool HasPendingImage => PendingImages.Count > 0;

    public bool HasSendContent => HasComposeText || HasPendingImage;

    public bool HasMultiSelectSelection => MultiSelectCount > 0;

    /// <summary>
    /// Only null or "" counts as empty here: that resets mentions and the typing throttle and,
    /// outside edit mode, tells the window its draft sources changed. Any other text, whitespace
    /// included, goes to TryStartTyping unless RestoreDraftText is filling the box.
    /// </summary>
    partial void OnComposeTextChanged(string? value)
    {
        OnPropertyChanged(nameof(HasComposeText));
        OnPropertyChanged(nameof(HasSendContent));
        if (string.IsNullOrEmpty(value))
        {
            _atMentions.Reset();
            ResetTypingSendState();
            if (!ChatEditMode)
            {
                _callbacks.OnComposeDraftSourcesChanged?.Invoke();
            }

            return;
        }

        if (!_restoringDraft)
            TryStartTyping();
    }

    /// <summary>
    /// Raised only when the edit preview is the one the bar shows; the reply handler below does the
    /// same for quotes.
    /// </summary>
    partial void OnEditQuotePreviewChanged(string? value)
    {
        if (ChatEditMode)
        {
            OnPropertyChanged(nameof(ComposerQuoteBarPreview));
        }
    }

    partial void OnReplyQuotePreviewChanged(string? value)
    {
        if (ChatQuoteMode)
        {
            OnPropertyChanged(nameof(ComposerQuoteBarPreview));
        }
    }

    /// <summary>
    /// Keeps the bar preview in step if the original content changes while editing; BeginEdit sets
    /// ChatEditMode first so this already fires there.
    /// </summary>
    partial void OnChatEditOriginContentChanged(string? value)
    {
        if (ChatEditMode)
        {
            EditQuotePreview = TruncateEditQuotePreview(value);
        }
    }

    /// <summary>
    /// Group messages with a ParentFingerPrint are keyed by it, so messages sharing a parent share
    /// one key and select together. Example: group message with parent "p1" gives "g:p1"; a direct
    /// message "m7" gives "f:m7"; a null fingerprint gives "f:", which ToggleMultiSelect rejects.
    /// </summary>
    public static string GetSelectionKey(Message message, bool isGroup)
    {
        if (isGroup && !string.IsNullOrWhiteSpace(message.ParentFingerPrint))
        {
            return "g:" + message.ParentFingerPrint;
        }

        return "f:" + (message.FingerPrint ?? string.Empty);
    }

    /// <summary>
    /// Empties every other composer state before selecting; the chrome is applied before toggling
    /// the initial message so the key set starts empty and the initial message's checkbox is set.
    /// </summary>
    public void EnterMultiSelectMode(
        IList<Message> messages,
        bool isGroup,
        Message? initial)
    {
        ClearQuote();
        ClearEdit();
        ClearPendingImage();
        ComposeText = null;
        ResetAtMentions();
        VoiceInputMode = false;
        IsMultiSelectMode = true;
        _multiSelectedKeys.Clear();
        MultiSelectCount = 0;
        ApplyMultiSelectChrome(messages, isGroup, active: true);
        if (initial != null)
        {
            ToggleMultiSelect(initial, isGroup);
        }

        OnPropertyChanged(nameof(HasMultiSelectSelection));
    }

    public void ExitMultiSelectMode(IList<Message> messages)
    {
        // Nothing to undo when already out of the mode with no keys, so the message list is not
        // walked.
        if (!IsMultiSelectMode && _multiSelectedKeys.Count == 0)
        {
            return;
        }

        IsMultiSelectMode = false;
        _multiSelectedKeys.Clear();
        MultiSelectCount = 0;
        // With active false no selection key is computed, so the isGroup argument has no effect
        // here.
        ApplyMultiSelectChrome(messages, false, false);
        OnPropertyChanged(nameof(HasMultiSelectSelection));
    }

    /// <summary>
    /// Rebuilds each message's lane, checkbox and selection from the key set, so it can be called
    /// again after the list reloads; messages that cannot be forwarded never show as selected.
    /// </summary>
    public void ApplyMultiSelectChrome(
        IList<Message>? messages,
        bool isGroup,
        bool active)
    {
        if (messages == null)
        {
            return;
        }

        foreach (var message in messages)
        {
            message.MultiSelectLaneVisible = active;
            var checkVisible = active && ChatMessageMenuRules.IsForwardEnabled(message);
            message.MultiSelectCheckVisible = checkVisible;
            if (!checkVisible || !active)
            {
                message.IsMultiSelected = false;
                continue;
            }

            var key = GetSelectionKey(message, isGroup);
            message.IsMultiSelected = _multiSelectedKeys.Contains(key);
        }
    }

    /// <summary>
    /// Returns false and changes nothing outside the mode, for messages that cannot be forwarded,
    /// or for a key with no fingerprint part; otherwise flips the key and returns true.
    /// </summary>
    public bool ToggleMultiSelect(Message message, bool isGroup)
    {
        if (!IsMultiSelectMode || !ChatMessageMenuRules.IsForwardEnabled(message))
        {
            return false;
        }

        var key = GetSelectionKey(message, isGroup);
        if (string.IsNullOrWhiteSpace(key) || key is "f:" or "g:")
        {
            return false;
        }

        if (_multiSelectedKeys.Remove(key))
        {
            message.IsMultiSelected = false;
        }
        else
        {
            _multiSelectedKeys.Add(key);
            message.IsMultiSelected = true;
            // Sets the checkbox visible even if chrome was never applied to this message object.
            message.MultiSelectCheckVisible = true;
        }

        MultiSelectCount = _multiSelectedKeys.Count;
        OnPropertyChanged(nameof(HasMultiSelectSelection));
        return true;
    }

    /// <summary>
    /// Only messages present in source are returned, so keys of messages no longer loaded are
    /// dropped; every message sharing a key is included, ordered by DateMs ascending.
    /// </summary>
    public IReadOnlyList<Message> GetSelectedMessages(IList<Message> source, bool isGroup)
    {
        if (_multiSelectedKeys.Count == 0 || source.Count == 0)
        {
            return Array.Empty<Message>();
        }

        var list = new List<Message>(_multiSelectedKeys.Count);
        foreach (var message in source)
        {
            var key = GetSelectionKey(message, isGroup);
            if (_multiSelectedKeys.Contains(key))
            {
                list.Add(message);
            }
        }

        list.Sort((a, b) => a.DateMs.CompareTo(b.DateMs));
        return list;
    }

    /// <summary>
    /// Entering edit drops any quote and pending files; the text box is only replaced when
    /// composeText is passed, otherwise its current text stays.
    /// </summary>
    public void BeginEdit(
        string sessionId,
        bool isGroup,
        int alarmType,
        string fingerPrint,
        string originContent,
        string? composeText = null)
    {
        ClearQuote();
        ClearPendingImage();
        ChatEditMode = true;
        ChatEditSessionId = sessionId;
        ChatEditIsGroup = isGroup;
        ChatEditAlarmType = alarmType;
        ChatEditFingerPrint = fingerPrint;
        ChatEditOriginContent = originContent;
        ChatEditMessageDeleted = false;
        EditQuotePreview = TruncateEditQuotePreview(originContent);
        if (composeText != null)
        {
            ComposeText = composeText;
        }
    }

    /// <summary>
    /// Leaves ComposeText and the stored edit draft untouched; callers clear those where needed.
    /// </summary>
    public void ClearEdit()
    {
        ChatEditMode = false;
        ChatEditFingerPrint = null;
        ChatEditOriginContent = null;
        ChatEditMessageDeleted = false;
        ChatEditSessionId = null;
        ChatEditIsGroup = false;
        ChatEditAlarmType = 0;
        EditQuotePreview = null;
    }

    /// <summary>
    /// The meta is cloned so later changes to the caller's object do not alter what is sent. The
    /// video flag is set at once from the quote type, and the thumbnail loads without being
    /// awaited.
    /// </summary>
    public void BeginQuote(QuoteMeta quoteMeta, string preview, Message? sourceHint = null)
    {
        ClearEdit();
        _pendingQuoteMeta = quoteMeta.Clone();
        ChatQuoteMode = true;
        ReplyQuotePreview = preview;
        ReplyQuoteThumb = null;
        ReplyQuoteThumbIsVideo = quoteMeta.QuoteType == MobileTcpConst.ChatMsgTypeVideo;
        _ = LoadReplyQuoteThumbAsync(quoteMeta, sourceHint);
    }

    public void ClearQuote()
    {
        ChatQuoteMode = false;
        ReplyQuotePreview = null;
        ReplyQuoteThumb = null;
        ReplyQuoteThumbIsVideo = false;
        _pendingQuoteMeta = null;
    }

    /// <summary>
    /// ConfigureAwait(true) resumes on the calling context, so the property writes happen where
    /// BeginQuote ran. The QuoteFp checks drop the result if the quote was cleared or replaced
    /// while the path resolved. Failures are only logged.
    /// </summary>
    private async Task LoadReplyQuoteThumbAsync(QuoteMeta quoteMeta, Message? sourceHint)
    {
        try
        {
            if (!ChatMessageQuoteThumbHelper.SupportsThumb(quoteMeta.QuoteType))
            {
                return;
            }

            var path = await ChatMessageQuoteThumbHelper.ResolveLocalThumbPathAsync(
                    quoteMeta.QuoteType,
                    quoteMeta.QuoteContent,
                    sourceHint)
                .ConfigureAwait(true);
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)
                || _pendingQuoteMeta == null
                || !string.Equals(_pendingQuoteMeta.QuoteFp, quoteMeta.QuoteFp, StringComparison.Ordinal))
            {
                return;
            }

            var bitmap = LocalMediaCrypto.TryLoadBitmap(path);
            if (bitmap != null
                && _pendingQuoteMeta != null
                && string.Equals(_pendingQuoteMeta.QuoteFp, quoteMeta.QuoteFp, StringComparison.Ordinal))
            {
                ReplyQuoteThumb = bitmap;
                ReplyQuoteThumbIsVideo = quoteMeta.QuoteType == MobileTcpConst.ChatMsgTypeVideo;
            }
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic("composer quote thumb failed: " + ex.Message);
        }
    }

    public void ResetAtMentions() => _atMentions.Reset();

    /// <summary>
    /// Single mention inserted with its own "@".
    /// </summary>
    public int InsertAtMention(string userId, string displayName, int caretIndex)
    {
        return InsertAtMentions([(userId, displayName)], caretIndex, false);
    }

    /// <summary>
    /// @ 联系人：插入成员昵称；已输入 @ 时不再重复写第一个 @。
    /// </summary>
    public int InsertAtMentions(
        IReadOnlyList<(string UserId, string DisplayName)> mentions,
        int caretIndex,
        bool leadingAtAlreadyTyped)
    {
        if (mentions == null || mentions.Count == 0)
        {
            return caretIndex;
        }

        if (VoiceInputMode)
        {
            // Leaves voice mode so the inserted text is visible in the box.
            VoiceInputMode = false;
        }

        var value = ComposeText ?? string.Empty;
        var index = Math.Clamp(caretIndex, 0, value.Length);
        for (var i = 0; i < mentions.Count; i++)
        {
            var (userId, nickname) = mentions[i];
            if (string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(nickname))
            {
                continue;
            }

            var name = nickname.Trim();
            var insert = leadingAtAlreadyTyped && i == 0
                ? name + " "
                : $"@{name} ";
            value = value.Insert(index, insert);
            index += insert.Length;
            _atMentions.Add(userId, name);
        }

        // Set after the mention state is filled; the non-empty text does not reset it.
        ComposeText = value;
        return index;
    }

    /// <summary>
    /// Direct chats send no at-list. Groups get whatever the mention state yields for the final
    /// text. The state is reset in both cases, so mentions never carry into the next message.
    /// </summary>
    private string[]? ConsumeAtUsersForSend(ChatSendTarget target, string message)
    {
        if (!target.IsGroup)
        {
            _atMentions.Reset();
            return null;
        }

        var result = _atMentions.TakeAtUsersOrNull(message);
        _atMentions.Reset();
        return result;
    }

    /// <summary>
    /// If the message being edited was deleted, its stored edit draft is cleared and the box
    /// emptied; if the quoted message was deleted, only the quote is dropped and the typed text
    /// stays.
    /// </summary>
    public void InvalidateForDeletedFingerPrints(IReadOnlyList<string> fingerPrints)
    {
        if (fingerPrints.Count == 0)
        {
            return;
        }

        if (ChatEditMode && !string.IsNullOrWhiteSpace(ChatEditFingerPrint) &&
            fingerPrints.Any(fp => string.Equals(fp, ChatEditFingerPrint, StringComparison.Ordinal)))
        {
            if (!string.IsNullOrWhiteSpace(ChatEditSessionId))
            {
                LocalDbService.TryClearEditDraft(ChatEditAlarmType, ChatEditSessionId);
            }

            ClearEdit();
            ComposeText = null;
        }

        if (ChatQuoteMode)
        {
            if (!string.IsNullOrWhiteSpace(_pendingQuoteMeta?.QuoteFp) &&
                fingerPrints.Any(fp => string.Equals(fp, _pendingQuoteMeta.QuoteFp, StringComparison.Ordinal)))
            {
                ClearQuote();
            }
        }
    }

    /// <summary>
    /// The draft-sources callback fires only when the list becomes empty and not in edit mode; adds
    /// alone do not fire it.
    /// </summary>
    private void OnPendingImagesChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        OnPropertyChanged(nameof(HasPendingImage));
        OnPropertyChanged(nameof(HasSendContent));
        if (!ChatEditMode && PendingImages.Count == 0)
        {
            _callbacks.OnComposeDraftSourcesChanged?.Invoke();
        }
    }

    /// <summary>
    /// Adds to the list like AddPendingImage; existing items are not replaced.
    /// </summary>
    public void SetPendingImage(string? filePath)
    {
        AddPendingImage(filePath);
    }

    public void AddPendingImage(string? filePath)
    {
        // Not awaited; AddPendingFileAsync catches and logs its own classification and preview
        // failures.
        _ = AddPendingFileAsync(filePath);
    }

    public void AddPendingFile(string? filePath)
    {
        _ = AddPendingFileAsync(filePath);
    }

    /// <summary>
    /// Flow: classify off the UI thread, reject files over 2 GiB, build a preview (video frame,
    /// sealed image bitmap or file icon), recheck the cap, leave voice and edit mode, then add the
    /// item and focus the input.
    /// </summary>
    public async Task AddPendingFileAsync(string? filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return;
        }

        if (PendingImages.Count >= MaxPendingImages)
        {
            _callbacks.ShowLocalized("Composer_PendingImagesLimit", MaxPendingImages.ToString());
            return;
        }

        PendingComposeMeta? meta;
        try
        {
            meta = await Task.Run(() => ClassifyPendingComposeFile(filePath)).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic("classify pending compose file failed: " + ex.Message);
            return;
        }

        if (meta == null)
        {
            return;
        }

        if (meta.SizeErrorGb != null)
        {
            // meta.SizeErrorGb ("2") is the argument shown in the size message.
            _callbacks.ShowLocalized("TcpErr_FileSizeInvalid", meta.SizeErrorGb);
            return;
        }

        System.Windows.Media.ImageSource? preview = null;
        var isVisual = false;
        var full = meta.FullPath;
        try
        {
            if (meta.IsVideo)
            {
                preview = await ImVideoThumbHelper.TryLoadPreviewBitmapAsync(full, 320).ConfigureAwait(true);
                isVisual = preview != null;
            }
            else if (meta.IsImage)
            {
                // Length is -1 when the size could not be read, so such images skip sealing and
                // load from the original path. A sealing failure drops the add with only a log
                // line.
                if (meta.Length >= 0 && meta.Length <= SealComposeDraftMaxBytes)
                {
                    try
                    {
                        // From here the pending item refers to the sealed copy, not the file the
                        // user picked.
                        full = Path.GetFullPath(
                            await Task.Run(() => LocalMediaCrypto.EnsureSealedComposeDraftImage(full)).ConfigureAwait(true));
                    }
                    catch (Exception ex)
                    {
                        MobileTcpDebugLoginService.LogStatic("seal pending compose file failed: " + ex.Message);
                        return;
                    }
                }

                preview = await Task.Run(() => LocalMediaCrypto.TryLoadBitmap(full)).ConfigureAwait(true);
                isVisual = preview != null;
            }

            // Files that are neither, and media whose preview came back null, get the file-type
            // icon; isVisual stays false for them.
            preview ??= await Task.Run(() => ImFileIconHelper.ResolveIcon(meta.DisplayName)).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic("pending compose preview failed: " + ex.Message);
            // Fallback icon after any preview exception, loaded directly on the current context.
            preview = ImFileIconHelper.ResolveIcon(meta.DisplayName);
            isVisual = false;
        }

        if (PendingImages.Count >= MaxPendingImages)
        {
            _callbacks.ShowLocalized("Composer_PendingImagesLimit", MaxPendingImages.ToString());
            return;
        }

        if (VoiceInputMode)
        {
            // Voice mode is left through the callback so the recording UI is closed as well as the
            // flag.
            _callbacks.ExitVoiceRecordingMode(restoreTextMode: true);
        }

        // Attaching a file ends edit mode; the text in the box is kept.
        ClearEdit();
        PendingImages.Add(new PendingComposeImage(full, preview, meta.DisplayName, isVisualPreview: isVisual));
        _callbacks.FocusComposeInput();
    }

    /// <summary>
    /// Runs on a thread-pool thread. Returns null for a missing path or a directory. Sizes above
    /// 2,147,483,648 bytes set the error, exactly that size passes; an unreadable size becomes -1
    /// with no error. The image and video flags are computed independently, and AddPendingFileAsync
    /// checks IsVideo first.
    /// </summary>
    private static PendingComposeMeta? ClassifyPendingComposeFile(string filePath)
    {
        if (!File.Exists(filePath) || Directory.Exists(filePath))
        {
            return null;
        }

        long length;
        string? sizeError = null;
        try
        {
            length = new FileInfo(filePath).Length;
            if (length > 2L * 1024 * 1024 * 1024)
            {
                sizeError = "2";
            }
        }
        catch
        {
            length = -1;
        }

        var full = Path.GetFullPath(filePath);
        return new PendingComposeMeta
        {
            FullPath = full,
            DisplayName = Path.GetFileName(full),
            Length = length,
            IsImage = ImImageService.IsChatImageFile(full),
            IsVideo = ImShortVideoService.IsMp4File(full) || ImShortVideoService.IsVideoFile(full),
            SizeErrorGb = sizeError
        };
    }

    private sealed class PendingComposeMeta
    {
        public required string FullPath { get; init; }
        public required string DisplayName { get; init; }
        public required long Length { get; init; }
        public required bool IsImage { get; init; }
        public required bool IsVideo { get; init; }
        public string? SizeErrorGb { get; init; }
    }

    /// <summary>
    /// Clear raises one reset event, so OnPendingImagesChanged runs once for the whole list.
    /// </summary>
    [RelayCommand]
    public void ClearPendingImage()
    {
        PendingImages.Clear();
    }

    [RelayCommand]
    private void RemovePendingImage(PendingComposeImage? item)
    {
        if (item == null)
        {
            return;
        }

        PendingImages.Remove(item);
    }

    /// <summary>
    /// Items that are not image files with a real preview open in their default shell application.
    /// Images open a gallery of all visual image items that still exist on disk, starting at the
    /// clicked one, matched case-insensitively, or at 0 if it is gone. Exceptions are swallowed.
    /// </summary>
    [RelayCommand]
    private void PreviewPendingImage(PendingComposeImage? item)
    {
        if (item == null || PendingImages.Count == 0)
        {
            return;
        }

        try
        {
            if (!item.IsVisualPreview || !ImImageService.IsChatImageFile(item.FilePath))
            {
                if (File.Exists(item.FilePath))
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = item.FilePath,
                        UseShellExecute = true
                    });
                }

                return;
            }

            var sources = PendingImages
                .Where(p => p.IsVisualPreview && ImImageService.IsChatImageFile(p.FilePath))
                .Where(p => File.Exists(p.FilePath))
                .Select(p => Path.GetFullPath(p.FilePath))
                .ToList();
            if (sources.Count == 0)
            {
                return;
            }

            var fullPath = Path.GetFullPath(item.FilePath);
            var startIndex = sources.FindIndex(p => string.Equals(p, fullPath, StringComparison.OrdinalIgnoreCase));
            if (startIndex < 0)
            {
                startIndex = 0;
            }

            var owner = System.Windows.Application.Current?.MainWindow;
            ImagePreviewWindow.ShowSources(sources, startIndex, owner);
        }
        catch
        {
        }
    }

    /// <summary>Fills the box with a chat's stored draft; no typing notice goes out for it.</summary>
    public void RestoreDraftText(string? text)
    {
        // The flag makes OnComposeTextChanged skip TryStartTyping; finally clears it even if a
        // change handler throws. Restoring empty text still resets the typing state and fires the
        // draft callback.
        _restoringDraft = true;
        try
        {
            ComposeText = text;
        }
        finally
        {
            _restoringDraft = false;
        }
    }

    public void ResetTypingSendState()
    {
        _stopTypingTimer?.Stop();
        _hasSentInitialTyping = false;
        _lastTypingSendTimeMs = 0;
    }

    /// <summary>
    /// Sends only with debug login enabled, online, outside edit, multi-select and voice modes, and
    /// with a resolved target. Example: keystrokes at 0, 2000, 4000 and 5100 ms send at 0 and 5100;
    /// if none follow, the timer resets the state at 10100 and the next keystroke sends at once.
    /// </summary>
    private void TryStartTyping()
    {
        if (!MobileTcpDebugLoginSettings.Enabled || !_sendService.IsOnline)
        {
            return;
        }

        if (ChatEditMode || IsMultiSelectMode || VoiceInputMode)
        {
            return;
        }

        var target = ChatSendContextResolver.ResolveCurrentTarget(_callbacks.GetSendContext());
        if (target == null)
        {
            return;
        }

        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        if (!_hasSentInitialTyping)
        {
            _hasSentInitialTyping = true;
            _lastTypingSendTimeMs = now;
            FireSendTyping(target);
        }
        else if (now - _lastTypingSendTimeMs >= 5000)
        {
            _lastTypingSendTimeMs = now;
            FireSendTyping(target);
        }

        // Stopping before starting restarts the 5-second interval, so it counts from the last
        // keystroke.
        EnsureStopTypingTimer();
        _stopTypingTimer!.Stop();
        _stopTypingTimer.Start();
    }

    /// <summary>
    /// The display name is read on the calling thread; the send runs on the thread pool and its
    /// result and exceptions are not observed.
    /// </summary>
    private void FireSendTyping(ChatSendTarget target)
    {
        var senderDisplayName = _callbacks.GetSenderDisplayName();
        _ = Task.Run(() => _sendService.SendTypingAsync(target, senderDisplayName));
    }

    private void EnsureStopTypingTimer()
    {
        if (_stopTypingTimer != null)
        {
            return;
        }

        // A DispatcherTimer ticks on the dispatcher of the thread that created it, so the
        // handler's field writes happen there.
        _stopTypingTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(5000)
        };
        // The tick stops the timer, making each run one-shot until the next keystroke restarts it.
        _stopTypingTimer.Tick += (_, _) =>
        {
            _stopTypingTimer.Stop();
            _hasSentInitialTyping = false;
            _lastTypingSendTimeMs = 0;
        };
    }

    [RelayCommand]
    private void CancelEdit()
    {
        // The stored edit draft is cleared before leaving edit mode so it is not restored when the
        // chat reopens.
        if (!string.IsNullOrWhiteSpace(ChatEditSessionId))
        {
            LocalDbService.TryClearEditDraft(ChatEditAlarmType, ChatEditSessionId);
        }

        _callbacks.ExitEditMode(restoreTextMode: true);
    }

    [RelayCommand]
    private void CancelComposerQuoteBar()
    {
        // The bar's close button cancels whichever mode it shows, checking the quote first to
        // match ComposerQuoteBarLabel.
        if (ChatQuoteMode)
        {
            ClearQuote();
            return;
        }

        CancelEdit();
    }

    [RelayCommand]
    private void ToggleVoiceInputMode()
    {
        if (VoiceInputMode)
        {
            _callbacks.ExitVoiceRecordingMode(restoreTextMode: true);
        }
        else
        {
            // Voice mode is only entered when the window confirms a chat target; leaving it needs
            // no check.
            if (!_callbacks.ValidateChatTarget())
            {
                return;
            }

            VoiceInputMode = true;
            _callbacks.StartVoiceRecording();
        }
    }

    [RelayCommand]
    private void CancelVoiceRecording()
    {
        _callbacks.ExitVoiceRecordingMode(restoreTextMode: true);
    }

    [RelayCommand]
    private void SendVoiceRecording()
    {
        _callbacks.FinishVoiceRecording(showCancelHint: false);
    }

    /// <summary>
    /// Newlines become spaces and the result is trimmed; longer than 120 characters keeps the first
    /// 120 plus "…". Example: 130 characters give 121. Blank input gives "".
    /// </summary>
    private static string TruncateEditQuotePreview(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        var single = text.Replace("\r\n", " ").Replace('\n', ' ').Trim();
        return single.Length <= 120 ? single : single[..120] + "…";
    }

    /// <summary>
    /// Edit counts as active for a chat only when both the session id and the group flag match.
    /// </summary>
    public bool HasActiveEditForSession(string sessionId, bool isGroup)
    {
        return ChatEditMode
            && string.Equals(ChatEditSessionId, sessionId, StringComparison.Ordinal)
            && ChatEditIsGroup == isGroup;
    }

    /// <summary>
    /// With no target, a select-friend or select-group toast is shown and the text and files are
    /// discarded. Files go out first, one at a time in list order, then the text is tried as an
    /// edit, then a quoted reply, then a plain send.
    /// </summary>
    [RelayCommand]
    private async Task SendTextAsync()
    {
        var sendContext = _callbacks.GetSendContext();
        var target = ChatSendContextResolver.ResolveCurrentTarget(sendContext);
        if (target == null)
        {
            var key = sendContext.WithFriend ? "Msg_SelectFriendToSend" : "Msg_SelectGroupToSend";
            _callbacks.ShowLocalized(key, string.Empty);
            ComposeText = null;
            ClearPendingImage();
            return;
        }

        if (PendingImages.Count > 0)
        {
            // When offline with files pending, the method returns before clearing anything, so
            // files and text stay in the composer.
            if (MobileTcpDebugLoginSettings.Enabled && !_sendService.IsOnline)
            {
                _callbacks.ShowLocalized("Msg_MobileTcpOffline", string.Empty);
                return;
            }

            // The list is copied and cleared before the awaits, so files added while sending are
            // kept for the next send; files missing from disk are skipped.
            var snapshot = PendingImages.ToList();
            ClearPendingImage();
            foreach (var pending in snapshot)
            {
                if (string.IsNullOrWhiteSpace(pending.FilePath) || !File.Exists(pending.FilePath))
                {
                    continue;
                }

                await _callbacks.SendPendingComposeItemAsync(pending);
            }
        }

        // Checked after the files, so a files-only send ends here with nothing more to do.
        var message = ChatMessageTextHelper.TrimMessageContent(ComposeText);
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        // Text is rejected when too long by the helper's count or above 12288 UTF-8 bytes; the
        // same limits are checked in the edit and quote paths.
        if (ChatMessageTextHelper.IsOutgoingTextTooLong(message)
            || ChatMessageTextHelper.IsOutgoingTextTooLargeUtf8(message, 12288))
        {
            _callbacks.ShowLocalized("TcpErr_TextTooLong", string.Empty);
            return;
        }

        // True means the edit path handled the text, including rejecting it; false when not
        // editing, or when the edited message no longer exists, lets the text continue as a new
        // message.
        if (await TryHandleEditSendAsync(message, target))
        {
            return;
        }

        if (await TryHandleQuoteSendAsync(message, target))
        {
            return;
        }

        if (MobileTcpDebugLoginSettings.Enabled)
        {
            if (!_sendService.IsOnline)
            {
                _callbacks.ShowLocalized("Msg_MobileTcpOffline", string.Empty);
                return;
            }

            // Mentions are consumed and the box cleared before the network send; the same
            // optimisticDateMs goes to the service and to OptimisticAppendText.
            var atUserIds = ConsumeAtUsersForSend(target, message);
            ComposeText = null;
            // Local clock time formatted as hours and minutes for the optimistic row.
            var time = DateTime.Now.ToString("HH:mm");
            var senderDisplayName = _callbacks.GetSenderDisplayName();
            var optimisticDateMs = _callbacks.PrepareOutgoingTextDateMs();

            // The send runs on a thread-pool thread, so ShowSendFailure and
            // BindOutgoingFingerPrint are called from that thread. As in the quote path, an
            // exception thrown here is reported through ShowSendFailure.
            _ = Task.Run(async () =>
            {
                try
                {
                    var result = await _sendService.SendTextAsync(
                        target,
                        message,
                        senderDisplayName,
                        dateMs: optimisticDateMs,
                        atUserIds: atUserIds);
                    if (!result.Success)
                    {
                        ShowSendFailure(result.ErrorMessage);
                        return;
                    }

                    if (!string.IsNullOrWhiteSpace(result.FingerPrint))
                    {
                        _callbacks.BindOutgoingFingerPrint(result.FingerPrint);
                    }
                }
                catch (Exception ex)
                {
                    ShowSendFailure(ex.Message);
                }
            });

            // The row is appended as soon as the send is queued, before any result; a failure only
            // shows as a toast through ShowSendFailure.
            _callbacks.OptimisticAppendText(message, time, null, optimisticDateMs);
            return;
        }

        // Without debug login the window's legacy sender takes the text; this path does not clear
        // the box or consume mentions.
        var legacyTime = DateTime.Now.ToString("HH:mm");
        _callbacks.LegacySendText(target, message, legacyTime);
    }

    /// <summary>
    /// Returns true when the input was consumed: empty, too long, unchanged (exit edit, no network
    /// call), offline or sent. Returns false when not editing, when the session id differs (the
    /// group flag is not compared), or when the message is gone, in which case edit is left without
    /// restoring text mode and the caller sends the text as a new message.
    /// </summary>
    private async Task<bool> TryHandleEditSendAsync(string rawInput, ChatSendTarget target)
    {
        if (!ChatEditMode ||
            string.IsNullOrWhiteSpace(ChatEditFingerPrint) ||
            string.IsNullOrWhiteSpace(ChatEditOriginContent) ||
            !string.Equals(ChatEditSessionId, target.SessionId, StringComparison.Ordinal))
        {
            return false;
        }

        var editedContent = ChatMessageTextHelper.TrimMessageContent(rawInput);
        if (string.IsNullOrWhiteSpace(editedContent))
        {
            return true;
        }

        if (ChatMessageTextHelper.IsOutgoingTextTooLong(editedContent)
            || ChatMessageTextHelper.IsOutgoingTextTooLargeUtf8(editedContent, 12288))
        {
            _callbacks.ShowLocalized("TcpErr_TextTooLong", string.Empty);
            return true;
        }

        if (string.Equals(editedContent, ChatEditOriginContent, StringComparison.Ordinal))
        {
            LocalDbService.TryClearEditDraft(target.AlarmType, target.SessionId);
            _callbacks.ExitEditMode(restoreTextMode: true);
            return true;
        }

        var accountUid = _callbacks.GetAccountUid();
        var messageExists = !ChatEditMessageDeleted
            && ChatMessageEditHelper.MessageExists(
                accountUid,
                target.SessionId,
                target.IsGroup,
                ChatEditFingerPrint);
        if (!messageExists)
        {
            _callbacks.ExitEditMode(restoreTextMode: false);
            LocalDbService.TryClearEditDraft(target.AlarmType, target.SessionId);
            return false;
        }

        if (!MobileTcpDebugLoginSettings.Enabled || !_sendService.IsOnline)
        {
            _callbacks.ShowLocalized("Msg_MobileTcpOffline", string.Empty);
            return true;
        }

        // Values are captured before ExitEditMode runs, so the send and the failure callback do
        // not depend on the edit properties afterwards.
        var fingerPrint = ChatEditFingerPrint!;
        var originContent = ChatEditOriginContent!;
        var senderDisplayName = _callbacks.GetSenderDisplayName();
        var uiMessages = _callbacks.GetActiveUiMessages();
        // Edit mode and its stored draft end before the network call; on failure OnEditSendFailed
        // receives the original and edited text so the window can restore the edit.
        _callbacks.ExitEditMode(restoreTextMode: true);
        LocalDbService.TryClearEditDraft(target.AlarmType, target.SessionId);

        try
        {
            var editMeta = EditMessageData.Create(editedContent, senderDisplayName, accountUid, fingerPrint);
            var result = await _sendService.SendEditAsync(target, editMeta, senderDisplayName);
            if (!result.Success)
            {
                _callbacks.OnEditSendFailed(new ChatEditRestoreArgs
                {
                    SessionId = target.SessionId,
                    IsGroup = target.IsGroup,
                    AlarmType = target.AlarmType,
                    FingerPrint = fingerPrint,
                    OriginContent = originContent,
                    EditedContent = editedContent,
                    ErrorMessage = result.ErrorMessage ?? string.Empty
                });
                return true;
            }

            _callbacks.OnEditApplied(new ChatEditApplyArgs
            {
                SessionId = target.SessionId,
                IsGroup = target.IsGroup,
                AlarmType = target.AlarmType,
                FingerPrint = fingerPrint,
                EditedContent = editedContent,
                UiMessages = uiMessages
            });
        }
        catch (Exception ex)
        {
            _callbacks.OnEditSendFailed(new ChatEditRestoreArgs
            {
                SessionId = target.SessionId,
                IsGroup = target.IsGroup,
                AlarmType = target.AlarmType,
                FingerPrint = fingerPrint,
                OriginContent = originContent,
                EditedContent = editedContent,
                ErrorMessage = ex.Message
            });
        }

        return true;
    }

    /// <summary>
    /// Returns false without a quote so the plain path runs; once in quote mode every outcome
    /// returns true, including empty, too-long and offline input, which keep the quote and text in
    /// place.
    /// </summary>
    private async Task<bool> TryHandleQuoteSendAsync(string rawInput, ChatSendTarget target)
    {
        if (!ChatQuoteMode || _pendingQuoteMeta == null)
        {
            return false;
        }

        var content = ChatMessageTextHelper.TrimMessageContent(rawInput);
        if (string.IsNullOrWhiteSpace(content))
        {
            return true;
        }

        if (ChatMessageTextHelper.IsOutgoingTextTooLong(content)
            || ChatMessageTextHelper.IsOutgoingTextTooLargeUtf8(content, 12288))
        {
            _callbacks.ShowLocalized("TcpErr_TextTooLong", string.Empty);
            return true;
        }

        if (!MobileTcpDebugLoginSettings.Enabled || !_sendService.IsOnline)
        {
            _callbacks.ShowLocalized("Msg_MobileTcpOffline", string.Empty);
            return true;
        }

        // Cloned before ClearQuote nulls the field; the copy is what the background send and the
        // optimistic row use.
        var quoteMeta = _pendingQuoteMeta.Clone();
        var senderDisplayName = _callbacks.GetSenderDisplayName();
        var time = DateTime.Now.ToString("HH:mm");
        var atUserIds = ConsumeAtUsersForSend(target, content);
        ClearQuote();
        ComposeText = null;
        var optimisticDateMs = _callbacks.PrepareOutgoingTextDateMs();

        _ = Task.Run(async () =>
        {
            try
            {
                // ConfigureAwait(false) keeps the rest of this lambda on the thread pool, so
                // ShowSendFailure and BindOutgoingFingerPrint run there.
                var result = await _sendService
                    .SendTextAsync(
                        target,
                        content,
                        senderDisplayName,
                        quoteMeta,
                        null,
                        optimisticDateMs,
                        atUserIds)
                    .ConfigureAwait(false);
                if (!result.Success)
                {
                    ShowSendFailure(result.ErrorMessage);
                    return;
                }

                if (!string.IsNullOrWhiteSpace(result.FingerPrint))
                {
                    _callbacks.BindOutgoingFingerPrint(result.FingerPrint);
                }
            }
            catch (Exception ex)
            {
                ShowSendFailure(ex.Message);
            }
        });

        _callbacks.OptimisticAppendText(content, time, quoteMeta, optimisticDateMs);
        return true;
    }

    /// <summary>Sends to the target taken when the send started and returns whether it went out.</summary>
    public async Task<bool> SendLottieAsync(
        ChatSendTarget target,
        PigeonChat.MobileTcp.Models.LottieMeta lottieMeta,
        string? fingerPrint = null,
        long? dateMs = null)
    {
        // Offline or debug login disabled returns false with no toast; each media send below does
        // the same, leaving the message to the caller.
        if (!MobileTcpDebugLoginSettings.Enabled || !_sendService.IsOnline)
        {
            return false;
        }

        var senderDisplayName = _callbacks.GetSenderDisplayName();
        var sessionId = target.SessionId;
        try
        {
            var result = await _sendService.SendLottieAsync(
                target,
                lottieMeta,
                senderDisplayName,
                dateMs: dateMs,
                fingerPrint: fingerPrint);
            if (!result.Success)
            {
                ShowSendFailure(result.ErrorMessage);
                return false;
            }

            // The returned fingerprint is bound only when the caller passed none, i.e. when the
            // row has no fingerprint of its own yet.
            if (!string.IsNullOrWhiteSpace(result.FingerPrint) && string.IsNullOrWhiteSpace(fingerPrint))
            {
                _callbacks.BindOutgoingFingerPrint(result.FingerPrint);
            }

            // Uses the session id captured at the start, so the refreshed conversation is the one
            // sent to even if another chat is open now.
            _callbacks.RefreshConversationList(sessionId);
            return true;
        }
        catch (Exception ex)
        {
            ShowSendFailure(ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Like the file, video and voice sends below: sends to the target taken when the send started
    /// (not the chat open now) and returns whether it went out, so the caller can mark its row failed.
    /// </summary>
    public async Task<bool> SendImageAsync(
        ChatSendTarget target,
        ImageMeta imageMeta,
        string localCachePath,
        string pathSegment,
        string fingerPrint,
        long? dateMs = null)
    {
        if (!MobileTcpDebugLoginSettings.Enabled || !_sendService.IsOnline)
        {
            return false;
        }

        var senderDisplayName = _callbacks.GetSenderDisplayName();
        var sessionId = target.SessionId;
        try
        {
            var result = await _sendService.SendImageAsync(
                target,
                imageMeta,
                localCachePath,
                pathSegment,
                senderDisplayName,
                fingerPrint: fingerPrint,
                dateMs: dateMs);
            if (!result.Success)
            {
                ShowSendFailure(result.ErrorMessage);
                return false;
            }

            _callbacks.RefreshConversationList(sessionId);
            return true;
        }
        catch (Exception ex)
        {
            ShowSendFailure(ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Progress, pause gate and token are passed through; if the service throws when cancelled, the
    /// catch reports it through ShowSendFailure like any other error.
    /// </summary>
    public async Task<bool> SendFileAsync(
        ChatSendTarget target,
        FileMeta fileMeta,
        string localCachePath,
        string pathSegment,
        string fingerPrint,
        long? dateMs = null,
        IProgress<FileDownloadProgress>? uploadProgress = null,
        StreamPauseGate? uploadPauseGate = null,
        CancellationToken cancellationToken = default)
    {
        if (!MobileTcpDebugLoginSettings.Enabled || !_sendService.IsOnline)
        {
            return false;
        }

        var senderDisplayName = _callbacks.GetSenderDisplayName();
        var sessionId = target.SessionId;
        try
        {
            var result = await _sendService.SendFileAsync(
                target,
                fileMeta,
                localCachePath,
                pathSegment,
                senderDisplayName,
                fingerPrint: fingerPrint,
                dateMs: dateMs,
                uploadProgress: uploadProgress,
                uploadPauseGate: uploadPauseGate,
                cancellationToken: cancellationToken);
            if (!result.Success)
            {
                ShowSendFailure(result.ErrorMessage);
                return false;
            }

            _callbacks.RefreshConversationList(sessionId);
            return true;
        }
        catch (Exception ex)
        {
            ShowSendFailure(ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Here uploadProgress comes before dateMs, the reverse of SendFileAsync, so positional callers
    /// must follow this order.
    /// </summary>
    public async Task<bool> SendShortVideoAsync(
        ChatSendTarget target,
        FileMeta fileMeta,
        PreparedOutgoingShortVideo prepared,
        string pathSegment,
        string fingerPrint,
        IProgress<FileDownloadProgress>? uploadProgress = null,
        long? dateMs = null,
        StreamPauseGate? uploadPauseGate = null,
        CancellationToken cancellationToken = default)
    {
        if (!MobileTcpDebugLoginSettings.Enabled || !_sendService.IsOnline)
        {
            return false;
        }

        var senderDisplayName = _callbacks.GetSenderDisplayName();
        var sessionId = target.SessionId;
        try
        {
            var result = await _sendService.SendShortVideoAsync(
                target,
                fileMeta,
                prepared,
                pathSegment,
                senderDisplayName,
                fingerPrint,
                uploadProgress,
                dateMs,
                uploadPauseGate: uploadPauseGate,
                cancellationToken: cancellationToken);
            if (!result.Success)
            {
                ShowSendFailure(result.ErrorMessage);
                return false;
            }

            _callbacks.RefreshConversationList(sessionId);
            return true;
        }
        catch (Exception ex)
        {
            ShowSendFailure(ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Voice sends pass fingerPrint and dateMs to the service by position.
    /// </summary>
    public async Task<bool> SendVoiceAsync(
        ChatSendTarget target,
        VoiceMeta voiceMeta,
        string localCachePath,
        string pathSegment,
        string fingerPrint,
        long? dateMs = null)
    {
        if (!MobileTcpDebugLoginSettings.Enabled || !_sendService.IsOnline)
        {
            return false;
        }

        var senderDisplayName = _callbacks.GetSenderDisplayName();
        var sessionId = target.SessionId;
        try
        {
            var result = await _sendService.SendVoiceAsync(
                target,
                voiceMeta,
                localCachePath,
                pathSegment,
                senderDisplayName,
                fingerPrint,
                dateMs);
            if (!result.Success)
            {
                ShowSendFailure(result.ErrorMessage);
                return false;
            }

            _callbacks.RefreshConversationList(sessionId);
            return true;
        }
        catch (Exception ex)
        {
            ShowSendFailure(ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Maps error text to a toast: blank, "offline" (any case) or the localized offline text show
    /// the offline message; the localized too-long text or any text containing "frame body is too
    /// large" show the too-long message; anything else shows the generic failure with the text. A
    /// failed result with a null message therefore shows as offline.
    /// </summary>
    private void ShowSendFailure(string? errorMessage)
    {
        var text = errorMessage ?? string.Empty;
        if (string.IsNullOrWhiteSpace(text)
            || string.Equals(text, "offline", StringComparison.OrdinalIgnoreCase)
            || string.Equals(text, L10n.S("TcpErr_MobileTcpOffline"), StringComparison.Ordinal))
        {
            _callbacks.ShowLocalized("Msg_MobileTcpOffline", string.Empty);
            return;
        }

        if (string.Equals(text, L10n.S("TcpErr_TextTooLong"), StringComparison.Ordinal)
            || text.Contains("frame body is too large", StringComparison.OrdinalIgnoreCase))
        {
            _callbacks.ShowLocalized("TcpErr_TextTooLong", string.Empty);
            return;
        }

        _callbacks.ShowLocalized("Msg_ImSendFailed", text);
    }
}
