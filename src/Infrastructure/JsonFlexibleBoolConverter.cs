/*
 * System.Text.Json converter for bool properties that reads lenient wire values and always writes
 * 0 or 1. A value written and then read back keeps its meaning, because 1 reads as true and 0 as
 * false.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PigeonChat.Infrastructure;

/// <summary>
/// 放宽后端 bool 类型：JSON 原生布尔 + 整数（非零为 true）+ 字符串（"true"/"false"/"1"）。
///
/// 部分协议字段以 0/1 形式输出，直接按原生布尔反序列化会抛异常。
/// 此转换器消除 wire 格式差异，让客户端对后端的真/假判定保持一致。
/// </summary>
public sealed class JsonFlexibleBoolConverter : JsonConverter<bool>
{
    public override bool Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.True:
                return true;
            case JsonTokenType.False:
                return false;

            // 只有非零整数才是 true，0 与非整数都返回 false。
            case JsonTokenType.Number:
                // Fractional or out-of-range numbers fail TryGetInt64 and count as false. For
                // example, 1.5 is false while 2 is true.
                if (reader.TryGetInt64(out var longValue))
                {
                    return longValue != 0;
                }

                return false;

            case JsonTokenType.String:
                var raw = reader.GetString();
                if (string.IsNullOrWhiteSpace(raw))
                {
                    return false;
                }

                // bool.TryParse ignores letter case, so "TRUE" is true. The ordinal check below
                // makes "01" or "yes" false.
                if (bool.TryParse(raw, out var stringAsBool))
                {
                    return stringAsBool;
                }

                // 其余字符串中只有 "1" 判为 true。
                return string.Equals(raw, "1", StringComparison.Ordinal);

            case JsonTokenType.Null:
            default:
                return false;
        }
    }

    public override void Write(Utf8JsonWriter writer, bool value, JsonSerializerOptions options)
    {
        // 写出 0/1 数字而不是原生 JSON true/false。
        writer.WriteNumberValue(value ? 1 : 0);
    }
}
