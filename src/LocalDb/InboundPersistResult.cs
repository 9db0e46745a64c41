/*
 * Carries the result of writing one inbound message back to the conversation list: on success, the
 * row's type, id, title, preview, date, unread count and at-me flag. Failed is one shared instance
 * whose Succeeded stays false and whose fields keep their defaults.
 */
using System;
using System.Collections.Generic;

namespace PigeonChat.LocalDb;

/// <summary>入站消息落库结果：会话行的新状态，供会话列表原地更新。</summary>
public sealed class InboundPersistResult
{
    public static InboundPersistResult Failed { get; } = new();

    public bool Succeeded { get; init; }

    public int AlarmType { get; init; }

    public string DataId { get; init; } = string.Empty;

    public string Title { get; init; } = string.Empty;

    public string PreviewContent { get; init; } = string.Empty;

    public long AlarmDateMs { get; init; }

    public int UnreadCount { get; init; }

    public bool IsAtMe { get; init; }

    /// <summary>Fingerprints whose face replies arrived before the message and are replayed now.</summary>
    public IReadOnlyList<string> ReplayedFaceReplyFingerPrints { get; init; } = Array.Empty<string>();
}
