/*
 * One selectable entry when picking a contact card: id, name, description, card type and an
 * optional avatar file.
 */
namespace PigeonChat.Models;

public sealed class ContactCardPickItem
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Desc { get; init; } = string.Empty;
    public int CardType { get; init; }
    public string? AvatarFileName { get; init; }
}
