/*
 * Read-only view of a stored message's forward flag with its ForwardFromUid and ForwardFromFp
 * values.
 */
using PigeonChat.Models;

namespace PigeonChat.LocalDb;

/// <summary>合并转发历史记录接口，对齐 Android ChatRecordsDataRecord。</summary>
public interface IChatMessageForwardRecord
{
    bool IsForward { get; }
    string ForwardFromUid { get; }
    string ForwardFromFp { get; }
}
