/*
 * A window that lists friend requests through a view model, which it uses as its DataContext. The
 * list loads when the window loads. In IM mode it reloads whenever ImFriendRequestService raises
 * RequestsChanged, and it stops listening when the window closes. Accept and reject buttons find
 * their own row's FriendAdd and show a localized alert when the view model reports failure.
 * Selecting a row opens a UserInfo window, but only outside IM mode.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using PigeonChat.MobileTcp;
using PigeonChat.ViewModels;
using PigeonChat.Localization;

namespace PigeonChat.Views
{
    /// <summary>
    /// FriendRequest.xaml 的交互逻辑
    /// </summary>
    public partial class FriendRequest : BaseWindow
    {
        private readonly FriendRequestViewModel _viewModel;
        private readonly int                    _userId;
        private readonly bool                   _useImFriendRequests;

        /// <summary>
        /// Subscriptions are forwarded to the view model's event, so callers are told when an
        /// accept or reject finishes without the window raising anything itself.
        /// </summary>
        public event EventHandler RequestActionCompleted
        {
            add => _viewModel.RequestActionCompleted += value;
            remove => _viewModel.RequestActionCompleted -= value;
        }

        /// <param name="selfNickname">Our display name, sent with an accept or reject.</param>
        public FriendRequest(int userId, bool useImFriendRequests, string? selfNickname = null)
        {
            _userId              = userId;
            _useImFriendRequests = useImFriendRequests;
            // The view model is built before InitializeComponent and the DataContext assignment,
            // and before any use of the event accessors, because all of them depend on it.
            _viewModel           = new FriendRequestViewModel(userId, useImFriendRequests, selfNickname);
            InitializeComponent();
            DataContext = _viewModel;

            Loaded += async (_, _) => await _viewModel.LoadAsync();

            if (_useImFriendRequests)
            {
                // RequestsChanged is static, so the handler is removed on Closed; otherwise the
                // static event would keep this closed window reachable and keep reloading it.
                ImFriendRequestService.RequestsChanged += OnImRequestsChanged;
                Closed += (_, _) => ImFriendRequestService.RequestsChanged -= OnImRequestsChanged;
            }
        }

        private void OnImRequestsChanged()
        {
            // The reload is queued on this window's dispatcher, so the view model refreshes on the
            // UI thread whatever thread raises RequestsChanged.
            Dispatcher.BeginInvoke(async () => await _viewModel.LoadAsync());
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close(sender, null);

        private void GetUserInfo(object sender, SelectionChangedEventArgs e)
        {
            // A cleared selection gives null and also returns here.
            if (FriendList.SelectedItem is not Models.FriendAdd item)
                return;

            if (_useImFriendRequests)
                return; // TCP 模式朋友申请行不提供信息查看按钮

            UserInfo userInfo = new(item.Id, _userId, 1);
            userInfo.Show();
        }

        private async void ReceiveRequest(object sender, RoutedEventArgs e)
        {
            // Marking the click handled stops the routed event at the button, so ancestor elements
            // do not also process it.
            e.Handled = true;
            var item = ResolveFriendAdd(sender);
            if (item is null)
                return;

            // AcceptAsync reports failure by returning false, and only that case shows an alert.
            if (!await _viewModel.AcceptAsync(item))
                new AlertWindow().ShowDialog(L10n.S("FriendReq_AcceptFailed"));
        }

        private async void RefuseRequest(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            var item = ResolveFriendAdd(sender);
            if (item is null)
                return;

            if (!await _viewModel.RejectAsync(item))
                new AlertWindow().ShowDialog(L10n.S("FriendReq_RejectFailed"));
        }

        /// <summary>
        /// The method walks up from the clicked button to its ListBoxItem and returns that
        /// container's DataContext. The action therefore targets the row whose button was pressed,
        /// not the list's current selection. It returns null when the sender is not a
        /// DependencyObject, no container is found, or the row holds no FriendAdd.
        /// </summary>
        private Models.FriendAdd? ResolveFriendAdd(object sender)
        {
            if (sender is not DependencyObject dep)
                return null;

            var listBoxItem = FindParent<ListBoxItem>(dep);
            return (listBoxItem?.DataContext as Models.FriendAdd);
        }
    }
}
