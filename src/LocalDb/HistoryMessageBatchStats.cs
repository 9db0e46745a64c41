using System.Collections.Generic;

namespace PigeonChat.LocalDb;

/// <summary>一批历史消息入库的统计（HistoryMessageBatchProcessor 填写，HistoryBatchUiCoordinator 读取）。</summary>
public sealed class HistoryMessageBatchStats
{
    public int TotalRows { get; set; }

    public int FriendRows { get; set; }

    public int GuestRows { get; set; }

    public int GroupRows { get; set; }

    public int TextRows { get; set; }

    /// <summary>Command rows (clears, reads, edits, revokes...) that change stored rows instead of adding one.</summary>
    public int CommandRows { get; set; }

    public int Skipped { get; set; }

    public int DuplicateInBatch { get; set; }

    public int DuplicateQoS { get; set; }

    public int InsertFailed { get; set; }

    /// <summary>Friend and group messages inserted; InsertedGroupMessages counts the group part again.</summary>
    public int InsertedMessages { get; set; }

    public int InsertedGroupMessages { get; set; }

    /// <summary>Conversation rows written; UpsertedGroupAlarms counts the group part again.</summary>
    public int UpsertedAlarms { get; set; }

    public int UpsertedGroupAlarms { get; set; }

    public List<HistoryTouchedSession> TouchedSessions { get; } = new();

    public List<HistoryClearedSession> ClearedSessions { get; } = new();
}

/// <summary>本批写过会话行的会话，供会话列表原地置顶。</summary>
public sealed class HistoryTouchedSession
{
    public string SessionId { get; init; } = string.Empty;

    public int AlarmType { get; init; }

    public string Title { get; init; } = string.Empty;

    public string Preview { get; init; } = string.Empty;

    public long DateMs { get; init; }

    public int UnreadCount { get; init; }
}

/// <summary>本批中由清空记录命令（93/95）清掉的会话。</summary>
public sealed class HistoryClearedSession
{
    public string SessionId { get; init; } = string.Empty;

    public bool IsGroup { get; init; }

    /// <summary>History chat type of the row (friend, guest or group).</summary>
    public int ChatType { get; init; }

    /// <summary>Messages dated before this were removed.</summary>
    public long BeforeDateMs { get; init; }
}
