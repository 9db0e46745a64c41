/*
 * Data holders for paged multi-device history sync. ImHistoryMessageQuery describes one request.
 * ImHistoryMessageBatch carries one page of raw rows, plus the fingerprint to pass back as the
 * next StartFingerprint. ImHistoryMessageSyncResult totals the counts and any error for a whole
 * conversation sync. No logic lives here; paging is driven by each batch's ShouldContinue and
 * NextStartFingerprint.
 */
using System.Collections.Generic;

namespace PigeonChat.MobileTcp.Models;

/// <summary>
/// 多设备消息同步接口返回的一页数据，等价于 Android
/// <c>GetHistoryMessageListResult</c> 中逐步继续查询所需的最小信息。
/// </summary>
public sealed class ImHistoryMessageBatch
{
    /// <summary>原始二维行列表。</summary>
    public IReadOnlyList<IReadOnlyList<string>> Rows { get; init; } =
        System.Array.Empty<IReadOnlyList<string>>();

    /// <summary>原始返回行数达到 <see cref="ImHistoryMessageQuery.RowCount"/> 时为 true。</summary>
    public bool ShouldContinue { get; init; }

    /// <summary>最后一行用于标识下一页起点的完整指纹（时间 + 类型 + 消息ID，保留尾空白）。</summary>
    public string? NextStartFingerprint { get; init; }

    /// <summary>本次请求序号，从 0 开始。</summary>
    public int RequestIndex { get; init; }
}

/// <summary>
/// 通用消息精确拉取条件。服务端以通信者 UID（Luid/Ruid）筛选会话。
/// </summary>
public sealed class ImHistoryMessageQuery
{
    /// <summary>发送方通信者 UID；服务端会同时匹配 Luid=from&amp;&amp;Ruid=to 与 Luid=to&amp;&amp;Ruid=from 两个方向。</summary>
    public string Luid { get; init; } = string.Empty;

    /// <summary>接收方通信者 UID。</summary>
    public string Ruid { get; init; } = string.Empty;

    /// <summary>起始时间（毫秒）。</summary>
    public long StartTimestamp { get; init; }

    /// <summary>结束时间（毫秒）。</summary>
    public long EndTimestamp { get; init; }

    /// <summary>当前页最后一行回传的完整游标指纹，为空表示从结束时间向回查询。</summary>
    public string? StartFingerprint { get; init; }

    /// <summary>排序方式，<c>0</c> 为降序，<c>1</c> 为升序。</summary>
    public int OrderBy { get; init; }

    /// <summary>默认 1，表示结束时间边界包含在当前页内。</summary>
    public int IncludeEndTimestamp { get; init; } = 1;

    /// <summary>起始边界是否参与查询，0 表示排除起始时间同一查询中的行。</summary>
    public int IncludeStartTimestamp { get; init; }

    /// <summary>每页最大原始返回行数，默认 10000。</summary>
    public int RowCount { get; init; } = MobileTcpConst.HistoryRequestBatchSize;
}

/// <summary>
/// 单个会话多设备同步的结果摘要。
/// </summary>
public sealed class ImHistoryMessageSyncResult
{
    /// <summary>
    /// Starts true, so a result built without setting it reports success; a failure must set it to
    /// false explicitly, alongside ErrorMessage.
    /// </summary>
    public bool Succeeded { get; init; } = true;
    public int HttpRequestCount { get; init; }
    /// <summary>
    /// Stored independently as an init value, not computed from the per-kind counts below.
    /// </summary>
    public int TotalRows { get; init; }
    /// <summary>
    /// Row counts split by conversation kind: friend, guest and group.
    /// </summary>
    public int FriendChatRows { get; init; }
    public int GuestChatRows { get; init; }
    public int GroupChatRows { get; init; }
    public int TextRows { get; init; }
    /// <summary>
    /// Rows rejected as invalid, counted apart from DuplicateRows.
    /// </summary>
    public int SkippedInvalidRows { get; init; }
    /// <summary>写入当前会话展示线程（Imuser 或 Imgroup）的行数。</summary>
    public int InsertedMessages { get; init; }
    /// <summary>写入群线程（Imgroup）的行数。</summary>
    public int InsertedGroupMessages { get; init; }
    /// <summary>
    /// Command rows and cleared sessions are tallied separately from inserted messages.
    /// </summary>
    public int CommandRows { get; init; }
    public int ClearedSessionCount { get; init; }
    public int DuplicateRows { get; init; }
    public string? ErrorMessage { get; init; }
}
