/*
 * Member entry shared by group member lists and nickname lookups, keyed on user_uid. When
 * serializing, the avatar, group id and group card properties are left out when null. UserId and
 * Nickname carry no such attribute.
 */
using System.Text.Json.Serialization;

namespace PigeonChat.MobileTcp.Models;

/// <summary>
/// 群成员列表/全网昵称解析共用结构。
/// 序列化时省略为 null 的头像、群 id 与群名片字段，避免上行成员对象夹带空值。
/// </summary>
public sealed class ImGroupMemberDto
{
    [JsonPropertyName("user_uid")]
    public string UserId { get; set; }

    [JsonPropertyName("nickname")]
    public string? Nickname { get; set; }

    /// <summary>成员头像文件名（null 省略）。</summary>
    [JsonPropertyName("userAvatarFileName")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? AvatarFileName { get; set; }

    /// <summary>成员所在群 id（null 省略）。</summary>
    [JsonPropertyName("g_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? GroupId { get; set; }

    /// <summary>Android 群名片。</summary>
    [JsonPropertyName("nickname_ingroup")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? NicknameInGroup { get; set; }
}
