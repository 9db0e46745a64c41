/*
 * Quote context carried along when messages are forwarded, mirroring the six quote fields of
 * MsgBodyRoot under the same JSON names. ApplyTo copies all six fields onto another QuoteMeta or
 * onto a message body, and Clone is built on the first overload. CopyIfHasContent and FromBody
 * both treat a blank QuoteContent as no quote and return null; otherwise they return a fresh copy.
 */
using System.Text.Json.Serialization;

namespace PigeonChat.MobileTcp.Models;

/// <summary>多选转发时保留的引用/转发上下文（写入 1020 消息体）。</summary>
public class QuoteMeta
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
    /// Overwrites every field, nulls and zeros included, so the target ends up as an exact field
    /// copy.
    /// </summary>
    public void ApplyTo(QuoteMeta target)
    {
        target.QuoteFp = QuoteFp;
        target.QuoteSenderUid = QuoteSenderUid;
        target.QuoteSenderNick = QuoteSenderNick;
        target.QuoteStatus = QuoteStatus;
        target.QuoteContent = QuoteContent;
        target.QuoteType = QuoteType;
    }

    public void ApplyTo(MsgBodyRoot target)
    {
        target.QuoteFp = QuoteFp;
        target.QuoteSenderUid = QuoteSenderUid;
        target.QuoteSenderNick = QuoteSenderNick;
        target.QuoteStatus = QuoteStatus;
        target.QuoteContent = QuoteContent;
        target.QuoteType = QuoteType;
    }

    public QuoteMeta Clone()
    {
        var clone = new QuoteMeta();
        ApplyTo(clone);
        return clone;
    }

    /// <summary>
    /// A quote with a fingerprint but blank content is dropped. For example, QuoteFp "x" with
    /// QuoteContent " " gives null.
    /// </summary>
    public static QuoteMeta? CopyIfHasContent(QuoteMeta? source)
    {
        if (source is null || string.IsNullOrWhiteSpace(source.QuoteContent))
        {
            return null;
        }

        return source.Clone();
    }

    /// <summary>
    /// Uses the same blank-content rule as CopyIfHasContent, so a body's quote survives only when
    /// it has text.
    /// </summary>
    public static QuoteMeta? FromBody(MsgBodyRoot? body)
    {
        if (body is null || string.IsNullOrWhiteSpace(body.QuoteContent))
        {
            return null;
        }

        return new QuoteMeta
        {
            QuoteFp = body.QuoteFp,
            QuoteSenderUid = body.QuoteSenderUid,
            QuoteSenderNick = body.QuoteSenderNick,
            QuoteStatus = body.QuoteStatus,
            QuoteContent = body.QuoteContent,
            QuoteType = body.QuoteType
        };
    }
}
