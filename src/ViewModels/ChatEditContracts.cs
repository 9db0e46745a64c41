/*
 * Defines two init-only argument snapshots for a message edit: one taken after the edit is applied
 * optimistically, and one for rolling it back, which also carries the original text and an error
 * message.
 */
using System.Collections.Generic;
using PigeonChat.Models;
using PigeonChat.MobileTcp.Models;

namespace PigeonChat.ViewModels;

/// <summary>保存管理器乐观更新后的参数快照。</summary>
public sealed class ChatEditApplyArgs
{
    public string SessionId { get; init; } = string.Empty;

    public bool IsGroup { get; init; }

    public int AlarmType { get; init; }

    public string FingerPrint { get; init; } = string.Empty;

    public string EditedContent { get; init; } = string.Empty;

    /// <summary>
    /// Null when no UI list is supplied, while every string property defaults to empty rather than
    /// null.
    /// </summary>
    public IList<Message>? UiMessages { get; init; }
}

/// <summary>保存管理器发送失败时回滚数据库与 UI 气泡。</summary>
public sealed class ChatEditRestoreArgs
{
    public string SessionId { get; init; } = string.Empty;

    public bool IsGroup { get; init; }

    public int AlarmType { get; init; }

    public string FingerPrint { get; init; } = string.Empty;

    public string OriginContent { get; init; } = string.Empty;

    public string EditedContent { get; init; } = string.Empty;

    public string ErrorMessage { get; init; } = string.Empty;
}
