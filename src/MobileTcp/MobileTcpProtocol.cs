namespace PigeonChat.MobileTcp;

/// <summary>IM 协议中本地合成消息使用的类型值。</summary>
public static class MobileTcpProtocol
{
    /// <summary>群系统事件（ty 90），显示文本由 ImAutoClearService.ResolveGroupSystemDisplayText 给出。</summary>
    public const int MessageTypeGroupChatSystemEvent = MobileTcpConst.MsgTypeSystemInfo;
}

/// <summary>应用内消息类型。</summary>
public static class ImAppMessageTypes
{
    /// <summary>系统提示（ty 90）。</summary>
    public const int System90 = MobileTcpConst.MsgTypeSystemInfo;
}

/// <summary>会话（talk）类型，与 chatType 同值：HistorySyncUnreadTracker 的槽位。</summary>
public static class ImTalkType
{
    public const int Group = MobileTcpConst.ChatTypeGroupInt;
}

/// <summary>群聊消息 ty 中按类型处理的几种。</summary>
public enum GroupChatMsgType
{
    Text = MobileTcpConst.MsgTypeText,
    SystemEvent = MobileTcpConst.MsgTypeSystemInfo,
}
