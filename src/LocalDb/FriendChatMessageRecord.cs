using System.Runtime.CompilerServices;
using System.Text.Json;
using PigeonChat.MobileTcp;

namespace PigeonChat.LocalDb
{
    /// <summary>
    /// 好友单聊消息快照，包含引用、转发、表情回应、编辑状态等扩展信息。
    /// </summary>
    public sealed class FriendChatMessageRecord : IChatMessageBodyExtrasRecord, IChatMessageQuoteRecord, IChatMessageForwardRecord
    {
        /// <summary>
        /// 当前登录账号 UID。
        /// </summary>
        public string AccountUid { get; init; } = string.Empty;

        /// <summary>
        /// 会话对方 UID。
        /// </summary>
        public string PeerUid { get; init; } = string.Empty;

        /// <summary>
        /// 发送者 UID。
        /// </summary>
        public string SenderId { get; init; } = string.Empty;

        /// <summary>
        /// 发送者昵称。
        /// </summary>
        public string SenderDisplayName { get; init; } = string.Empty;

        /// <summary>
        /// 正文文本。
        /// </summary>
        public string Text { get; init; } = string.Empty;

        /// <summary>
        /// 消息指纹。
        /// </summary>
        public string FingerPrint { get; init; } = string.Empty;

        /// <summary>
        /// 消息时间戳（毫秒）。
        /// </summary>
        public long DateMs { get; init; }

        /// <summary>
        /// 发送状态，默认为 1。
        /// </summary>
        public int SendStatus { get; init; } = 1;

        /// <summary>
        /// 阅读状态。
        /// </summary>
        public int ReadStatus { get; init; }

        /// <summary>
        /// 数据库 rowid。
        /// </summary>
        public long RowId { get; init; }

        /// <summary>
        /// 消息类型。
        /// </summary>
        public int MsgType { get; init; }

        /// <summary>
        /// 表情回应（reaction）JSON，默认为空对象。
        /// </summary>
        public string FaceRepliesJson { get; init; } = "{}";

        /// <summary>
        /// 被引用消息的指纹。
        /// </summary>
        public string QuoteFp { get; init; }

        /// <summary>
        /// 被引用消息的发送者 UID。
        /// </summary>
        public string QuoteSenderUid { get; init; }

        /// <summary>
        /// 被引用消息发送者昵称。
        /// </summary>
        public string QuoteSenderNick { get; init; }

        /// <summary>
        /// 被引用消息状态。
        /// </summary>
        public int QuoteStatus { get; init; }

        /// <summary>
        /// 被引用消息内容快照。
        /// </summary>
        public string QuoteContent { get; init; }

        /// <summary>
        /// 被引用消息类型。
        /// </summary>
        public int QuoteType { get; init; }

        /// <summary>
        /// 是否为转发消息。
        /// </summary>
        public bool IsForward { get; init; }

        /// <summary>
        /// 转发来源 UID。
        /// </summary>
        public string ForwardFromUid { get; init; }

        /// <summary>
        /// 转发来源指纹。
        /// </summary>
        public string ForwardFromFp { get; init; }

        /// <summary>
        /// 是否被编辑过。
        /// </summary>
        public bool IsEdited { get; init; }

        /// <summary>
        /// 过期时间。
        /// </summary>
        public long ExpireTime { get; init; }
    }
}
