/*
 * Hosts the moments feed with its own view model as DataContext, wiring it to the owning window
 * and feeding it the usable content width. ActivateAsync initializes the view model on the first
 * call and refreshes it on later calls. It then loads pages until the list overfills the viewport,
 * and scrolling near the bottom loads more the same way. Scroll position switches the title bar
 * between a transparent over-cover look and a solid bar, and theme changes reapply whichever look
 * is current. A per-item popup and a comment bar send likes and comments back to the view model.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using PigeonChat.Localization;
using PigeonChat.MobileTcp;
using PigeonChat.Themes;
using PigeonChat.ViewModels;

namespace PigeonChat.UserControls;

public partial class MomentsTimelineView : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Upper bound for the width passed to the view model; narrower controls pass their own width
    /// instead.
    /// </summary>
    public const double MaxMediaContentOuterWidth = 400.0;

    /// <summary>
    /// Vertical offset in pixels below which the title bar keeps its transparent over-cover look.
    /// </summary>
    private const double CoverScrollThreshold = 130;

    private readonly MomentsTimelineViewModel _vm;
    private MomentFeedItemViewModel? _popupTarget;
    /// <summary>
    /// Set on the first ActivateAsync; decides whether later activations and Loaded refresh instead
    /// of initializing.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// Window used for media viewers and given to the view model; taken lazily from the visual tree
    /// when no owner was attached.
    /// </summary>
    private System.Windows.Window? _ownerWindow;

    public MomentsTimelineView()
    {
        InitializeComponent();
        _vm = new MomentsTimelineViewModel();
        DataContext = _vm;
        Loaded += MomentsTimelineView_Loaded;
        Unloaded += MomentsTimelineView_Unloaded;
        AppThemeSettings.ThemeChanged += OnThemeChanged;
        ApplyTitleBarStyle(overCover: true);
    }

    public bool ShowBackButton
    {
        get => TitleBackBtn.Visibility == Visibility.Visible;
        set => TitleBackBtn.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    public event Action? BackRequested;

    public MomentsTimelineViewModel ViewModel => _vm;

    public void AttachOwner(System.Windows.Window owner)
    {
        _ownerWindow = owner;
        _vm.AttachOwner(owner);
    }

    public void OpenNotifications()
    {
        if (_vm.OpenNotificationsCommand.CanExecute(null))
        {
            _vm.OpenNotificationsCommand.Execute(null);
        }
    }
    public void ConfigureHeader(
        string? myNickname,
        ImageSource? headerAvatar,
        string? avatarFileName)
    {
        // A blank or whitespace nickname falls back to the login user id.
        _vm.MyNickname = string.IsNullOrWhiteSpace(myNickname)
            ? MobileTcpDebugLoginSettings.LoginUserId
            : myNickname;
        _vm.HeaderAvatarSeed = headerAvatar;
        _vm.MyAvatarFileName = avatarFileName;
        // The bound title was read before these were set. The avatar loads on the first activation,
        // so it is reloaded here only for a later change (a profile edit).
        _vm.RefreshHeader(reloadAvatar: _initialized);
    }

    public async Task ActivateAsync()
    {
        if (_ownerWindow is null)
        {
            var window = System.Windows.Window.GetWindow(this);
            if (window is not null)
            {
                AttachOwner(window);
            }
        }

        // Width is pushed before loading so the first page is laid out at the right size.
        UpdateContentWidth();
        if (!_initialized)
        {
            _initialized = true;
            await _vm.InitializeAsync();
            await TryFillViewportAsync();
            return;
        }

        await _vm.OnActivatedAsync();
        await TryFillViewportAsync();
    }

    /// <summary>当前列表不足视口高度时连续拉取下一页（朋友圈须铺满窗口）。</summary>
    private async System.Threading.Tasks.Task TryFillViewportAsync()
    {
        // Yielding at Loaded priority lets pending layout run first, so ExtentHeight reflects the
        // items just added.
        await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Loaded);

        // Caps the loop at five extra pages; with the one-pixel tolerance an extent of 601 against
        // a 600 viewport still counts as unfilled.
        var guard = 0;
        while (guard++ < 5 &&
               FeedScroll.ExtentHeight <= FeedScroll.ViewportHeight + 1 &&
               _vm.LoadMoreCommand.CanExecute(null))
        {
            await _vm.LoadMoreCommand.ExecuteAsync(null);
            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }

    private async void MomentsTimelineView_Loaded(object sender, RoutedEventArgs e) => await MomentsTimelineView_Loaded_async(sender, e);

    private async System.Threading.Tasks.Task MomentsTimelineView_Loaded_async(object sender, RoutedEventArgs e)
    {
        // Removing before adding keeps a single subscription even though the constructor already
        // subscribed.
        AppThemeSettings.ThemeChanged -= OnThemeChanged;
        AppThemeSettings.ThemeChanged += OnThemeChanged;
        // Detached so this setup runs only for the first Loaded.
        Loaded -= MomentsTimelineView_Loaded;

        if (_ownerWindow is null)
        {
            var window = System.Windows.Window.GetWindow(this);
            if (window is not null)
            {
                AttachOwner(window);
            }
        }

        var ownerId = MobileTcpDebugLoginSettings.LoginUserId.Trim();
        await _vm.PrepareMomentsOnOpenAsync(_ownerWindow, ownerId, _vm.MyNickname);

        UpdateContentWidth();

        // Only when ActivateAsync has already run; the fetch is started without awaiting it.
        if (_initialized)
        {
            _ = _vm.FetchLatestOnOpenAsync();
        }
    }

    private void MomentsTimelineView_SizeChanged(object sender, SizeChangedEventArgs e) => UpdateContentWidth();

    private void UpdateContentWidth()
    {
        // Before layout ActualWidth is 0, so the maximum is used; otherwise the smaller of the two
        // is used, e.g. 320 gives 320 and 900 gives 400.
        var width = ActualWidth > 1
            ? Math.Min(MaxMediaContentOuterWidth, ActualWidth)
            : MaxMediaContentOuterWidth;
        _vm.UpdateFeedContentWidth(width);
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        BackRequested?.Invoke();
    }

    private void MomentImage_Click(object sender, RoutedEventArgs e)
    {
        // The clicked element's DataContext is the image path and its Tag is the owning feed item.
        if (sender is not FrameworkElement { DataContext: string imagePath } fe)
        {
            return;
        }

        if (fe.Tag is not MomentFeedItemViewModel item)
        {
            return;
        }

        var paths = item.ImagePaths;
        var index = 0;
        // An ordinal match finds the clicked image's position; if none matches, the viewer opens
        // at index 0.
        for (var i = 0; i < paths.Count; i++)
        {
            if (string.Equals(paths[i], imagePath, StringComparison.Ordinal))
            {
                index = i;
                break;
            }
        }

        MomentsMediaUiHelper.OpenImages(_ownerWindow ?? System.Windows.Window.GetWindow(this), paths, index);
    }

    private async void MomentVideo_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.Tag is not MomentFeedItemViewModel { } item)
        {
            return;
        }

        await MomentsMediaUiHelper.PlayVideoAsync(
            _ownerWindow ?? System.Windows.Window.GetWindow(this),
            item.Source.VideoPath);
    }

    /// <summary>滚动超过 <see cref="CoverScrollThreshold"/> 后标题栏恢复常规样式。</summary>
    private void FeedScroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // Restyles only when the offset crosses the threshold, not on every scroll event.
        var overCover = FeedScroll.VerticalOffset < CoverScrollThreshold;
        if (overCover != _titleOverCover)
        {
            _titleOverCover = overCover;
            ApplyTitleBarStyle(overCover);
        }

        if (e.VerticalChange <= 0)
        {
            return;
        }

        // Near-bottom means within 80 pixels of the end, e.g. offset 1,330 plus viewport 600
        // against an extent of 2,000 qualifies.
        if (FeedScroll.VerticalOffset + FeedScroll.ViewportHeight >= FeedScroll.ExtentHeight - 80)
        {
            // Started without awaiting; the CanExecute check in TryLoadMoreFromScrollAsync gates
            // repeated scroll events.
            _ = TryLoadMoreFromScrollAsync();
        }
    }

    /// <summary>
    /// Remembers the style last applied so scroll and theme handlers know the current mode; starts
    /// true to match the constructor.
    /// </summary>
    private bool _titleOverCover = true;

    private async Task TryLoadMoreFromScrollAsync()
    {
        if (!_vm.LoadMoreCommand.CanExecute(null))
        {
            return;
        }

        await _vm.LoadMoreCommand.ExecuteAsync(null);
        // A freshly loaded page may still leave the list shorter than the viewport, so filling
        // continues.
        await TryFillViewportAsync();
    }

    private void MomentsTimelineView_Unloaded(object sender, RoutedEventArgs e)
    {
        AppThemeSettings.ThemeChanged -= OnThemeChanged;
    }

    private void OnThemeChanged(object? sender, EventArgs e)
    {
        // Invoke marshals onto the control's dispatcher, so the restyle runs on the UI thread
        // whichever thread raises the event.
        Dispatcher.Invoke(() => ApplyTitleBarStyle(_titleOverCover));
    }

    private void ApplyTitleBarStyle(bool overCover)
    {
        if (overCover)
        {
            TitleBarOverlay.Background = System.Windows.Media.Brushes.Transparent;
            TitleLabel.Visibility = Visibility.Collapsed;
            var onCover = AppThemeSettings.FindBrush("Moments.TitleOnList", System.Windows.Media.Brushes.Black);
            TitleBackIcon.Foreground = onCover;
            TitleRefreshIcon.Foreground = onCover;
            TitleCameraIcon.Foreground = onCover;
            return;
        }

        TitleBarOverlay.Background = AppThemeSettings.FindBrush("Moments.TitleBarScrim", System.Windows.Media.Brushes.White);
        TitleLabel.Visibility = Visibility.Visible;
        var onList = AppThemeSettings.FindBrush("Moments.TitleOnList", System.Windows.Media.Brushes.Black);
        TitleBackIcon.Foreground = onList;
        TitleRefreshIcon.Foreground = onList;
        TitleCameraIcon.Foreground = onList;
    }

    private void ActionDots_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.Button btn || btn.Tag is not MomentFeedItemViewModel item)
        {
            return;
        }

        // Remembered so the popup's like and comment buttons act on this item after the popup
        // closes.
        _popupTarget = item;
        _vm.SelectedItem = item;
        PopupLikeBtn.Content = item.Liked ? L10n.S("Moments_Unlike") : L10n.S("Moments_Like");

        ActionPopup.PlacementTarget = btn;
        ActionPopup.Placement = PlacementMode.Relative;
        // Measuring with unbounded size gives the popup's size before it opens; a zero size falls
        // back to 120 by 36.
        ActionPopupBorder.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
        var w = ActionPopupBorder.DesiredSize.Width;
        var h = ActionPopupBorder.DesiredSize.Height;
        if (w <= 0) w = 120;
        if (h <= 0) h = 36;
        // Aligns the popup's right edge with the button's and places it 4 pixels above; e.g. width
        // 120 and a 24-wide button give an offset of -96.
        ActionPopup.HorizontalOffset = -w + btn.ActualWidth;
        ActionPopup.VerticalOffset = -h - 4;
        ActionPopup.IsOpen = true;
    }


    private async void PopupLike_Click(object sender, RoutedEventArgs e)
    {
        ActionPopup.IsOpen = false;
        if (_popupTarget is not null)
        {
            await _vm.ToggleLikeCommand.ExecuteAsync(_popupTarget);
        }
    }

    private void PopupComment_Click(object sender, RoutedEventArgs e)
    {
        ActionPopup.IsOpen = false;
        if (_popupTarget is null)
        {
            return;
        }

        _vm.ShowCommentBar(_popupTarget, null);
        // Focus is queued on the dispatcher so it runs after this handler returns, once the
        // comment bar shown by ShowCommentBar can take focus.
        Dispatcher.BeginInvoke(new System.Action(() =>
        {
            CommentInputBox.Focus();
            System.Windows.Input.Keyboard.Focus(CommentInputBox);
        }));
    }

    private void FeedScroll_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (!_vm.IsCommentBarVisible)
        {
            return;
        }

        // Presses inside a text box or on a button keep the bar open so typing and sending still
        // work; any other press hides it.
        if (e.OriginalSource is System.Windows.DependencyObject dependency &&
            (FindParent<System.Windows.Controls.TextBox>(dependency) is not null ||
             FindParent<System.Windows.Controls.Button>(dependency) is not null))
        {
            return;
        }

        _vm.HideCommentBar();
    }

    /// <summary>
    /// Starts at child itself, so a child that already is a T is returned; null when no ancestor
    /// matches.
    /// </summary>
    private static T? FindParent<T>(System.Windows.DependencyObject child) where T : System.Windows.DependencyObject
    {
        var parentObject = child;
        while (parentObject is not null)
        {
            if (parentObject is T typed)
            {
                return typed;
            }

            parentObject = GetParentObject(parentObject);
        }

        return null;
    }

    private static System.Windows.DependencyObject? GetParentObject(System.Windows.DependencyObject child)
    {
        // Visual elements use the visual parent; other objects, such as text content elements,
        // only have a logical parent.
        if (child is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D)
        {
            return System.Windows.Media.VisualTreeHelper.GetParent(child);
        }

        return System.Windows.LogicalTreeHelper.GetParent(child);
    }
}
