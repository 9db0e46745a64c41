/*
 * Holds a conversation's unsent input draft, and a message-edit draft, in memory, along with
 * helpers that move image paths to and from their stored form. SealImagePathsForDraft passes each
 * path through LocalMediaCrypto. SerializeImagePaths joins the paths into a single
 * newline-separated string, and DeserializeImagePaths splits that string back into a list. Both of
 * those keep only paths that exist as files. FormatListPreview builds the one-line text shown for
 * a draft in the conversation list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using PigeonChat.Localization;
using PigeonChat.MobileTcp;
using PigeonChat.Services;

namespace PigeonChat.LocalDb
{
    /// <summary>
    /// 会话输入框草稿（与 Android draft_content + draft_img 列思想对齐）。
    /// </summary>
    public sealed class ChatComposeDraftRecord
    {
        public string? Content { get; init; }

        /// <summary>
        /// 已加密占位式内部路径列表，重启后可还原图片草稿。
        /// </summary>
        public IReadOnlyList<string> ImagePaths { get; init; } = Array.Empty<string>();

        /// <summary>是否应从列表中移除（仅空白文本且无图片）。</summary>
        public bool IsEmpty => string.IsNullOrWhiteSpace(Content) && (ImagePaths == null || ImagePaths.Count == 0);

        /// <summary>
        /// Counts the non-blank lines without checking the file system. It can therefore report
        /// more images than DeserializeImagePaths returns for the same string, for example
        /// "a\r\n\r\nb" counts 2 even if neither file exists.
        /// </summary>
        public static int CountImagePathsRaw(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return 0;
            var n = 0;
            // Splitting on both '\n' and '\r' with RemoveEmptyEntries treats CRLF, LF and CR line
            // endings alike.
            foreach (var line in raw.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (line.Trim().Length > 0)
                    n++;
            }

            return n;
        }

        /// <summary>
        /// 将一次性 img_ref 转为草稿用加密占位路径；已是加密路径则原样保留。
        /// </summary>
        public static IReadOnlyList<string> SealImagePathsForDraft(IEnumerable<string>? paths)
        {
            if (paths == null)
                return Array.Empty<string>();

            // The list is created lazily, so when every path is blank or fails, the shared empty
            // array is returned.
            List<string>? list = null;
            foreach (var raw in paths)
            {
                if (string.IsNullOrWhiteSpace(raw))
                    continue;
                try
                {
                    // Any exception from sealing drops only that entry, so one bad path does not
                    // discard the rest of the draft's images.
                    var sealed_ = LocalMediaCrypto.EnsureSealedComposeDraftImage(raw);
                    list ??= new List<string>();
                    // Duplicates are removed case-insensitively and first-seen order is kept.
                    if (!list.Contains(sealed_, StringComparer.OrdinalIgnoreCase))
                        list.Add(sealed_);
                }
                catch
                {
                    /* 跳过无效路径，保留可用项 */
                }
            }

            return (IReadOnlyList<string>?)list ?? Array.Empty<string>();
        }

        /// <summary>
        /// Each entry is trimmed and made absolute. Only files that exist now are kept, duplicates
        /// are removed case-insensitively, and the result is joined with '\n'. Null means "no
        /// images", both for a null input and when nothing survives.
        /// </summary>
        public static string? SerializeImagePaths(IEnumerable<string>? paths)
        {
            if (paths == null)
                return null;

            var list = new List<string>();
            foreach (var raw in paths)
            {
                if (string.IsNullOrWhiteSpace(raw))
                    continue;
                try
                {
                    var full = Path.GetFullPath(raw.Trim());
                    if (File.Exists(full) && !list.Contains(full, StringComparer.OrdinalIgnoreCase))
                        list.Add(full);
                }
                catch
                {
                    // 忽略无效路径字符串
                }
            }

            return list.Count == 0 ? null : string.Join("\n", list);
        }

        public static IReadOnlyList<string> DeserializeImagePaths(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return Array.Empty<string>();

            var list = new List<string>();
            foreach (var line in raw.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var trimmed = line.Trim();
                if (trimmed.Length == 0)
                    continue;
                try
                {
                    // Relative lines resolve against the current working directory. Lines that are
                    // malformed or whose file is missing are dropped.
                    var full = Path.GetFullPath(trimmed);
                    if (File.Exists(full) && !list.Contains(full, StringComparer.OrdinalIgnoreCase))
                        list.Add(full);
                }
                catch
                {
                    // 忽略无效路径字符串
                }
            }

            return list;
        }

        /// <summary>
        /// An image draft always puts the localized image label first. A non-empty single-line text
        /// is appended with no separator, giving label, then label+text; with no images, blank text
        /// gives null.
        /// </summary>
        public static string? FormatListPreview(string? content, int imageCount)
        {
            var textPart = string.IsNullOrWhiteSpace(content)
                ? string.Empty
                : ConversationPreviewHelper.ToSingleLinePreview(content);

            if (imageCount <= 0)
                return string.IsNullOrEmpty(textPart) ? null : textPart;

            var imagePart = L10n.S("Preview_Image");
            return string.IsNullOrEmpty(textPart) ? imagePart : imagePart + textPart;
        }

        public string? ToListPreview()
            => FormatListPreview(Content, ImagePaths?.Count ?? 0);
    }

    /// <summary>编辑模式持久化草稿（与 Android edit_draft_* 一致，存指纹）。</summary>
    public sealed class ChatEditDraftRecord
    {
        public string FingerPrint { get; init; } = string.Empty;

        public string Content { get; init; } = string.Empty;

        public string OriginContent { get; init; } = string.Empty;
    }
}
