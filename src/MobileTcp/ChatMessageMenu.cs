/*
 * Decides which context-menu actions, reactions and folder or save targets a message bubble
 * offers. ChatMessageMenuBuilder.Build asks ChatMessageMenuRules predicates in a fixed order:
 * Quote, Copy, Forward plus MultiSelect, Edit, OpenFileFolder, SaveFileAs, Delete. Nearly every
 * rule starts from ResolveMsgType, which infers a type from filled fields when MsgType is 0.
 * Forwardability drives the forward and multi-select actions and the reaction row, and it is also
 * the base for quoting. For images, the save-as check calls ReconcileLocalImagePath, which can
 * rewrite the message's ImageLocalPath, so building a menu may change the message.
 */
using System.IO;
using PigeonChat.LocalDb;
using PigeonChat.Localization;
using PigeonChat.Models;
using PigeonChat.MobileTcp.Models;
using PigeonChat.Services;

namespace PigeonChat.MobileTcp;

/// <summary>
/// 消息气泡右键菜单项（对齐 MsgHandler.showMemu 条件判断）
/// </summary>
public sealed class ChatMessageMenuItem
{
    public int ActionId { get; init; }
    public string Title { get; init; } = string.Empty;
    /// <summary>
    /// Marks the delete entry so the UI can tell it apart from the other actions.
    /// </summary>
    public bool IsDelete { get; init; }
}

/// <summary>
/// 消息菜单展示模型（表情 + 整页功能分区）
/// </summary>
public sealed class ChatMessageMenuModel
{
    public bool ShowReactionFaces { get; init; }
    public IReadOnlyList<ReplyFaceEntry> ReactionFaces { get; init; } = Array.Empty<ReplyFaceEntry>();
    public IReadOnlyList<ChatMessageMenuItem> Actions { get; init; } = Array.Empty<ChatMessageMenuItem>();

    /// <summary>
    /// 菜单顶部预览：发送者（可空，无标题时整块隐藏）
    /// </summary>
    public bool ShowPreviewSender { get; init; }
    public string PreviewSender { get; init; }

    /// <summary>
    /// 菜单顶部预览：消息内容摘要
    /// </summary>
    public string PreviewContent { get; init; }
}

/// <summary>
/// 构建消息菜单项（对齐 MsgHandler.showMemu）
/// </summary>
public static class ChatMessageMenuBuilder
{
    /// <summary>
    /// The preview fields are always left empty here.
    /// </summary>
    public static ChatMessageMenuModel Build(Message message, ChatMessageMenuContext context)
    {
        var actions = new List<ChatMessageMenuItem>();

        // In system notification chats, Delete is the only action that can appear, and no
        // reactions are shown.
        if (context.IsSystemNotificationChat)
        {
            if (ChatMessageMenuRules.ShouldShowDelete(message))
                actions.Add(CreateDelete());

            return new ChatMessageMenuModel
            {
                ShowReactionFaces = false,
                Actions = actions
            };
        }

        if (ChatMessageMenuRules.ShouldShowQuote(message))
        {
            actions.Add(new ChatMessageMenuItem
            {
                ActionId = ChatMessageActionId.Quote,
                Title = L10n.S("ChatMessageMenu_Quote")
            });
        }

        if (ChatMessageMenuRules.ShouldShowCopy(message))
        {
            actions.Add(new ChatMessageMenuItem
            {
                ActionId = ChatMessageActionId.Copy,
                Title = L10n.S("ChatMessageMenu_Copy")
            });
        }

        // Forward and MultiSelect always come as a pair.
        if (ChatMessageMenuRules.IsForwardEnabled(message))
        {
            actions.Add(new ChatMessageMenuItem
            {
                ActionId = ChatMessageActionId.Forward,
                Title = L10n.S("ChatMessageMenu_Forward")
            });
            actions.Add(new ChatMessageMenuItem
            {
                ActionId = ChatMessageActionId.MultiSelect,
                Title = L10n.S("ChatMessageMenu_MultiSelect")
            });
        }

        if (ChatMessageMenuRules.ShouldShowEdit(message, context.LocalUserId))
        {
            actions.Add(new ChatMessageMenuItem
            {
                ActionId = ChatMessageActionId.Edit,
                Title = L10n.S("ChatMessageMenu_Edit")
            });
        }

        if (ChatMessageMenuRules.ShouldShowOpenFileFolder(message))
        {
            actions.Add(new ChatMessageMenuItem
            {
                ActionId = ChatMessageActionId.OpenFileFolder,
                Title = L10n.S("ChatMessageMenu_OpenFileFolder")
            });
        }

        // For images this check may update or clear message.ImageLocalPath.
        if (ChatMessageMenuRules.ShouldShowSaveFileAs(message))
        {
            actions.Add(new ChatMessageMenuItem
            {
                ActionId = ChatMessageActionId.SaveFileAs,
                Title = L10n.S("ChatMessageMenu_SaveFileAs")
            });
        }

        if (ChatMessageMenuRules.ShouldShowDelete(message))
            actions.Add(CreateDelete());

        var showReactions = ChatMessageMenuRules.ShouldShowReactionFaces(message);
        return new ChatMessageMenuModel
        {
            ShowReactionFaces = showReactions,
            ReactionFaces = showReactions ? ReplyFaceCatalog.Entries : Array.Empty<ReplyFaceEntry>(),
            ShowPreviewSender = false,
            PreviewSender = null,
            PreviewContent = null,
            Actions = actions
        };
    }

    private static ChatMessageMenuItem CreateDelete()
    {
        return new ChatMessageMenuItem
        {
            ActionId = ChatMessageActionId.Delete,
            Title = L10n.S("ChatMessageMenu_Delete"),
            IsDelete = true
        };
    }
}

/// <summary>
/// 消息菜单可见性判断（对齐 MsgHandler.showMemu）
/// </summary>
public static class ChatMessageMenuRules
{
    /// <summary>
    /// 259200000 ms is 72 hours.
    /// </summary>
    private const long EditWindowMs = 259200000L;

    /// <summary>
    /// A non-zero MsgType wins. Otherwise the first non-empty field in the order voice, image,
    /// video, file, contact, lottie decides. A MsgType-0 message with both ImagePhotoName and
    /// AttachFileName resolves to image, and one with no such field resolves to text.
    /// </summary>
    public static int ResolveMsgType(Message message)
    {
        if (message.MsgType != 0)
            return message.MsgType;

        if (!string.IsNullOrEmpty(message.VoiceFileName))
            return MobileTcpConst.ChatMsgTypeVoice;
        if (!string.IsNullOrEmpty(message.ImagePhotoName))
            return MobileTcpConst.ChatMsgTypeImage;
        if (!string.IsNullOrEmpty(message.VideoFileName))
            return MobileTcpConst.ChatMsgTypeVideo;
        if (!string.IsNullOrEmpty(message.AttachFileName))
            return MobileTcpConst.ChatMsgTypeFile;
        if (!string.IsNullOrEmpty(message.ContactCardPayload))
            return MobileTcpConst.ChatMsgTypeContact;
        if (!string.IsNullOrEmpty(message.LottieName))
            return MobileTcpConst.ChatMsgTypeLottie;

        return MobileTcpConst.ChatMsgTypeText;
    }

    /// <summary>
    /// Type 0 counts as outgoing; every other value counts as incoming.
    /// </summary>
    public static bool IsOutgoing(Message message) => message.Type == 0;

    public static bool IsControl(Message message)
    {
        var ty = ResolveMsgType(message);
        return ty == MobileTcpConst.MsgTypeSystemInfo
               || ty == MobileTcpConst.MsgTypeRevoke
               || ty == MobileTcpConst.MsgTypeMultiDeletion
               || ty == MobileTcpConst.MsgTypeMultiDeletions
               || ty == MobileTcpConst.MsgTypeGroupVoipRecord;
    }

    /// <summary>
    /// 是否允许多选转发（对齐 MsgHandler.showMemu foward_count 色块条件）
    /// </summary>
    public static bool IsForwardEnabled(Message message)
    {
        if (IsControl(message))
            return false;

        var ty = ResolveMsgType(message);
        if (ty == MobileTcpConst.ChatMsgTypeVoice || ty == MobileTcpConst.ChatMsgTypeVoip || ty == MobileTcpConst.ChatMsgTypeRichText
            || ty == MobileTcpConst.ChatMsgTypeSend || ty == MobileTcpConst.ChatMsgTypeRedEnvelope)
            return false;
        if (IsOutgoing(message) && message.SendStatus != ChatMessageSendStatus.BeReceived)
            return false;
        return true;
    }

    /// <summary>
    /// 是否显示引用（普通消息或已发送成功的语音；失败语音隐藏）
    /// </summary>
    public static bool IsQuoteEnabled(Message message)
    {
        if (IsForwardEnabled(message))
            return true;

        // Voice is not forwardable but can still be quoted.
        var ty = ResolveMsgType(message);
        return ty == MobileTcpConst.ChatMsgTypeVoice;
    }

    public static bool ShouldShowQuote(Message message)
    {
        if (!IsQuoteEnabled(message))
            return false;

        var ty = ResolveMsgType(message);
        // Only failed outgoing voice is hidden. Pending outgoing voice can still be quoted.
        if (ty == MobileTcpConst.ChatMsgTypeVoice && IsOutgoing(message) && message.SendStatus == ChatMessageSendStatus.SendFailed)
            return false;

        return true;
    }

    public static bool ShouldShowEdit(Message message, string localUserId)
    {
        var ty = ResolveMsgType(message);
        if (ty != MobileTcpConst.ChatMsgTypeText)
            return false;
        if (!IsOutgoing(message))
            return false;
        // An empty SenderId is accepted as the local user.
        if (!string.IsNullOrEmpty(message.SenderId)
            && !string.Equals(message.SenderId, localUserId, StringComparison.Ordinal))
            return false;
        if (message.SendStatus == ChatMessageSendStatus.SendFailed)
            return false;
        // A missing date (zero or less) is treated as still editable.
        if (message.DateMs <= 0)
            return true;
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Uses the device's UTC clock and a strict comparison: a message sent 71 hours ago is
        // editable, one sent exactly 72 hours ago is not.
        return now - message.DateMs < EditWindowMs;
    }

    /// <summary>
    /// 复制文本（msgtype 为 0 的文本 / 小表情）
    /// </summary>
    public static bool ShouldShowCopy(Message message)
    {
        var ty = ResolveMsgType(message);
        return ty == MobileTcpConst.ChatMsgTypeText;
    }

    /// <summary>
    /// 打开所在文件夹（文件 / 本地图片 / 短视频）
    /// </summary>
    public static bool ShouldShowOpenFileFolder(Message message)
    {
        var ty = ResolveMsgType(message);
        // Checks only that the name field is filled, not that a file exists on disk.
        return ty switch
        {
            MobileTcpConst.ChatMsgTypeFile => !string.IsNullOrWhiteSpace(message.AttachFileName),
            MobileTcpConst.ChatMsgTypeImage => !string.IsNullOrWhiteSpace(message.ImagePhotoName),
            MobileTcpConst.ChatMsgTypeVideo => !string.IsNullOrWhiteSpace(message.VideoFileName),
            _ => false
        };
    }

    /// <summary>
    /// 另存为（文件 / 图片 / 短视频，须已下载到本地）
    /// </summary>
    public static bool ShouldShowSaveFileAs(Message message)
    {
        return TryResolveDownloadedFilePath(message) != null;
    }

    public static string TryResolveMediaCacheFolder(Message message)
    {
        return ResolveMsgType(message) switch
        {
            MobileTcpConst.ChatMsgTypeFile => ImFileService.GetFileCacheDirectory(),
            MobileTcpConst.ChatMsgTypeImage => ImImageService.GetSendCacheDirectory(),
            MobileTcpConst.ChatMsgTypeVideo => ImShortVideoService.GetVideoCacheDirectory(),
            _ => null
        };
    }

    /// <summary>
    /// 解析本机已下载的本地文件路径；不存在时返回 null
    /// </summary>
    public static string TryResolveDownloadedFilePath(Message message)
    {
        return ResolveMsgType(message) switch
        {
            MobileTcpConst.ChatMsgTypeFile => ImFileService.ReconcileLocalFilePath(message),
            MobileTcpConst.ChatMsgTypeImage => ReconcileLocalImagePath(message),
            MobileTcpConst.ChatMsgTypeVideo => ImShortVideoService.ReconcileLocalVideoPath(message),
            _ => null
        };
    }

    public static string ResolveSaveAsDisplayName(Message message, string cachePath)
    {
        var displayName = ResolveMsgType(message) switch
        {
            MobileTcpConst.ChatMsgTypeFile => message.AttachFileDisplayName,
            MobileTcpConst.ChatMsgTypeImage => ImImageService.GetLocalFileNameFromPathSegment(message.ImagePhotoName),
            MobileTcpConst.ChatMsgTypeVideo => ImShortVideoService.GetLocalFileNameFromPathSegment(message.VideoFileName),
            _ => null
        };

        if (string.IsNullOrWhiteSpace(displayName))
            displayName = Path.GetFileName(cachePath);

        // Each invalid character becomes '_', so "report/1.pdf" becomes "report_1.pdf".
        foreach (var ch in Path.GetInvalidFileNameChars())
            displayName = displayName.Replace(ch, '_');

        if (string.IsNullOrWhiteSpace(displayName))
        {
            displayName = ResolveMsgType(message) switch
            {
                MobileTcpConst.ChatMsgTypeImage => "image.jpg",
                MobileTcpConst.ChatMsgTypeVideo => "video.mp4",
                _ => "file.bin"
            };
        }

        return displayName;
    }

    /// <summary>
    /// A stored path counts only if the file exists and is non-empty. Otherwise the cache path for
    /// ImagePhotoName is tried and written back onto the message, and a stale stored path is
    /// cleared. The method returns null when neither works.
    /// </summary>
    private static string ReconcileLocalImagePath(Message message)
    {
        if (!string.IsNullOrWhiteSpace(message.ImageLocalPath)
            && File.Exists(message.ImageLocalPath)
            && new FileInfo(message.ImageLocalPath).Length > 0)
        {
            return message.ImageLocalPath;
        }

        if (!string.IsNullOrWhiteSpace(message.ImagePhotoName))
        {
            var localPath = ImImageService.ResolveCachePath(message.ImagePhotoName);
            if (File.Exists(localPath) && new FileInfo(localPath).Length > 0)
            {
                message.ImageLocalPath = localPath;
                return localPath;
            }
        }

        if (!string.IsNullOrWhiteSpace(message.ImageLocalPath))
            message.ImageLocalPath = null;

        return null;
    }

    /// <summary>
    /// 是否允许删除（控制类不显示 delete — Android 分支）
    /// </summary>
    public static bool ShouldShowDelete(Message message)
    {
        return !IsControl(message);
    }

    /// <summary>
    /// Reactions are offered exactly when forwarding is.
    /// </summary>
    public static bool ShouldShowReactionFaces(Message message)
    {
        return IsForwardEnabled(message);
    }
}
