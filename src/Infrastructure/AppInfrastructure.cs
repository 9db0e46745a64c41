/*
 * Centralizes the System.Text.Json setup and adds lenient helpers for reading values. AppJson
 * holds two shared option sets: one writes null properties and one leaves them out. It wraps
 * serialize, deserialize and parse calls in two forms: strict versions that throw, and Try
 * versions that return default or null on blank or bad input. JsonObjectExtensions looks up a
 * single property of a parsed JsonObject and passes the node to the JsonNodeExtensions scalar
 * converters. Those converters turn strings, numbers and booleans into each other rather than
 * failing when the kind does not match.
 */
using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace PigeonChat.Infrastructure
{
    /// <summary>统一 JSON 序列化配置（对齐 Android Jackson）。</summary>
    public static class AppJson
    {
        /// <summary>
        /// These are the default options. Property names are kept exactly as declared or as set by
        /// JsonPropertyName, and they are matched case-sensitively on read. Numeric properties also
        /// accept quoted numbers such as "12".
        /// </summary>
        public static JsonSerializerOptions Options { get; } = CreateOptions(ignoreNullOnWrite: false);

        /// <summary>
        /// These use the same settings, except that properties whose value is null are left out of
        /// the written JSON instead of being written as null.
        /// </summary>
        public static JsonSerializerOptions OptionsIgnoreNull { get; } = CreateOptions(ignoreNullOnWrite: true);

        private static JsonSerializerOptions CreateOptions(bool ignoreNullOnWrite)
        {
            var options = new JsonSerializerOptions
            {
                PropertyNamingPolicy = null,
                WriteIndented = false,
                PropertyNameCaseInsensitive = false,
                NumberHandling = JsonNumberHandling.AllowReadingFromString,
                DefaultBufferSize = 16 * 1024
            };

            if (ignoreNullOnWrite)
            {
                options.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull;
            }

            return options;
        }

        public static string Serialize(object value)
            => JsonSerializer.Serialize(value, Options);

        public static string Serialize(object value, JsonSerializerOptions options)
            => JsonSerializer.Serialize(value, options);

        /// <summary>
        /// Reads strictly with Options. A payload that deserializes to null, such as the literal
        /// null, raises InvalidOperationException. Malformed JSON raises the serializer's own
        /// exception.
        /// </summary>
        public static T Deserialize<T>(string json)
        {
            var value = JsonSerializer.Deserialize<T>(json, Options);
            if (value == null)
            {
                throw new InvalidOperationException("Failed to deserialize " + typeof(T).Name + ".");
            }

            return value;
        }

        /// <summary>
        /// Reads leniently. Blank input, the literal null and any exception during deserialization
        /// all yield default, so callers cannot tell missing input from malformed input.
        /// </summary>
        public static T? TryDeserialize<T>(string? json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return default;
            }

            try
            {
                return JsonSerializer.Deserialize<T>(json, Options);
            }
            catch
            {
                return default;
            }
        }

        /// <summary>
        /// Throws when the text parses to JSON null. A root that is not an object, such as an
        /// array, makes AsObject throw instead.
        /// </summary>
        public static JsonObject ParseObject(string json)
        {
            var node = JsonNode.Parse(json)?.AsObject();
            if (node == null)
            {
                throw new InvalidOperationException("Failed to parse JSON object.");
            }

            return node;
        }

        /// <summary>
        /// Returns null for blank text, JSON null, a root that is not an object, or malformed JSON,
        /// because every exception is swallowed.
        /// </summary>
        public static JsonObject? TryParseObject(string? json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            try
            {
                return JsonNode.Parse(json)?.AsObject();
            }
            catch
            {
                return null;
            }
        }

        public static JsonNode? ParseNode(string json)
            => JsonNode.Parse(json);

        /// <summary>
        /// A null node yields default for T rather than an exception: null for reference types and
        /// zero for value types.
        /// </summary>
        public static T DeserializeNode<T>(JsonNode? node)
        {
            if (node == null)
            {
                return default!;
            }

            return JsonSerializer.Deserialize<T>(node, Options)!;
        }
    }

    /// <summary>JsonObject 安全字段读取（对齐 Android JsonKit.optString/optBoolean 等）。</summary>
    public static class JsonObjectExtensions
    {
        /// <summary>
        /// A missing property and a JSON null both give null. Other values go through
        /// GetScalarString, so the number 42 comes back as "42".
        /// </summary>
        public static string? GetString(this JsonObject? obj, string propertyName)
        {
            if (obj == null)
            {
                return null;
            }

            return obj[propertyName]?.GetScalarString();
        }

        public static bool? GetBoolOrNull(this JsonObject? obj, string propertyName)
        {
            if (obj == null)
            {
                return null;
            }

            return obj[propertyName]?.GetScalarBool();
        }

        /// <summary>
        /// Missing, null or unparseable values all read as false.
        /// </summary>
        public static bool GetBool(this JsonObject? obj, string propertyName)
            => obj.GetBoolOrNull(propertyName) ?? false;

        public static int? GetIntOrNull(this JsonObject? obj, string propertyName)
        {
            if (obj == null)
            {
                return null;
            }

            return obj[propertyName]?.GetScalarInt();
        }

        public static long? GetLongOrNull(this JsonObject? obj, string propertyName)
        {
            if (obj == null)
            {
                return null;
            }

            return obj[propertyName]?.GetScalarLong();
        }
    }

    /// <summary>JsonNode 辅助（对齐 Android JsonNode 直接使用场景）。</summary>
    public static class JsonNodeExtensions
    {
        public static string? GetString(this JsonNode? node, string propertyName)
            => (node as JsonObject)?.GetString(propertyName);

        public static bool IsNullOrNullKind(this JsonNode? node)
            => node == null || node.GetValueKind() == JsonValueKind.Null;

        public static bool IsStringKind(this JsonNode? node)
            => node is JsonValue && node.GetValueKind() == JsonValueKind.String;

        public static bool IsObjectKind(this JsonNode? node)
            => node is JsonObject || (node != null && node.GetValueKind() == JsonValueKind.Object);

        public static bool IsArrayKind(this JsonNode? node)
            => node is JsonArray || (node != null && node.GetValueKind() == JsonValueKind.Array);

        public static bool IsNumberKind(this JsonNode? node)
            => node is JsonValue && node.GetValueKind() == JsonValueKind.Number;

        public static bool IsBooleanKind(this JsonNode? node)
            => node is JsonValue && (node.GetValueKind() == JsonValueKind.True || node.GetValueKind() == JsonValueKind.False);

        public static JsonObject? AsObjectOrNull(this JsonNode? node)
            => node as JsonObject ?? (node != null && node.GetValueKind() == JsonValueKind.Object
                ? node.AsObject()
                : null);

        public static JsonArray? AsArrayOrNull(this JsonNode? node)
            => node as JsonArray ?? (node != null && node.GetValueKind() == JsonValueKind.Array
                ? node.AsArray()
                : null);

        /// <summary>
        /// Only string values are unwrapped with GetValue&lt;string&gt;. Other scalars and
        /// containers are returned as the node's ToString text instead of null, so the number 42
        /// gives "42" and true gives "true".
        /// </summary>
        public static string? GetScalarString(this JsonNode? node)
        {
            if (node == null || node.IsNullOrNullKind())
            {
                return null;
            }

            if (!IsStringKind(node))
            {
                return node.ToString();
            }

            return node.GetValue<string>();
        }

        /// <summary>
        /// Numeric nodes are read directly. Everything else is converted to text and parsed, so
        /// "12" gives 12, while "abc" or true gives null.
        /// </summary>
        public static int? GetScalarInt(this JsonNode? node)
        {
            if (node == null || node.IsNullOrNullKind())
            {
                return null;
            }

            if (IsNumberKind(node))
            {
                return node.GetValue<int>();
            }

            return int.TryParse(node.GetScalarString(), out int value) ? value : null;
        }

        public static long? GetScalarLong(this JsonNode? node)
        {
            if (node == null || node.IsNullOrNullKind())
            {
                return null;
            }

            if (IsNumberKind(node))
            {
                return node.GetValue<long>();
            }

            return long.TryParse(node.GetScalarString(), out long value) ? value : null;
        }

        /// <summary>
        /// This is the fallback after the true and false kinds. Text accepted by bool.TryParse maps
        /// as usual, case-insensitively. "1", whether a string or the number 1, gives true. Any
        /// other non-empty text, such as "0" or "yes", gives false, and empty text gives null.
        /// </summary>
        public static bool? GetScalarBool(this JsonNode? node)
        {
            if (node == null || node.IsNullOrNullKind())
            {
                return null;
            }

            if (IsBooleanKind(node))
            {
                return node.GetValue<bool>();
            }

            string? text = node.GetScalarString();
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }

            if (bool.TryParse(text, out bool boolValue))
            {
                return boolValue;
            }

            return text == "1";
        }
    }
}
