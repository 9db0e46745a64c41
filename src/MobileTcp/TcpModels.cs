/*
 * Holds two init-only data types for file transfer: one describes a file ready to send (name, MD5,
 * length and local source path), the other is a download progress snapshot. The snapshot has a
 * factory for the finished state, and its speed text is built by FileMeta.FormatFileSize with "/s"
 * appended.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Sockets;
using System.Text.Json;
using PigeonChat.MobileTcp.Models;

namespace PigeonChat.MobileTcp;

/// <summary>准备发送的文件（已压缩等）。</summary>
public sealed class PreparedOutgoingFile
{
    /// <summary>原始文件名（含扩展名）。</summary>
    public string OriginalFileName { get; init; } = string.Empty;

    /// <summary>上传端 MD5。</summary>
    public string FileMd5 { get; init; } = string.Empty;

    /// <summary>实际待发送长度。</summary>
    public long FileLength { get; init; }

    /// <summary>发送源路径。</summary>
    public string LocalCachePath { get; init; } = string.Empty;
}

/// <summary>下载进度与速度快照。</summary>
public sealed class FileDownloadProgress
{
    /// <summary>已接收的字节数。</summary>
    public long BytesReceived { get; init; }

    /// <summary>总字节数；未知为 null。</summary>
    public long? TotalBytes { get; init; }

    /// <summary>进度百分比（0～100）。</summary>
    public double Percent { get; init; }

    /// <summary>下行速度（字节/秒）。</summary>
    public long BytesPerSecond { get; init; }

    /// <summary>完成态快照；Percent=100，<paramref name="totalBytesHint"/> 不大于 0 时总字节数为 null。</summary>
    public static FileDownloadProgress Complete(long totalBytesHint) => new()
    {
        BytesReceived = Math.Max(0, totalBytesHint),
        TotalBytes = totalBytesHint > 0 ? totalBytesHint : null,
        Percent = 100,
        BytesPerSecond = 0
    };

    /// <summary>速度文本；<paramref name="showZero"/>=false 且速度为 0 时返回空。</summary>
    public string FormatSpeedText(bool showZero = false)
    {
        // A negative speed is handled like zero. With showZero true it still returns the formatted
        // zero size plus "/s"; otherwise it returns an empty string.
        if (BytesPerSecond <= 0)
            return showZero ? FileMeta.FormatFileSize(0, 1) + "/s" : string.Empty;
        // For example, a BytesPerSecond of 2048 gives the text of FormatFileSize(2048, 1) followed
        // by "/s".
        return FileMeta.FormatFileSize(BytesPerSecond, 1) + "/s";
    }
}
