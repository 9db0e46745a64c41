/*
 * Carries the read-only inputs from which a chat message context menu is built. Every value is
 * fixed at initialization, and IsSystemNotificationChat is recomputed from SessionId through
 * PeerRelationHelper on each read.
 */
using PigeonChat.Utils;

namespace PigeonChat.MobileTcp.Models;

/// <summary>聊天消息右键菜单上下文。</summary>
public sealed class ChatMessageMenuContext
{
    public string SessionId { get; init; } = string.Empty;

    public int ChatType { get; init; }

    public string LocalUserId { get; init; } = string.Empty;

    public bool IsMultiSelectMode { get; init; }

    public bool IsGroupOwner { get; init; }

    /// <summary>当前用户在会话内的显示昵称（群内优先昵称，否则自身昵称）。</summary>
    public string? LocalDisplayName { get; init; }

    public bool IsSystemNotificationChat => PeerRelationHelper.IsSystemNotification(SessionId);
}
