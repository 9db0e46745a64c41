/*
 * Holds the width, height and file name of an image message body, read from either JSON or a bare
 * file path. FromJson sniffs for known JSON keys first, then falls back to path heuristics with a
 * fixed 500 by 500 size. TryParse additionally requires a non-blank PhotoName.
 */
using System;
using System.Text.Json.Serialization;
using PigeonChat.Infrastructure;

namespace PigeonChat.MobileTcp.Models;

/// <summary>IM 图片消息（<c>I4::</c> 体）附言 JSON，等价于 Android <c>ImageMessageBody</c>。</summary>
public sealed class ImageMeta
{
    [JsonPropertyName("photoWidth")]
    public int PhotoWidth { get; set; }

    [JsonPropertyName("photoHeight")]
    public int PhotoHeight { get; set; }

    [JsonPropertyName("photoName")]
    public string? PhotoName { get; set; }

    public string ToJson()
    {
        return AppJson.Serialize(this);
    }

    /// <summary>
    /// 部分会话将图片上传后用明文路径作为消息体正文，而非 JSON；此时按路径构造元数据。
    /// </summary>
    public static ImageMeta? FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            // Key sniffing rather than a leading brace: any text naming photoWidth or photoName
            // goes to the deserializer, and JSON lacking both keys is never parsed as JSON.
            if (json.Contains("photoWidth", StringComparison.Ordinal) ||
                json.Contains("photoName", StringComparison.Ordinal))
            {
                return AppJson.Deserialize<ImageMeta>(json);
            }

            // 文件名 / 相对路径，不含 JSON 括号
            var t = json.Trim();
            // A brace anywhere rules out the path branch, so JSON without the known keys returns
            // null.
            if (!t.Contains('{', StringComparison.Ordinal) && LooksLikePhotoPath(t))
            {
                // A bare path carries no dimensions, so a fixed 500 by 500 size is assumed.
                return new ImageMeta { PhotoName = t, PhotoWidth = 500, PhotoHeight = 500 };
            }
        }
        catch
        {
            return null;
        }

        return null;
    }

    private static bool LooksLikePhotoPath(string value)
    {
        // Any slash, a th_ prefix or a listed image extension qualifies, case-insensitively. For
        // example, "a/b" and "photo.PNG" pass, while "photo.txt" fails.
        if (value.Contains('/', StringComparison.Ordinal) ||
            value.StartsWith("th_", StringComparison.OrdinalIgnoreCase) ||
            value.StartsWith("ChatPicture/", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return value.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) ||
               value.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase) ||
               value.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ||
               value.EndsWith(".gif", StringComparison.OrdinalIgnoreCase) ||
               value.EndsWith(".webp", StringComparison.OrdinalIgnoreCase) ||
               value.EndsWith(".bmp", StringComparison.OrdinalIgnoreCase);
    }

    public static bool TryParse(string? json, out ImageMeta meta)
    {
        var parsed = FromJson(json);
        // A parsed object without a file name counts as failure.
        if (parsed != null && !string.IsNullOrWhiteSpace(parsed.PhotoName))
        {
            meta = parsed;
            return true;
        }

        meta = new ImageMeta();
        return false;
    }
}
