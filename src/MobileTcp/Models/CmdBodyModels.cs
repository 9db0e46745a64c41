/*
 * Defines two JSON command bodies: one names a local user, a friend user and a description, and
 * the other names a source user plus the local user and its nickname. JsonPropertyName fixes the
 * camelCase wire keys, and every field is a nullable string, so absent keys deserialize to null.
 */
using System.Text.Json.Serialization;

namespace PigeonChat.MobileTcp.Models;

public sealed class CmdBody4AddFriendRequest
{
    [JsonPropertyName("localUserUid")]
    public string? LocalUserUid { get; set; }

    [JsonPropertyName("friendUserUid")]
    public string? FriendUserUid { get; set; }

    [JsonPropertyName("desc")]
    public string? Desc { get; set; }
}

public sealed class CmdBody4ProcessFriendRequest
{
    [JsonPropertyName("srcUserUid")]
    public string? SrcUserUid { get; set; }

    [JsonPropertyName("localUserUid")]
    public string? LocalUserUid { get; set; }

    [JsonPropertyName("localUserNickName")]
    public string? LocalUserNickName { get; set; }
}
