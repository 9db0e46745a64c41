/*
 * Observable message list with a bulk head insert that keeps the batch's order and then trims from
 * the tail.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using PigeonChat.Models;

namespace PigeonChat.Views;

/// <summary>会话消息集合：视图绑定与分页逻辑共用同一份引用。</summary>
public sealed class ConversationMessageCollection : ObservableCollection<Message>
{
    /// <summary>批量插入列表头部。</summary>
    public int InsertRangeAtStart(IReadOnlyList<Message> batch, int maxCount = int.MaxValue)
    {
        // The return value counts tail removals; for example, 240 messages plus a batch of 20 with
        // maxCount 250 removes the last 10 and returns 10. A maxCount of zero or less turns
        // trimming off.
        if (batch.Count == 0)
            return 0;

        for (var i = 0; i < batch.Count; i++)
            Insert(i, batch[i]);

        var trimmed = 0;
        if (maxCount > 0)
        {
            while (Count > maxCount)
            {
                RemoveAt(Count - 1);
                trimmed++;
            }
        }

        return trimmed;
    }
}
