namespace PigeonChat.LocalDb;

/// <summary>消息体附加字段（引用 + 合并转发），入库时一并绑定。</summary>
public interface IChatMessageBodyExtrasRecord : IChatMessageQuoteRecord, IChatMessageForwardRecord
{
}
