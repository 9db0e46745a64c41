namespace PigeonChat.LocalDb;

/// <summary>本地最新一条可作历史同步游标的消息（好友行用协议指纹，群行用 parent 指纹）。</summary>
public sealed class HistoryMessageCursor
{
    public long DateMs { get; init; }

    public string FingerPrint { get; init; } = string.Empty;

    /// <summary>"friend" or "group".</summary>
    public string Source { get; init; } = string.Empty;

    /// <summary>Peer uid for a friend row, group id for a group row.</summary>
    public string SessionId { get; init; } = string.Empty;

    /// <summary>msgType as stored (text column).</summary>
    public string MsgType { get; init; } = string.Empty;
}
