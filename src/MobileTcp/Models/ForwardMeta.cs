/*
 * Holds the three forward fields that sit on the message body root rather than in extraInfo, with
 * copy helpers to and from MsgBodyRoot. On serialization a false IsForward and a null uid or fp
 * are omitted from the JSON.
 */
using System.Text.Json.Serialization;
using PigeonChat.Infrastructure;

namespace PigeonChat.MobileTcp.Models;

/// <summary>
/// 转发消息根字段（应用于 <c>MsgBodyRoot</c> 而非 extraInfo）。
/// </summary>
public class ForwardMeta
{
    [JsonPropertyName("is_forward")]
    [JsonConverter(typeof(JsonFlexibleBoolConverter))]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool IsForward { get; set; }

    [JsonPropertyName("forward_from_uid")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ForwardFromUid { get; set; }

    [JsonPropertyName("forward_from_fp")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ForwardFromFp { get; set; }

    /// <summary>
    /// Overwrites all three fields on target, including setting them to false or null.
    /// </summary>
    public void ApplyTo(MsgBodyRoot target)
    {
        target.IsForward = IsForward;
        target.ForwardFromUid = ForwardFromUid;
        target.ForwardFromFp = ForwardFromFp;
    }

    public ForwardMeta Clone() => new()
    {
        IsForward = IsForward,
        ForwardFromUid = ForwardFromUid,
        ForwardFromFp = ForwardFromFp
    };

    public static ForwardMeta? FromBody(MsgBodyRoot? body)
    {
        // Returns null for a body that is not forwarded. A blank uid or fp becomes null so it is
        // omitted when written again.
        if (body is null || !body.IsForward)
        {
            return null;
        }

        return new ForwardMeta
        {
            IsForward = true,
            ForwardFromUid = string.IsNullOrWhiteSpace(body.ForwardFromUid) ? null : body.ForwardFromUid,
            ForwardFromFp = string.IsNullOrWhiteSpace(body.ForwardFromFp) ? null : body.ForwardFromFp
        };
    }
}
