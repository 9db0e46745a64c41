/*
 * Defines the callbacks a chat composer calls out through, plus an immutable record for an image
 * queued for sending. ChatComposerCallbacks is filled once through init-only properties. Its
 * delegates then carry send, edit, voice-recording, draft and focus requests back to the owner.
 * PendingComposeImage instances are what SendPendingComposeItemAsync receives.
 */
using System.Collections.Generic;
using PigeonChat.Models;
using PigeonChat.MobileTcp.Models;
using PigeonChat.Services;

namespace PigeonChat.ViewModels;

/// <summary>Leaves edit or voice-recording mode, as the composer names its argument.</summary>
public delegate void ExitComposerModeCallback(bool restoreTextMode);

public delegate void FinishVoiceRecordingCallback(bool showCancelHint);

public sealed class PendingComposeImage
{
    /// <summary>
    /// Stores the arguments unchanged; none is checked for null or empty.
    /// </summary>
    public PendingComposeImage(string filePath, System.Windows.Media.ImageSource preview, string displayName, bool isVisualPreview)
    {
        // Format "N" yields 32 hex digits without hyphens; each instance gets a fresh Id, so two
        // attachments of the same file stay distinct.
        Id = System.Guid.NewGuid().ToString("N");
        FilePath = filePath;
        Preview = preview;
        DisplayName = displayName;
        IsVisualPreview = isVisualPreview;
    }

    public string Id { get; }
    public string FilePath { get; }
    public System.Windows.Media.ImageSource Preview { get; }
    public string DisplayName { get; }
    public bool IsVisualPreview { get; }
}

/// <summary>
/// Properties left unset at initialization stay null, except SendPendingComposeItemAsync and
/// BindOutgoingFingerPrint, so whoever builds this must supply every other delegate before the
/// composer invokes it.
/// </summary>
public sealed class ChatComposerCallbacks
{
    public System.Func<ChatSendSelectionContext> GetSendContext { get; init; } = default!;
    public System.Func<long> PrepareOutgoingTextDateMs { get; init; } = default!;
    public System.Action<string, string, QuoteMeta?, long> OptimisticAppendText { get; init; } = default!;
    public System.Action<string> RefreshConversationList { get; init; } = default!;
    public System.Action<string, string> ShowLocalized { get; init; } = default!;
    public System.Action<ChatSendTarget, string, string> LegacySendText { get; init; } = default!;
    public System.Func<string> GetSenderDisplayName { get; init; } = default!;
    public System.Func<string> GetAccountUid { get; init; } = default!;
    public System.Func<IList<Message>> GetActiveUiMessages { get; init; } = default!;
    public ExitComposerModeCallback ExitEditMode { get; init; } = default!;
    public System.Action<ChatEditApplyArgs> OnEditApplied { get; init; } = default!;
    public System.Action<ChatEditRestoreArgs> OnEditSendFailed { get; init; } = default!;
    public System.Func<bool> ValidateChatTarget { get; init; } = default!;
    /// <summary>
    /// Defaults to an already-completed task, so awaiting it with no handler supplied finishes at
    /// once and sends nothing.
    /// </summary>
    public System.Func<PendingComposeImage, System.Threading.Tasks.Task> SendPendingComposeItemAsync { get; init; } =
        _ => System.Threading.Tasks.Task.CompletedTask;
    public System.Action StartVoiceRecording { get; init; } = default!;
    public ExitComposerModeCallback ExitVoiceRecordingMode { get; init; } = default!;
    public FinishVoiceRecordingCallback FinishVoiceRecording { get; init; } = default!;
    public System.Action FocusComposeInput { get; init; } = default!;
    public System.Action OnComposeDraftSourcesChanged { get; init; } = default!;
    public System.Action<string> BindOutgoingFingerPrint { get; init; } = _ => { };
}
