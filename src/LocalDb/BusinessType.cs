namespace PigeonChat.LocalDb;

/// <summary>
/// 会话 / 消息业务类型（对齐 Android BusinessType）：alarmType 会话类型、历史 chatType 会话线路，
/// 以及预览不加发送者前缀的群消息类型。
/// </summary>
public static class BusinessType
{
    /// <summary>alarmType of a friend chat.</summary>
    public const int ChatMsg = 4;

    /// <summary>alarmType of a stranger (temp) chat.</summary>
    public const int ChatStranger = 8;

    /// <summary>alarmType of a group chat.</summary>
    public const int Group = 9;

    /// <summary>History chat types (MobileTcpConst.ChatType*Int): friend, stranger, group.</summary>
    public const int ChatLineFriend = 0;
    public const int ChatLineStranger = 1;
    public const int ChatLineGroup = 2;

    /// <summary>Message types (MobileTcpConst.MsgTypeRedEnvelope / MsgTypeSystemInfo).</summary>
    public const int ChatRedPacket = 30;
    public const int ChatSystemNotice = 90;
}
