namespace PigeonChat.LocalDb;

/// <summary>消息表 msgType 取值（对齐 Android BelneRixMessageType；列按文本存，绑定时转字符串）。</summary>
public enum BelneRixMessageType
{
    MsgTypeText = 0,
    MsgTypeImage = 1,
    MsgVoice = 2,
    MsgTypeCommonFile = 5,
    MsgTypeVideoFile = 6,
    MsgLocation = 8,
    MsgSystemText = 90,
    MsgReadReceipt = 94,
}

/// <summary>出站消息 readStatus 列（对齐 Android BelneRixMessageReadStatus）。</summary>
public enum BelneRixMessageReadStatus
{
    NOT_READ = 0,
    READ = 1,
}
