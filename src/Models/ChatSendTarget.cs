/*
 * Describes where the open chat sends: a friend or group session, its display name and an alarm
 * type.
 */
namespace PigeonChat.Models;

/// <summary>当前聊天发送目标（好友或群）。</summary>
public sealed class ChatSendTarget
{
    public int AlarmType { get; init; }
    public bool IsGroup { get; init; }
    public string SessionId { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
}
