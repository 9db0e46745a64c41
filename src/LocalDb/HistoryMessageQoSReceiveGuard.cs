/*
 * Holds one process-wide fingerprint set behind a single lock: HasReceived checks it and
 * MarkReceived records into it. The queue keeps insertion order, so once MaxEntries is passed the
 * earliest-added fingerprint is dropped from the set. Blank fingerprints are never recorded and
 * never count as received.
 */
using System.Collections.Generic;

namespace PigeonChat.LocalDb;

/// <summary>
/// 已收到消息的指纹（实时推送与历史同步共用），同一条消息从两条路来时只入库一次。
/// Keeps the newest MaxEntries fingerprints; the oldest are forgotten first.
/// </summary>
public static class HistoryMessageQoSReceiveGuard
{
    private const int MaxEntries = 20000;
    private static readonly object Gate = new();
    private static readonly HashSet<string> Received = new(StringComparer.Ordinal);
    private static readonly Queue<string> Order = new();

    public static bool HasReceived(string? fingerPrint)
    {
        if (string.IsNullOrWhiteSpace(fingerPrint))
            return false;

        lock (Gate)
        {
            return Received.Contains(fingerPrint);
        }
    }

    public static void MarkReceived(string? fingerPrint)
    {
        if (string.IsNullOrWhiteSpace(fingerPrint))
            return;

        lock (Gate)
        {
            // A duplicate mark returns early, so it is neither queued again nor made younger.
            if (!Received.Add(fingerPrint))
                return;
            Order.Enqueue(fingerPrint);
            while (Order.Count > MaxEntries)
                Received.Remove(Order.Dequeue());
        }
    }
}
