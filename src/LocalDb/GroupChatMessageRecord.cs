/*
 * Holds one row of the group chat message table as init-only properties. Besides the base message
 * columns, it carries extra fields for a quoted message, a forwarded message and an edited flag,
 * matching the record interfaces it implements.
 */
namespace PigeonChat.LocalDb;

/// <summary>
/// 群聊消息表一行对应的数据传输对象。
/// </summary>
public sealed class GroupChatMessageRecord
    : IChatMessageBodyExtrasRecord,
      IChatMessageQuoteRecord,
      IChatMessageForwardRecord
{
    public string AccountUid { get; init; } = string.Empty;

    public string GroupId { get; init; } = string.Empty;

    public string SenderId { get; init; } = string.Empty;

    public string SenderDisplayName { get; init; } = string.Empty;

    public string Text { get; init; } = string.Empty;

    public long DateMs { get; init; }

    public string FingerPrint { get; init; } = string.Empty;

    public string ProtocolFingerPrint { get; init; } = string.Empty;

    public int ReadStatus { get; init; }

    /// <summary>
    /// Defaults to 1 when an initializer does not set it, unlike the other integer fields, which
    /// default to zero.
    /// </summary>
    public int SendStatus { get; init; } = 1;

    public int MsgType { get; init; }

    public long RowId { get; init; }

    public long ExpireTime { get; init; }

    /// <summary>
    /// Defaults to the text of an empty JSON object rather than an empty string.
    /// </summary>
    public string FaceRepliesJson { get; init; } = "{}";

    // EXTRA_QUOTE_*
    public string? QuoteFp { get; init; }
    /// <summary>
    /// When left unset, the quote fields are null strings and zero integers.
    /// </summary>
    public string? QuoteSenderUid { get; init; }
    public string? QuoteSenderNick { get; init; }
    public int QuoteStatus { get; init; }
    public string? QuoteContent { get; init; }
    public int QuoteType { get; init; }

    // EXTRA_FORWARD_*
    public bool IsForward { get; init; }
    /// <summary>
    /// When left unset, the forward origin fields stay null and IsForward stays false.
    /// </summary>
    public string? ForwardFromUid { get; init; }
    public string? ForwardFromFp { get; init; }

    // EXTRA_EDITED
    public bool IsEdited { get; init; }
}
