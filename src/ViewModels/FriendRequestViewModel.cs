using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;
using PigeonChat.LocalDb;
using PigeonChat.Localization;
using PigeonChat.MobileTcp;
using PigeonChat.Models;
using PigeonChat.Utils;

namespace PigeonChat.ViewModels;

/// <summary>
/// 新朋友窗口：本地好友申请（含已同意 / 已拒绝，与 Android 消息系统列表一致），同意或拒绝一条。
/// </summary>
public sealed class FriendRequestViewModel : ViewModelBase
{
    private readonly bool _useImFriendRequests;
    private readonly string? _selfNickname;

    /// <summary>
    /// Raised once an accept or reject has gone out and the row shows its new status; not raised
    /// when the action failed.
    /// </summary>
    public event EventHandler? RequestActionCompleted;

    /// <summary>Newest request first, as the local store returns them.</summary>
    public ObservableCollection<FriendAdd> Requests { get; } = new();

    /// <param name="userId">The legacy account's numeric id; the IM requests are keyed by the login uid.</param>
    /// <param name="useImFriendRequests">True when the requests come from the IM server (TCP mode).</param>
    /// <param name="selfNickname">Our display name, sent with an accept or reject.</param>
    public FriendRequestViewModel(int userId, bool useImFriendRequests, string? selfNickname = null)
    {
        _useImFriendRequests = useImFriendRequests;
        _selfNickname = selfNickname;
    }

    /// <summary>
    /// Reads the requests off the UI thread and replaces the list in one step, so loads started by
    /// several change notifications never interleave their rows.
    /// </summary>
    public async Task LoadAsync()
    {
        // Only the IM requests have a store in this program (user_friend_request in the account's
        // database); the legacy server's requests have no query here, so that list stays empty.
        if (!_useImFriendRequests)
        {
            Requests.Clear();
            return;
        }

        var accountUid = MobileTcpDebugLoginSettings.LoginUserId;
        var records = await Task.Run(() => LocalDbService.LoadFriendRequests(accountUid));
        var dispatcher = Dispatcher.CurrentDispatcher;
        Requests.Clear();
        foreach (var record in records)
            Requests.Add(ToItem(record, dispatcher));
    }

    /// <summary>False when the request could not be sent (offline, send failure, legacy mode).</summary>
    public Task<bool> AcceptAsync(FriendAdd item) => ProcessAsync(item, accept: true);

    /// <summary>False when the request could not be sent (offline, send failure, legacy mode).</summary>
    public Task<bool> RejectAsync(FriendAdd item) => ProcessAsync(item, accept: false);

    private async Task<bool> ProcessAsync(FriendAdd item, bool accept)
    {
        if (!_useImFriendRequests)
            return false;

        bool sent;
        try
        {
            // Without a name of our own the service sends the account uid in its place.
            sent = accept
                ? await ImFriendRequestService.AcceptAsync(item.UserUid, _selfNickname)
                : await ImFriendRequestService.RejectAsync(item.UserUid, _selfNickname);
        }
        catch (Exception ex)
        {
            // Offline throws InvalidOperationException; a failed send rethrows. Either way the
            // request stays pending and the window reports the failure.
            MobileTcpDebugLoginService.LogStatic(
                $"friend request {(accept ? "accept" : "reject")} failed uid={item.UserUid}: {ex.Message}");
            return false;
        }

        if (!sent)
            return false;

        ApplyStatus(item, accept ? FriendRequestRepository.StatusAccepted : FriendRequestRepository.StatusRejected);
        RequestActionCompleted?.Invoke(this, EventArgs.Empty);
        return true;
    }

    private static FriendAdd ToItem(FriendRequestRecord record, Dispatcher dispatcher)
    {
        var name = string.IsNullOrWhiteSpace(record.Nickname) ? record.RequesterUid : record.Nickname;
        var item = new FriendAdd
        {
            UserUid = record.RequesterUid,
            Name = name,
            Avatar = record.AvatarFileName,
            Msg = record.RequestMessage,
            CreateTime = ConversationListTimeHelper.Format(record.RequestTimeMs)
        };
        ApplyStatus(item, record.Status);
        ImAvatarUiHelper.StartLoadUserAvatar(source => item.AvatarSource = source,
            record.RequesterUid, record.AvatarFileName ?? string.Empty, name, dispatcher);
        return item;
    }

    /// <summary>
    /// A pending row shows the accept and reject buttons (UnDeal); a handled row shows its outcome
    /// text (Deal, IsReceived) instead.
    /// </summary>
    private static void ApplyStatus(FriendAdd item, int status)
    {
        var pending = status == FriendRequestRepository.StatusPending;
        item.UnDeal = pending ? Visibility.Visible : Visibility.Collapsed;
        item.Deal = pending ? Visibility.Collapsed : Visibility.Visible;
        item.IsReceived = pending
            ? null
            : L10n.S(status == FriendRequestRepository.StatusAccepted ? "FriendReq_Accepted" : "FriendReq_Rejected");
    }
}
