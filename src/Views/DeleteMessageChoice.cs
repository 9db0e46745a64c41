namespace PigeonChat.Views;

/// <summary>删除消息弹窗选择（对齐 IM Android 底部「为自己删除 / 为所有人删除」）。</summary>
public enum DeleteMessageChoice
{
    /// <summary>
    /// Cancel is the default value, so an unset choice reads as Cancel.
    /// </summary>
    Cancel,
    DeleteForMe,
    DeleteForEveryone,
}
