/*
 * Two roster models: ImRosterElement is a contact or friend-request entry with its request note
 * and time, and ImRosterFriend is the stored friend record. Each exposes a DisplayName that falls
 * back through names to the user id. ImRosterFriend accepts the live status under either the
 * camelCase or the snake_case key.
 */
using System.Text.Json.Serialization;
using System.Text.Json;
using PigeonChat.Infrastructure;

namespace PigeonChat.MobileTcp.Models;

public sealed class ImRosterElement
{
    [JsonPropertyName("user_uid")]
    public string UserId { get; set; }

    [JsonPropertyName("nickname")]
    public string? Nickname { get; set; }

    [JsonPropertyName("userAvatarFileName")]
    public string? AvatarFileName { get; set; }

    /// <summary>对方申请时附带的文字，与 Android 新朋友列表 <c>ex1</c> 一致。</summary>
    [JsonPropertyName("ex1")]
    public string? RequestMessage { get; set; }

    /// <summary>申请时间（毫秒时间戳字符串），与 Android <c>ex10</c> 一致。</summary>
    [JsonPropertyName("ex10")]
    public string? RequestTimestamp { get; set; }

    /// <summary>
    /// A blank nickname falls back to UserId, and a null UserId to an empty string, so the result
    /// is never null.
    /// </summary>
    public string DisplayName => !string.IsNullOrWhiteSpace(Nickname) ? Nickname! : UserId ?? string.Empty;

    /// <summary>
    /// A missing or unparseable timestamp gives 0. For example, "1234" gives 1234 and "abc" gives
    /// 0.
    /// </summary>
    public long RequestTimestampMs =>
        long.TryParse(RequestTimestamp, out var ms) ? ms : 0L;
}

/// <summary>好友列表持久化模型。Android：ImRosterControl.synchAllGroupList。</summary>
public sealed class ImRosterFriend
{
    [JsonPropertyName("user_uid")]
    [JsonConverter(typeof(JsonFlexibleStringConverter))]
    public string UserId { get; set; }

    [JsonPropertyName("nickname")]
    public string? Nickname { get; set; }

    /// <summary>Android：备注名优先于昵称。</summary>
    [JsonPropertyName("friendRemark")]
    public string? FriendRemark { get; set; }

    [JsonPropertyName("whatsUp")]
    public string? WhatsUp { get; set; }

    [JsonPropertyName("user_sex")]
    public string? UserSex { get; set; }

    [JsonPropertyName("userAvatarFileName")]
    public string? AvatarFileName { get; set; }

    [JsonPropertyName("liveStatus")]
    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public int LiveStatus { get; set; }

    /// <summary>
    /// Second JSON name for the same value, since reading live_status writes LiveStatus. If a
    /// payload has both keys, the one read last wins; serializing emits both keys with the same
    /// number.
    /// </summary>
    [JsonPropertyName("live_status")]
    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public int LiveStatusSnake
    {
        get => LiveStatus;
        set => LiveStatus = value;
    }

    [JsonPropertyName("is_friend")]
    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public int IsFriend { get; set; }

    /// <summary>
    /// Unlike IsFriend and LiveStatus, carries no AllowReadingFromString attribute of its own.
    /// </summary>
    [JsonPropertyName("block")]
    public int Block { get; set; }

    [JsonPropertyName("public_key")]
    public string? PublicKey { get; set; }

    [JsonPropertyName("autoClearMessageTime")]
    public int? AutoClearMessageTime { get; set; }

    /// <summary>
    /// Order is remark, then nickname, then user id. For example, a blank remark with nickname "n1"
    /// gives "n1", and both blank gives UserId.
    /// </summary>
    public string DisplayName => !string.IsNullOrWhiteSpace(FriendRemark) ? FriendRemark!
                                : !string.IsNullOrWhiteSpace(Nickname)   ? Nickname!
                                : UserId ?? string.Empty;
}
