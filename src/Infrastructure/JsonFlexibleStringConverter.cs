using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PigeonChat.Infrastructure;

/// <summary>
/// 放宽后端 string 类型：JSON 字符串原样读取，数字（及其他值）按原始文本读取。
///
/// 部分协议字段（如 g_id、user_uid）有时以数字输出，直接按字符串反序列化会抛异常。
/// </summary>
public sealed class JsonFlexibleStringConverter : JsonConverter<string?>
{
    public override bool HandleNull => true;

    /// <summary>
    /// A number keeps its wire text, so 1001 reads as "1001" and -1 as "-1"; null reads as null.
    /// </summary>
    public override string? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.Null:
                return null;
            case JsonTokenType.String:
                return reader.GetString();
            default:
                using (var doc = JsonDocument.ParseValue(ref reader))
                {
                    return doc.RootElement.GetRawText();
                }
        }
    }

    /// <summary>
    /// Writing always emits a JSON string (or null), the form the reader accepts first.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, string? value, JsonSerializerOptions options)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStringValue(value);
    }
}
