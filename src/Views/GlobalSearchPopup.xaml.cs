/*
 * Kinds of global search entries, Header through ChatHistory, with values 0 to 4.
 */
namespace PigeonChat.Views;

public enum GlobalSearchKind
{
    Header,
    Friend,
    Group,
    Conversation,
    ChatHistory,
}
