/*
 * Parse-only model of a per-user system notice payload, carrying a sort value, a reason, the
 * nickname of whoever made the change, and an auto-clear time kept as a string. FromJson returns
 * null on blank or malformed JSON instead of throwing.
 */
using PigeonChat.Infrastructure;

namespace PigeonChat.MobileTcp.Models;

/// <summary>当前用户的系统消息（已读未读通知，CMD 3003 + replayType=1）。</summary>
public sealed class UserSystemMessage
{
    [System.Text.Json.Serialization.JsonPropertyName("sort")]
    public int Sort { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("reason")]
    public string? Reason { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("changedByNickName")]
    public string? ChangedByNickName { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("autoClearMessageTime")]
    public string? AutoClearMessageTime { get; set; }

    public static UserSystemMessage? FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            return AppJson.Deserialize<UserSystemMessage>(json);
        }
        catch
        {
            return null;
        }
    }
}
