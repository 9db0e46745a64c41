/*
 * Models a group system notification carried as JSON, where Sort says which group event it reports
 * and each event fills only the fields it needs. FromJson turns a raw body into this object. The
 * group snapshot travels as a nested JSON string in GroupEntityJson. Callers therefore parse the
 * outer message first, then call TryParseGroupEntity to get an ImGroupInfo with its camelCase key
 * aliases applied. Both parse paths return null instead of throwing on blank or unreadable input.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using PigeonChat.Infrastructure;

namespace PigeonChat.MobileTcp.Models;

/// <summary>内部通知穿透群（<c>I12::</c>），JSON 体与 Android <c>GroupEntity</c> 子集一致。</summary>
public sealed class GroupSystemMessage
{
    /// <summary>
    /// Values of Sort, where each number names one kind of group event, running from 1 (group
    /// created) through 10 (group dismissed).
    /// </summary>
    public const int SortCreateGroup = 1;
    public const int SortInviteMembers = 2;
    public const int SortRemoveMembers = 3;
    public const int SortGroupNameChanged = 4;
    public const int SortGroupNoticeChanged = 5;
    public const int SortGroupAvatarChanged = 6;
    public const int SortAutoClearMessageTimeChanged = 7;
    public const int SortGroupTypeChanged = 8;
    public const int SortGroupOwnerChanged = 9;
    public const int SortGroupDismissed = 10;

    [JsonPropertyName("sort")]
    public int Sort { get; set; }

    [JsonPropertyName("reason")]
    public string? Reason { get; set; }

    [JsonPropertyName("changedByNickName")]
    public string? ChangedByNickName { get; set; }

    [JsonPropertyName("autoClearMessageTime")]
    public string? AutoClearMessageTime { get; set; }

    [JsonPropertyName("ownerUid")]
    public string? OwnerUid { get; set; }

    [JsonPropertyName("ownerNickName")]
    public string? OwnerNickName { get; set; }

    [JsonPropertyName("groupName")]
    public string? GroupName { get; set; }

    /// <summary>
    /// Holds the group as a JSON string rather than a nested object, which is why
    /// TryParseGroupEntity must deserialize it a second time.
    /// </summary>
    [JsonPropertyName("groupEntity")]
    public string? GroupEntityJson { get; set; }

    [JsonPropertyName("invited")]
    public string? Invited { get; set; }

    [JsonPropertyName("beInvited")]
    public string? BeInvited { get; set; }

    [JsonPropertyName("newGroupName")]
    public string? NewGroupName { get; set; }

    [JsonPropertyName("g_notice")]
    public string? GroupNotice { get; set; }

    [JsonPropertyName("g_avatar_file_name")]
    public string? GroupAvatarFileName { get; set; }

    [JsonPropertyName("type")]
    public string? GroupType { get; set; }

    [JsonPropertyName("oldOwnerNickName")]
    public string? OldOwnerNickName { get; set; }

    [JsonPropertyName("newOwnerNickName")]
    public string? NewOwnerNickName { get; set; }

    [JsonPropertyName("newOwnerId")]
    public string? NewOwnerId { get; set; }

    [JsonPropertyName("dismissedByNickName")]
    public string? DismissedByNickName { get; set; }

    [JsonPropertyName("removedUid")]
    public string? RemovedUid { get; set; }

    [JsonPropertyName("removedNickName")]
    public string? RemovedNickName { get; set; }

    [JsonPropertyName("beRemovedUid")]
    public string? BeRemovedUid { get; set; }

    [JsonPropertyName("beRemovedNickName")]
    public string? BeRemovedNickName { get; set; }

    public ImGroupInfo? TryParseGroupEntity()
    {
        if (string.IsNullOrWhiteSpace(GroupEntityJson))
        {
            return null;
        }

        try
        {
            var info = AppJson.Deserialize<ImGroupInfo>(GroupEntityJson);
            // Must run after deserialization, because the camelCase privateKey/publicKey keys sit
            // only in ExtensionData until this copies them into the typed key properties.
            info?.ApplyWireKeyAliases();
            return info;
        }
        catch
        {
            // Every exception is swallowed, so a malformed snapshot looks the same to callers as
            // an absent one.
            return null;
        }
    }

    /// <summary>
    /// Null, empty or whitespace input and unparseable JSON all yield null, so callers must
    /// null-check the result rather than catch exceptions.
    /// </summary>
    public static GroupSystemMessage? FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            return AppJson.Deserialize<GroupSystemMessage>(json);
        }
        catch
        {
            return null;
        }
    }
}
