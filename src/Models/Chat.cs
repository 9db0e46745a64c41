/*
 * Holds one chat message: the two user ids, content, a numeric type and the send time as text.
 */
namespace PigeonChat.Models;

public class Chat
{
    public int UserId { get; init; }
    public int FriendId { get; init; }
    public string? Content { get; init; }
    public int Type { get; init; }
    public string? SendTime { get; init; }
}
