namespace PigeonChat.MobileTcp;

/// <summary>
/// 群聊输入框的 @ 成员记录：插入 @昵称 时登记，发送时只取仍出现在正文里的成员 uid。
/// </summary>
public sealed class GroupAtMentionState
{
    /// <summary>Insertion order is kept so the ids go out in the order the user picked them.</summary>
    private readonly List<(string UserId, string Name)> _mentions = new();

    public void Add(string userId, string name)
    {
        if (string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(name))
            return;

        _mentions.Add((userId.Trim(), name.Trim()));
    }

    public void Reset() => _mentions.Clear();

    /// <summary>
    /// Returns the distinct ids whose "@name" is still in the text, or null when none is, so a
    /// mention the user deleted before sending does not notify that member.
    /// </summary>
    public string[]? TakeAtUsersOrNull(string? message)
    {
        if (string.IsNullOrEmpty(message) || _mentions.Count == 0)
            return null;

        var ids = _mentions
            .Where(m => message.Contains("@" + m.Name, StringComparison.Ordinal))
            .Select(m => m.UserId)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        return ids.Length > 0 ? ids : null;
    }
}
