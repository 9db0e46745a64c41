/*
 * Lets the conversation open and load path check list selection and whether a switch is still
 * wanted. It binds loaded pages to a ConversationMessagePager and completes friend or group
 * switches. It also suspends or warms panes by cache key and scrolls, using the host's Dispatcher
 * and Session.
 */
using System.Windows.Threading;
using PigeonChat.LocalDb;
using PigeonChat.Models;
using PigeonChat.ViewModels;
using PigeonChat.Views;

namespace PigeonChat.Services;

/// <summary>
/// MainWindow 暴露给会话打开/加载链路的最小契约（ConversationOpenLoadCoordinator 调用）。
/// </summary>
public interface IConversationOpenLoadHost
{
    Dispatcher Dispatcher { get; }
    ChatSessionViewModel Session { get; }
    bool IsContactsProfileBlockingReload { get; }

    bool IsConversationListSelection(ConversationItem conversation);
    bool IsConversationSwitchStillWanted(ConversationItem conversation);

    ChatMessageMapContext CreateMessageMapContext();

    /// <summary>把已/正在加载的分片列表绑定到目标 pager（直接 pager.SetItemsSource）。</summary>
    void BindConversationList(
        ConversationMessagePager pager,
        int cacheKey,
        string dataId,
        bool conversationIsFriend,
        bool scrollToEnd,
        bool forceBind,
        int? completedLoadGeneration);

    /// <summary>
    /// Friend and group completions share one signature. bindGeneration is nullable, so a caller
    /// may complete a switch without a generation.
    /// </summary>
    void CompleteFriendConversationSwitch(
        ConversationItem conversation,
        ConversationMessagePager pager,
        int cacheKey,
        bool scrollToEnd,
        int? bindGeneration);

    void CompleteGroupConversationSwitch(
        ConversationItem conversation,
        ConversationMessagePager pager,
        int cacheKey,
        bool scrollToEnd,
        int? bindGeneration);

    /// <summary>
    /// Both pane operations take only the integer cache key, so callers must use the same key given
    /// to BindConversationList.
    /// </summary>
    void SuspendConversationPaneBinding(int cacheKey);
    void EnsureWarmConversationPane(int cacheKey);
    bool IsUserConversationSwitchBusy();
    void MarkFirstChatPageReady(string reason);
    void ScrollConversationToEnd(bool hideUntilSettled);

    /// <summary>
    /// Friend and group checks are separate overloads because the page results are typed by
    /// FriendChatMessageRecord and GroupChatMessageRecord respectively.
    /// </summary>
    bool IsSameLatestFriendPage(ConversationMessagePager pager, ChatMessagePageResult<FriendChatMessageRecord> page);
    bool IsSameLatestGroupPage(ConversationMessagePager pager, ChatMessagePageResult<GroupChatMessageRecord> page);
}
