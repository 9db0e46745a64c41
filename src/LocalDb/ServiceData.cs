/*
 * Plain result types for local storage: per-category sizes, their total together with the data
 * root directory, and the outcome of a full clear.
 */
using System.Collections.Generic;

namespace PigeonChat.LocalDb
{
    /// <summary>本机数据占用中的一类。</summary>
    public sealed class LocalStorageCategory
    {
        public string Name { get; init; } = string.Empty;
        public long Bytes { get; init; }
    }

    /// <summary>本机数据占用汇总。</summary>
    public sealed class LocalStorageInfo
    {
        public long TotalBytes { get; init; }
        public string RootDirectory { get; init; } = string.Empty;
        public IReadOnlyList<LocalStorageCategory> Categories { get; init; } = new List<LocalStorageCategory>();
    }

    /// <summary>一键清理的结果。</summary>
    public sealed class LocalStorageClearResult
    {
        public int DeletedMessageCount { get; init; }
        public int DeletedAlarmCount { get; init; }
        public int DeletedFileCount { get; init; }
        /// <summary>
        /// When Success is false, the three counts stay zero and ErrorMessage carries the reason.
        /// </summary>
        public bool Success { get; init; }
        public string? ErrorMessage { get; init; }
    }
}
