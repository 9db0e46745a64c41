/*
 * Result of a timestamp-cursor page query: the page's items, plus flags telling whether older or
 * newer rows remain beyond it.
 */
using System.Collections.Generic;
using PigeonChat.MobileTcp.Models;

namespace PigeonChat.LocalDb
{
    /// <summary>聊天记录分页查询结果（时间戳双向游标硬切片）。</summary>
    public sealed class ChatMessagePageResult<T>
    {
        public IReadOnlyList<T> Items { get; init; } = new List<T>();

        /// <summary>上方是否还有更早一页（向上滚动可开口）。</summary>
        public bool HasMoreOlder { get; init; }

        /// <summary>下方是否还有更新一页（向下滚动可开口）。</summary>
        public bool HasMoreNewer { get; init; }
    }
}
