/*
 * Shows one moments post in a WPF window and leaves state and server work to a detail view model,
 * which it binds as its DataContext. The constructor registers the window as the view model's
 * owner, pushes a content width once on load and again from the size-changed handler, and asks the
 * view model to flush sync when the window closes. Click handlers send images and video to a media
 * helper and open a small like/comment popup above the dots button. Two static entry points open
 * the window non-modally under an owner, either from an item or from a post id.
 */
using PigeonChat.Localization;
using PigeonChat.MobileTcp.Models;
using PigeonChat.ViewModels;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace PigeonChat.Views
{
    public partial class MomentsPostDetailWindow : BaseWindow
    {
        private readonly MomentsPostDetailViewModel _vm;

        public MomentsPostDetailWindow(MomentsPostDetailViewModel vm)
        {
            InitializeComponent();
            _vm = vm;
            DataContext = _vm;
            _vm.AttachOwner(this);

            Loaded += MomentsPostDetailWindow_Loaded;
            Closed += (_, _) => _vm.FlushSyncOnClose();
        }

        public MomentsPostDetailWindow(MomentItem item, string? myNickname = null)
            : this(new MomentsPostDetailViewModel(item, myNickname))
        {
        }

        private void MomentsPostDetailWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can be raised more than once, so the handler removes itself and pushes the
            // width only on the first load.
            Loaded -= MomentsPostDetailWindow_Loaded;
            // Content width is the window width less 24, never below 200: a 500-wide window gives
            // 476, and a 150-wide one gives 200.
            _vm.UpdateContentWidth(Math.Max(200, ActualWidth - 24));
        }

        private void MomentsPostDetailWindow_SizeChanged(object sender, SizeChangedEventArgs e)
            => _vm.UpdateContentWidth(Math.Max(200, ActualWidth - 24));

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

        private async void Refresh_Click(object sender, RoutedEventArgs e)
            => await _vm.ReloadFromServerAsync();

        private void MomentImage_Click(object sender, RoutedEventArgs e)
        {
            // The clicked element must carry its image path as DataContext and the owning feed
            // item in Tag; if either is missing, nothing opens.
            if (sender is not FrameworkElement fe || fe.DataContext is not string clickedPath)
                return;
            if (fe.Tag is not MomentFeedItemViewModel feedVm)
                return;

            var images = feedVm.ImagePaths;
            // If no path matches exactly, the viewer starts at the first image; with duplicate
            // paths, the first match wins.
            int index = 0;
            for (int i = 0; i < images.Count; i++)
            {
                if (string.Equals(images[i], clickedPath, StringComparison.Ordinal))
                {
                    index = i;
                    break;
                }
            }
            MomentsMediaUiHelper.OpenImages(this, images, index);
        }

        private async void MomentVideo_Click(object sender, RoutedEventArgs e)
            => await MomentsMediaUiHelper.PlayVideoAsync(this, _vm.Item.Source.VideoPath);

        private void ActionDots_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button dotsBtn) return;

            // The label is set each time the popup opens, so it follows the current like state.
            PopupLikeBtn.Content = _vm.Item.Liked ? L10n.S("Moments_Unlike") : L10n.S("Moments_Like");

            ActionPopup.PlacementTarget = dotsBtn;
            ActionPopup.Placement = PlacementMode.Relative;

            // Measuring with unbounded space gives the popup's natural size before it is shown; if
            // that size is still zero, 120 by 36 is used instead.
            ActionPopupBorder.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var desired = ActionPopupBorder.DesiredSize;
            double popW = desired.Width > 0 ? desired.Width : 120;
            double popH = desired.Height > 0 ? desired.Height : 36;

            // With relative placement, the popup's right edge lines up with the button's right
            // edge and its bottom sits 4 above the button; for example, a popup 120 wide and a
            // button 30 wide give an offset of -90.
            ActionPopup.HorizontalOffset = -popW + dotsBtn.ActualWidth;
            ActionPopup.VerticalOffset = -popH - 4;
            ActionPopup.IsOpen = true;
        }

        private async void PopupLike_Click(object sender, RoutedEventArgs e)
        {
            ActionPopup.IsOpen = false;
            await _vm.ToggleLikeCommand.ExecuteAsync(null);
        }

        private void PopupComment_Click(object sender, RoutedEventArgs e)
        {
            ActionPopup.IsOpen = false;
            _vm.ShowCommentBar();
            // Focus waits in the dispatcher queue so the comment bar has become visible first,
            // because a hidden text box cannot take focus.
            Dispatcher.BeginInvoke(() =>
            {
                CommentInputBox.Focus();
                Keyboard.Focus(CommentInputBox);
            });
        }

        private void DetailScroll_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Clicks inside a text box or button leave the bar open, so typing and sending still
            // work.
            if (!_vm.IsCommentBarVisible) return;
            if (e.OriginalSource is DependencyObject origin)
            {
                if (FindParent<TextBox>(origin) is not null) return;
                if (FindParent<Button>(origin) is not null) return;
            }

            _vm.HideCommentBar();
        }

        public static void ShowOwned(Window owner, MomentItem item, string? myNickname = null)
        {
            var vm = new MomentsPostDetailViewModel(item, myNickname);
            new MomentsPostDetailWindow(vm) { Owner = owner }.Show();
        }

        public static async Task ShowOwnedByPostIdAsync(Window owner, long postId, string? myNickname = null)
        {
            var vm = await MomentsPostDetailViewModel.CreateFromPostIdAsync(postId, myNickname);
            // A null view model means the post could not be loaded, so an information box is shown
            // instead of the window.
            if (vm == null)
            {
                MessageBox.Show(owner, L10n.S("Moments_PostGone"), L10n.S("Moments_Title"),
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            new MomentsPostDetailWindow(vm) { Owner = owner }.Show();
        }
    }
}
