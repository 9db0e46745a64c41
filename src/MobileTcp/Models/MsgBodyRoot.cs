/*
 * Base for the private, group and guest message bodies, holding their shared quote and forward
 * fields. Apply writes a quote and/or forward onto a body. After deserialization, FinalizeParse
 * moves forward data that arrived under older key names, captured in ExtensionData, into the
 * snake_case properties. It then drops ExtensionData so those extra keys are not written out again
 * by a later serialization.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using PigeonChat.Infrastructure;

namespace PigeonChat.MobileTcp.Models;

/// <summary>1020/1021 消息体公共字段（引用、转发）。</summary>
public class MsgBodyRoot
{
    [JsonPropertyName("quote_fp")]
    public string? QuoteFp { get; set; }

    [JsonPropertyName("quote_sender_uid")]
    public string? QuoteSenderUid { get; set; }

    [JsonPropertyName("quote_sender_nick")]
    public string? QuoteSenderNick { get; set; }

    [JsonPropertyName("quote_status")]
    public int QuoteStatus { get; set; }

    [JsonPropertyName("quote_content")]
    public string? QuoteContent { get; set; }

    [JsonPropertyName("quote_type")]
    public int QuoteType { get; set; }

    /// <summary>
    /// Read through JsonFlexibleBoolConverter; when writing, false is the default and is left out.
    /// </summary>
    [JsonPropertyName("is_forward")]
    [JsonConverter(typeof(JsonFlexibleBoolConverter))]
    [JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public bool IsForward { get; set; }

    [JsonPropertyName("forward_from_uid")]
    [JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? ForwardFromUid { get; set; }

    [JsonPropertyName("forward_from_fp")]
    [JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? ForwardFromFp { get; set; }

    /// <summary>捕获手机客户端已发送的额外字段（如 delPlatformFlag:"1"）。</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }

    /// <summary>
    /// Either argument may be null and is then skipped. A quote overwrites all six quote fields,
    /// nulls included.
    /// </summary>
    public void Apply(QuoteMeta? quote, ForwardMeta? forward)
    {
        quote?.ApplyTo(this);
        forward?.ApplyTo(this);
    }

    internal static T FinalizeParse<T>(T body) where T : MsgBodyRoot
    {
        body.AbsorbLegacyForwardNames();
        return body;
    }

    /// <summary>
    /// Fills a property only when its standard key left it empty. For example,
    /// {"isForward":"1","forwardFromUid":"42"} gives IsForward true and ForwardFromUid "42", while
    /// a non-blank forward_from_uid is kept. The uid is taken from forwardFromUid first, then from
    /// ForwardFrom.
    /// </summary>
    internal void AbsorbLegacyForwardNames()
    {
        // With no extra keys there is nothing to map; an empty dictionary is still set to null.
        if (ExtensionData is not { Count: > 0 })
        {
            ExtensionData = null;
            return;
        }

        if (!IsForward)
        {
            IsForward = ReadFlexibleBool("isForward");
        }

        if (string.IsNullOrWhiteSpace(ForwardFromUid))
        {
            ForwardFromUid = FirstNonEmpty(ReadString("forwardFromUid"), ReadString("ForwardFrom"));
        }

        if (string.IsNullOrWhiteSpace(ForwardFromFp))
        {
            ForwardFromFp = ReadString("forwardFromFp");
        }

        // Cleared after mapping so that every extra key, including unrelated ones, is dropped from
        // later output.
        ExtensionData = null;
    }

    /// <summary>
    /// Accepts true/false, any integer (non-zero means true), or a string handled by
    /// ParseFlexibleFlag. A missing key or any other kind, such as a fractional number, reads as
    /// false.
    /// </summary>
    private bool ReadFlexibleBool(string name)
    {
        if (ExtensionData is not { } dict || !dict.TryGetValue(name, out var el))
        {
            return false;
        }

        return el.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number when el.TryGetInt64(out var num) => num != 0,
            JsonValueKind.String => ParseFlexibleFlag(el.GetString()),
            _ => false
        };
    }

    private string? ReadString(string name)
    {
        if (ExtensionData is not { } dict || !dict.TryGetValue(name, out var el))
        {
            return null;
        }

        // Non-string values use their raw JSON text, so the number 42 reads as "42". Blank results
        // become null.
        var s = el.ValueKind == JsonValueKind.String ? el.GetString() : el.ToString();
        return string.IsNullOrWhiteSpace(s) ? null : s;
    }

    private static string? FirstNonEmpty(string? left, string? right)
        => string.IsNullOrWhiteSpace(left) ? right : left;

    /// <summary>
    /// Accepts "true" or "false" in any case through bool.TryParse. Otherwise only exactly "1"
    /// counts as true, so "0" or "yes" give false.
    /// </summary>
    private static bool ParseFlexibleFlag(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        if (bool.TryParse(text, out var flag))
        {
            return flag;
        }

        return text == "1";
    }
}
