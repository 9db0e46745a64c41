/*
 * Shows one author's posts as a paged, day-grouped list under a blurred avatar cover. The
 * constructor fills in the header, starts the avatar load and reloads the first page on Loaded.
 * LoadPageAsync fetches pages by cursor and merges them into _posts without duplicate ids.
 * RebuildRows then regroups everything into _items, which FeedList displays. Scrolling near the
 * bottom asks for further pages, gated by _loading and _hasMore, and the scroll offset also
 * switches the title bar between its transparent over-cover look and its themed look.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PigeonChat.MobileTcp;
using PigeonChat.MobileTcp.Models;
using PigeonChat.ViewModels;

namespace PigeonChat.Views
{
    /// <summary>
    /// 查看指定用户的朋友圈动态列表（从聊天用户详情进入）。
    /// </summary>
    public partial class MomentsUserProfileWindow : BaseWindow
    {
        /// <summary>
        /// Vertical offset below which the title bar counts as lying over the cover; the bar is
        /// restyled only when the offset crosses this value.
        /// </summary>
        private const double CoverScrollThreshold = 130;

        private readonly string _authorUid;
        private readonly string _authorName;
        private readonly string _avatarFileName;
        /// <summary>
        /// Rebuilt from _posts after every page, so the list always shows the full post set
        /// regrouped by day rather than only the newly fetched page.
        /// </summary>
        private readonly ObservableCollection<MomentProfileRowViewModel> _items = new();
        private readonly List<MomentItem> _posts = new();

        /// <summary>
        /// Cursor returned by the last successful page; it is ignored on a first-page load, which
        /// always requests from the start.
        /// </summary>
        private long? _nextCursor;
        private bool _loading;
        private bool _hasMore = true;
        private bool _titleOverCover = true;
        /// <summary>
        /// Bumped on every ApplyHeaderImages call; a background blur publishes its result only if
        /// no newer image has been applied since it started.
        /// </summary>
        private int _coverGeneration;

        public MomentsUserProfileWindow(string authorUid, string authorName, string avatarFileName = null)
        {
            InitializeComponent();
            _authorUid = authorUid;
            // A blank name falls back to the uid before display-name resolution.
            _authorName = MomentsDisplayNameHelper.ResolveDisplayName(authorUid,
                string.IsNullOrWhiteSpace(authorName) ? authorUid : authorName);
            _avatarFileName = avatarFileName;
            HeaderName.Text = _authorName;
            TitleLabel.Text = _authorName;
            Title = _authorName;
            FeedList.ItemsSource = _items;

            // Starts with the over-cover style so it matches the initial true value of
            // _titleOverCover.
            ApplyTitleBarStyle(true);
            LoadHeaderAvatar();
            Loaded += async (_, _) => await ReloadAsync();
            // ThemeChanged is static, so the handler is removed on close; otherwise the event
            // would keep a reference to this window.
            Closed += (_, _) => PigeonChat.Themes.AppThemeSettings.ThemeChanged -= OnThemeChanged;
            PigeonChat.Themes.AppThemeSettings.ThemeChanged += OnThemeChanged;
        }

        private void LoadHeaderAvatar()
        {
            // Without an application dispatcher the header avatar is not loaded at all.
            var uiDispatcher = System.Windows.Application.Current?.Dispatcher;
            if (uiDispatcher == null)
                return;

            ImAvatarUiHelper.StartLoadUserAvatar(
                img => ApplyHeaderImages(img),
                _authorUid, _avatarFileName, _authorName,
                uiDispatcher);
        }

        private void ApplyHeaderImages(ImageSource img)
        {
            HeaderAvatarImage.Source = img;
            CoverImage.Source = img;
            // The counter is bumped even for a null image, so a blur still running for an older
            // image is discarded.
            var generation = System.Threading.Interlocked.Increment(ref _coverGeneration);
            if (img == null)
                return;
            // Blur on background thread to avoid UI jank
            _ = System.Threading.Tasks.Task.Run(() =>
            {
                var cover = Utils.MomentsAvatarCoverHelper.CreateBlurredCover(img, 800, 280);
                // Checked here and again on the UI thread, because another image may be applied
                // between posting the callback and running it.
                if (generation != _coverGeneration || cover == null)
                    return;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (generation != _coverGeneration) return;
                    CoverImage.Source = cover;
                }));
            });
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

        private void MomentsUserProfileWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
        }

        private void FeedScroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // For example, an offset of 100 is over the cover and an offset of 150 is not.
            var overCover = FeedScroll.VerticalOffset < CoverScrollThreshold;
            if (overCover != _titleOverCover)
            {
                _titleOverCover = overCover;
                ApplyTitleBarStyle(overCover);
            }

            // Only downward scrolling can request another page.
            if (e.VerticalChange <= 0)
                return;

            // The next page loads within 80 pixels of the bottom; with an offset of 900, a
            // viewport of 600 and an extent of 1560, 1500 >= 1480 triggers it.
            if (FeedScroll.VerticalOffset + FeedScroll.ViewportHeight >= FeedScroll.ExtentHeight - 80)
                _ = TryLoadMoreAsync();
        }

        private void FeedList_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (e.Handled)
                return;

            // Marks the wheel event as handled so the list does not consume it, then raises a copy
            // with the same delta on FeedScroll so the outer scroller moves.
            e.Handled = true;
            var forward = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
            {
                RoutedEvent = MouseWheelEvent,
                Source = sender
            };
            FeedScroll.RaiseEvent(forward);
        }

        private void OnThemeChanged(object sender, EventArgs e)
        {
            // Reapplies the current state on this window's dispatcher so the theme brushes are
            // looked up again.
            Dispatcher.Invoke(() => ApplyTitleBarStyle(_titleOverCover));
        }

        private void ApplyTitleBarStyle(bool overCover)
        {
            if (overCover)
            {
                TitleBarOverlay.Background = System.Windows.Media.Brushes.Transparent;
                TitleLabel.Visibility = Visibility.Collapsed;
                TitleBackIcon.Foreground = System.Windows.Media.Brushes.White;
                return;
            }

            TitleBarOverlay.Background = Themes.AppThemeSettings.FindBrush("Moments.TitleBarScrim", System.Windows.Media.Brushes.White);
            TitleLabel.Visibility = Visibility.Visible;
            TitleBackIcon.Foreground = Themes.AppThemeSettings.FindBrush("Moments.TitleOnList", System.Windows.Media.Brushes.Black);
        }

        private void Item_Click(object sender, MouseButtonEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not MomentProfileRowViewModel row)
                return;
            // Clicks that start inside a Button in the row are left to that button and do not open
            // the post detail.
            if (e.OriginalSource is DependencyObject dep && FindParent<Button>(dep) != null)
                return;
            MomentsPostDetailWindow.ShowOwned(this, row.Item.Source);
        }

        private void MomentImage_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            // The image element carries its path as DataContext and its row in Tag; when the path
            // is not found in the row's list, the viewer opens at index 0.
            if (sender is not FrameworkElement { DataContext: string imagePath, Tag: MomentProfileRowViewModel row })
                return;
            var paths = row.Item.ImagePaths;
            var index = 0;
            for (var i = 0; i < paths.Count; i++)
            {
                if (string.Equals(paths[i], imagePath, StringComparison.Ordinal))
                {
                    index = i;
                    break;
                }
            }

            MomentsMediaUiHelper.OpenImages(this, paths, index);
        }

        private async void MomentVideo_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (sender is not FrameworkElement { Tag: MomentProfileRowViewModel row })
                return;
            await MomentsMediaUiHelper.PlayVideoAsync(this, row.Item.Source.VideoPath);
        }

        private async System.Threading.Tasks.Task TryLoadMoreAsync()
        {
            if (!_hasMore || _loading)
                return;
            await LoadPageAsync(firstPage: false);
        }

        private async System.Threading.Tasks.Task ReloadAsync() => await LoadPageAsync(firstPage: true);

        private async System.Threading.Tasks.Task LoadPageAsync(bool firstPage)
        {
            // Set before the request so scroll events that arrive meanwhile don't start a second
            // load; the finally block clears it on every exit path.
            _loading = true;
            try
            {
                var page = await ImMomentsService.LoadUserWallAsync(
                    MobileTcpDebugLoginSettings.LoginUserId,
                    authorUid: _authorUid,
                    cursorPostId: firstPage ? null : _nextCursor,
                    token: MobileTcpDebugLoginSettings.LoginToken);

                // A failed later page changes nothing, so the cursor and _hasMore stay as they
                // were and the next scroll to the bottom retries.
                if (!page.Success)
                {
                    if (firstPage)
                    {
                        EmptyHint.Text = page.Message ?? Localization.L10n.S("Common_LoadFailed");
                        EmptyHint.Visibility = Visibility.Visible;
                    }
                    return;
                }

                if (firstPage)
                    _posts.Clear();
                foreach (var post in page.Posts)
                {
                    // Duplicate ids across pages are skipped with a linear search over every post
                    // kept so far.
                    if (_posts.Any(i => i.Id == post.Id))
                        continue;
                    _posts.Add(post);
                }

                if (firstPage)
                {
                    // 核心逻辑：后端 user/moments 返回的 Sender 是最新的，必须用它更新顶部头像。
                    var latestPost = _posts.FirstOrDefault(p =>
                        string.Equals(p.UserId, _authorUid, StringComparison.Ordinal) &&
                        !string.IsNullOrWhiteSpace(p.AvatarFileName));

                    if (latestPost != null)
                    {
                        // 如果后端返回了头像文件名，且与当前窗口持有的不同（或者窗口未持有头像文件名），则强制刷新
                        if (string.IsNullOrWhiteSpace(_avatarFileName) || 
                            !string.Equals(_avatarFileName, latestPost.AvatarFileName, StringComparison.OrdinalIgnoreCase))
                        {
                            ImAvatarUiHelper.StartLoadUserAvatar(
                                img => ApplyHeaderImages(img),
                                _authorUid, latestPost.AvatarFileName, _authorName,
                                Dispatcher);
                        }
                    }
                }

                RebuildRows();
                _nextCursor = page.NextCursorPostId;
                // More pages are expected only for a full page of at least 20 posts with a
                // positive cursor; for example, 19 posts end paging even when a cursor is
                // returned.
                _hasMore = page.Posts.Count >= 20 &&
                           page.NextCursorPostId.HasValue &&
                           page.NextCursorPostId.Value > 0;
                EmptyHint.Text = Localization.L10n.S("Moments_Empty");
                EmptyHint.Visibility = _posts.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

                // 若首屏不足以填满视窗，继续拉取，否则无法滚动触发 ScrollChanged
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (!_hasMore || _loading)
                        return;
                    if (FeedScroll.ExtentHeight <= FeedScroll.ViewportHeight + 1)
                        _ = TryLoadMoreAsync();
                }), System.Windows.Threading.DispatcherPriority.Loaded);
            }
            finally
            {
                _loading = false;
            }
        }

        private void RebuildRows()
        {
            // Every row is recreated on each rebuild, and each new item view model starts its own
            // avatar load.
            var grouped = MomentsUserProfileDateHelper.GroupPostsByDay(_posts);
            _items.Clear();
            var loginUid = MobileTcpDebugLoginSettings.LoginUserId;
            foreach (var row in grouped)
            {
                var itemVm = new MomentFeedItemViewModel(row.Post, loginUid);
                itemVm.LoadAvatar();
                _items.Add(new MomentProfileRowViewModel(itemVm, row.Label));
            }
        }
    }

    /// <summary>
    /// Pairs one feed item with its day label, turning null label text into empty strings so
    /// HasSecondaryDate reads false.
    /// </summary>
    public sealed class MomentProfileRowViewModel
    {
        public MomentProfileRowViewModel(MomentFeedItemViewModel item, MomentsUserProfileDateHelper.DateLabel label)
        {
            Item = item;
            ShowDate = label.Show;
            DatePrimary = label.Primary ?? string.Empty;
            DateSecondary = label.Secondary ?? string.Empty;
        }

        public MomentFeedItemViewModel Item { get; }
        public bool ShowDate { get; }
        public string DatePrimary { get; }
        public string DateSecondary { get; }
        public bool HasSecondaryDate => !string.IsNullOrWhiteSpace(DateSecondary);
    }
}
