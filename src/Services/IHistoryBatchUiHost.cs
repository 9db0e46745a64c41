/*
 * UI-side contract for refreshing the conversation list and the open conversation. It exposes the
 * Dispatcher and the session and conversation view models. Its operations reorder or rebind the
 * list, restore selection by data id, reload an open conversation, and open a selected or default
 * one.
 */
using System.Windows.Threading;
using PigeonChat.Models;
using PigeonChat.ViewModels;
using PigeonChat.Views;

namespace PigeonChat.Services;

public interface IHistoryBatchUiHost
{
    Dispatcher Dispatcher { get; }
    ChatSessionViewModel Session { get; }
    ConversationListViewModel Conversations { get; }

    bool IsActivePagerLoaded { get; }
    bool IsConversationSearchActive();
    void RefreshConversationListOrderSilent(string preserveDataId);
    void RefreshMessageConversationList(string preserveDataId);
    void EnsureMessageConversationListBound();
    void RestoreConversationSelectionSilent(string preserveDataId);
    ConversationItem? ResolveSelectedOrActiveConversation();
    void ReloadOpenConversationMessages(ConversationItem conversation, bool force);
    void TryOpenSelectedOrDefaultConversationNow();
}
