/*
 * Maps a group record from the server, reading several id and count fields through
 * JsonFlexibleStringConverter and keeping unknown keys in ExtensionData. After deserialization,
 * ApplyWireKeyAliases fills the snake_case key properties from camelCase extension keys when the
 * former are blank. ShouldIncludeInRoster and IsLiveLocationTempGroup then classify the group by
 * its id, membership flag and type.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using PigeonChat.Infrastructure;

namespace PigeonChat.MobileTcp.Models;

public sealed class ImGroupInfo
{
    /// <summary>占位群；服务端返回 <c>g_id:"-1"</c> 时不展示、不可打开。</summary>
    public const string BbsGroupId = "-1";
    /// <summary>
    /// Group type marking a temporary live-location group; IsLiveLocationTempGroup compares against
    /// it after trimming.
    /// </summary>
    public const string LiveLocationTempGroupType = "10";

    [JsonPropertyName("g_id")]
    [JsonConverter(typeof(JsonFlexibleStringConverter))]
    public string GroupId { get; set; }

    [JsonPropertyName("g_status")]
    [JsonConverter(typeof(JsonFlexibleStringConverter))]
    public string? Status { get; set; }

    [JsonPropertyName("g_name")]
    public string? GroupName { get; set; }

    [JsonPropertyName("g_owner_user_uid")]
    [JsonConverter(typeof(JsonFlexibleStringConverter))]
    public string? OwnerUserId { get; set; }

    [JsonPropertyName("g_owner_name")]
    public string? OwnerName { get; set; }

    [JsonPropertyName("g_notice")]
    public string? Notice { get; set; }

    [JsonPropertyName("g_member_count")]
    [JsonConverter(typeof(JsonFlexibleStringConverter))]
    public string? MemberCount { get; set; }

    /// <summary>当前用户在本群的群内昵称/群名片。</summary>
    [JsonPropertyName("nickname_ingroup")]
    public string? NicknameInGroup { get; set; }

    /// <summary>1=当前用户仍在群中，其他非空值表示已不在群中（与 Android <c>imIsInGroup</c> 一致）。</summary>
    [JsonPropertyName("imIsInGroup")]
    [JsonConverter(typeof(JsonFlexibleStringConverter))]
    public string? IsInGroup { get; set; }

    [JsonPropertyName("g_avatar_file_name")]
    public string? AvatarFileName { get; set; }

    [JsonPropertyName("g_type")]
    [JsonConverter(typeof(JsonFlexibleStringConverter))]
    public string? GroupType { get; set; }

    /// <summary>服务端部分环境下使用蛇形命名（<c>public_key</c>/<c>private_key</c>）。</summary>
    [JsonPropertyName("public_key")]
    public string? PublicKey { get; set; }

    [JsonPropertyName("private_key")]
    public string? PrivateKey { get; set; }

    /// <summary>部分服务端返回 <c>privateKey</c>/<c>publicKey</c>（驼峰）。</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }

    /// <summary>
    /// Nullable, so an absent key stays null instead of reading as 0.
    /// </summary>
    [JsonPropertyName("autoClearMessageTime")]
    public int? AutoClearMessageTime { get; set; }

    /// <summary>
    /// Snake_case values win. A camelCase extension key is copied only when the typed property is
    /// null, empty or whitespace, and only if the extension value is a non-blank JSON string.
    /// Example: private_key "" with privateKey "abc" gives PrivateKey "abc".
    /// </summary>
    public void ApplyWireKeyAliases()
    {
        if (ExtensionData == null || ExtensionData.Count == 0)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(PrivateKey) && TryReadExtensionString("privateKey", out var pk))
        {
            PrivateKey = pk;
        }

        if (string.IsNullOrWhiteSpace(PublicKey) && TryReadExtensionString("publicKey", out var pub))
        {
            PublicKey = pub;
        }
    }

    private bool TryReadExtensionString(string name, out string? value)
    {
        value = null;
        // Returns false for a missing key or a non-string JSON kind such as a number, null or
        // object.
        if (ExtensionData == null || !ExtensionData.TryGetValue(name, out var el) || el.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        value = el.GetString();
        // A blank string still returns false, even though value has already been set to it.
        return !string.IsNullOrWhiteSpace(value);
    }

    /// <summary>是否应进入会话列表；占位群 <c>-1</c> 与已不在群中的群须过滤。</summary>
    public bool ShouldIncludeInRoster()
    {
        if (string.IsNullOrWhiteSpace(GroupId) || GroupId == BbsGroupId)
        {
            return false;
        }

        // Null or empty IsInGroup counts as membership, so records without the flag are kept. Only
        // a non-empty value other than "1", such as "0", excludes the group.
        if (!string.IsNullOrEmpty(IsInGroup) && IsInGroup != "1")
        {
            return false;
        }

        return true;
    }

    public bool IsLiveLocationTempGroup()
    {
        // A null GroupType trims to null and never matches; " 10" matches after trimming.
        return string.Equals(GroupType?.Trim(), LiveLocationTempGroupType, StringComparison.Ordinal);
    }
}
