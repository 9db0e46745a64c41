namespace PigeonChat.MobileTcp;

/// <summary>
/// 「对方正在输入」信令（ty=97）：明文、不走 QoS；接收端只看消息类型，不解析正文。
/// </summary>
public static class ImTypingService
{
    /// <summary>
    /// Above this many members a group gets no typing notices, so a large group is not flooded by
    /// one signal per typing member every few seconds.
    /// </summary>
    public const int MaxGroupMemberCountForTyping = 50;

    /// <summary>
    /// The payload carries only the local send time; receivers key on ty=97 and ignore the text.
    /// </summary>
    public static string BuildWirePayload() =>
        "{\"typing\":1,\"ts\":" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + "}";

    /// <summary>An unknown (0 or less) member count never qualifies.</summary>
    public static bool ShouldSendForGroupMemberCount(int memberCount) =>
        memberCount > 0 && memberCount <= MaxGroupMemberCountForTyping;
}
