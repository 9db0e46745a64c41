/*
 * Copies chat bubble text to the clipboard and reports a failure as a localization resource key.
 */
using System;
using System.Windows;
using PigeonChat.Models;
using PigeonChat.MobileTcp;
using PigeonChat.UserControls;

namespace PigeonChat.Utils;

/// <summary>聊天气泡文本复制（优先 Alt+左键选区，否则整段 content）。</summary>
public static class ChatMessageCopyHelper
{
    /// <param name="message">当前气泡消息模型</param>
    /// <param name="errorResourceKey">失败时资源键（可再经 L10n.S）</param>
    public static bool TryCopy(Message message, out string? errorResourceKey)
    {
        // An active selection wins before the message type is checked, so it can be copied from
        // any bubble. Otherwise only a non-empty text message is copied, in full. errorResourceKey
        // stays null on success.
        errorResourceKey = null;
        if (ColorEmojiTextBlock.TryCopyActiveSelection())
            return true;

        if (ChatMessageMenuRules.ResolveMsgType(message) != MobileTcpConst.MsgTypeText)
        {
            errorResourceKey = "ChatMessageMenu_CopyUnsupported";
            return false;
        }

        var text = message.Content;
        if (string.IsNullOrEmpty(text))
        {
            errorResourceKey = "ChatMessageMenu_CopyEmpty";
            return false;
        }

        try
        {
            Clipboard.SetText(text);
            return true;
        }
        catch (Exception)
        {
            errorResourceKey = "ChatMessageMenu_CopyFailed";
            return false;
        }
    }
}
