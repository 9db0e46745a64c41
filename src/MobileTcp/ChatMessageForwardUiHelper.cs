/*
 * Copies forward flags onto a local Message from a ForwardMeta or a stored record, or clears them.
 * The origin uid and fingerprint are kept only while IsForward is true, and are nulled otherwise.
 */
using PigeonChat.LocalDb;
using PigeonChat.Models;
using PigeonChat.MobileTcp.Models;

namespace PigeonChat.MobileTcp;

/// <summary>
/// 本地消息模型与转发标记同步（对齐 IMMessage.isForward / foward_from_uid / foward_from_fp）
/// </summary>
public static class ChatMessageForwardUiHelper
{
    /// <summary>
    /// A null forwardMeta counts as not forwarded and clears both origin fields.
    /// </summary>
    public static void Apply(Message message, ForwardMeta forwardMeta)
    {
        message.IsForward = forwardMeta?.IsForward ?? false;
        message.ForwardFromUid = message.IsForward ? forwardMeta?.ForwardFromUid : null;
        message.ForwardFromFp = message.IsForward ? forwardMeta?.ForwardFromFp : null;
    }

    /// <summary>
    /// record is dereferenced without a check, so it must not be null.
    /// </summary>
    public static void ApplyFromRecord(Message message, IChatMessageForwardRecord record)
    {
        message.IsForward = record.IsForward;
        message.ForwardFromUid = record.IsForward ? record.ForwardFromUid : null;
        message.ForwardFromFp = record.IsForward ? record.ForwardFromFp : null;
    }

    public static void Clear(Message message)
    {
        message.IsForward = false;
        message.ForwardFromUid = null;
        message.ForwardFromFp = null;
    }
}
