/*
 * Defines two data shapes for conversation (alarm) rows: ConversationListRecord is the read shape,
 * with pin, at-me and draft fields, and ConversationAlarmRecord is the write shape passed to the
 * upsert methods.
 */
using Microsoft.Data.Sqlite;

namespace PigeonChat.LocalDb;

/// <summary>会话列表摘要（表 alarm 投影）。</summary>
public sealed class ConversationListRecord
{
    public int AlarmType { get; init; }

    public string DataId { get; init; } = string.Empty;

    public string Title { get; init; } = string.Empty;

    public string PreviewContent { get; init; } = string.Empty;

    public long DateMs { get; init; }

    public int UnreadCount { get; init; }

    public string FingerPrint { get; init; } = string.Empty;

    public string? AvatarFileName { get; init; }

    /// <summary>对应 Android alarm.isAlwaysTop。</summary>
    public bool IsAlwaysTop { get; init; }

    public bool IsAtMe { get; init; }

    public string? ComposeDraftContent { get; init; }

    public string? ComposeDraftImages { get; init; }
}

/// <summary>写入/更新会话行所需字段。</summary>
public sealed class ConversationAlarmRecord
{
    public int AlarmType { get; init; }

    public string DataId { get; init; } = string.Empty;

    public string Title { get; init; } = string.Empty;

    public string PreviewContent { get; init; } = string.Empty;

    public long DateMs { get; init; }

    public int UnreadCount { get; init; }

    public string FingerPrint { get; init; } = string.Empty;

    public string? AvatarFileName { get; init; }

    /// <summary>
    /// The bootstrap code never sets this, so the rows it builds carry false.
    /// </summary>
    public bool IsAtMe { get; init; }
}
