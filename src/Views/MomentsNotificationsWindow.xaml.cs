/*
 * Shows the logged-in user's moment interaction notifications as a paged list and marks them read
 * on the server. The constructor binds the list to an observable collection and loads the first
 * page once the window appears. The load-more button fetches further pages with the cursor the
 * previous page returned. Each load tracks the highest numeric notification id seen and sends it
 * as the read mark. A single flag keeps loads from overlapping, and a row click opens the post it
 * refers to.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using PigeonChat.Localization;
using PigeonChat.MobileTcp;
using PigeonChat.MobileTcp.Models;
using PigeonChat.ViewModels;

namespace PigeonChat.Views;

/// <summary>
/// 朋友圈消息通知中心：点赞、评论、回复与提醒，按页加载；打开后把已加载的通知标记为已读。
/// </summary>
public partial class MomentsNotificationsWindow : Window
{
    /// <summary>
    /// Bound as ItemsSource in the constructor, so adding or clearing rows here updates the list
    /// directly.
    /// </summary>
    private readonly ObservableCollection<MomentNotificationItemViewModel> _items = new();
    /// <summary>
    /// Cursor returned with the last page; a null value or one not above zero hides the load-more
    /// button.
    /// </summary>
    private long? _nextCursor;
    /// <summary>
    /// Highest notification id parsed so far across all loaded pages. Ids that don't parse are
    /// skipped, and a first-page reload does not reset it.
    /// </summary>
    private long _maxNotificationId;
    /// <summary>
    /// Guards against overlapping loads: a call made while a load is running returns at once and is
    /// not queued.
    /// </summary>
    private bool _loading;

    public MomentsNotificationsWindow()
    {
        InitializeComponent();
        Title = L10n.S("Moments_Interactions");
        HeaderText.Text = Title;
        LoadMoreButton.Content = L10n.S("Moments_LoadMore");
        NotificationList.ItemsSource = _items;
        Loaded += async (_, _) => await LoadPageAsync(firstPage: true);
    }

    private async Task LoadPageAsync(bool firstPage)
    {
        if (_loading)
        {
            return;
        }

        _loading = true;
        StatusText.Text = L10n.S("Common_Loading");
        try
        {
            var uid = MobileTcpDebugLoginSettings.LoginUserId;
            var token = MobileTcpDebugLoginSettings.LoginToken;
            // The first page asks with a null cursor; later pages pass the cursor saved from the
            // previous response.
            var page = await ImMomentsService.LoadNotificationsAsync(
                uid,
                firstPage ? null : _nextCursor,
                token);
            if (!page.Success)
            {
                StatusText.Text = page.Message ?? L10n.S("Common_LoadFailed");
                return;
            }

            // Only a first-page load clears the list and rewrites the header with the unread
            // count; later pages append.
            if (firstPage)
            {
                _items.Clear();
                HeaderText.Text = page.UnreadCount > 0
                    ? Title + " · " + L10n.F("Moments_UnreadFormat", page.UnreadCount)
                    : Title;
            }

            foreach (var row in page.Notifications)
            {
                _items.Add(new MomentNotificationItemViewModel(row));
                // For example, ids "12", "40" and "35" leave the maximum at 40.
                if (long.TryParse(row.NotificationId, out var id) && id > _maxNotificationId)
                {
                    _maxNotificationId = id;
                }
            }

            _nextCursor = page.NextCursorNotificationId;
            // `is > 0` is false for null, so both a missing cursor and a zero cursor hide the
            // button.
            LoadMoreButton.Visibility = _nextCursor is > 0 ? Visibility.Visible : Visibility.Collapsed;
            StatusText.Text = _items.Count == 0 ? L10n.S("Moments_Empty") : string.Empty;

            // Everything shown up to the newest id counts as read; the timeline refreshes its
            // badge when this window closes.
            if (page.UnreadCount > 0 && page.Notifications.Any(n => n.Status == ImMomentsConst.NotificationStatusUnread))
            {
                // When no numeric id above zero was seen, null is sent in place of an id.
                var read = await ImMomentsService.MarkNotificationsReadAsync(
                    uid,
                    _maxNotificationId > 0 ? _maxNotificationId : null,
                    token);
                if (!read.Success)
                {
                    // A failure to mark as read only shows in the status line; the loaded rows
                    // stay in the list.
                    StatusText.Text = read.Message ?? L10n.S("Moments_MarkReadFailed");
                }
            }
        }
        catch (Exception ex)
        {
            // Exceptions are caught here because the callers are async event handlers, and nothing
            // else observes the task.
            StatusText.Text = L10n.F("Moments_LoadFailedFormat", ex.Message);
            MobileTcpDebugLoginService.LogStatic("moments notifications error: " + ex.Message);
        }
        finally
        {
            // Reset in finally, so a failed or thrown load still allows another attempt.
            _loading = false;
        }
    }

    /// <summary>
    /// Must be async void to match the event signature; LoadPageAsync catches its own exceptions.
    /// </summary>
    private async void LoadMore_Click(object sender, RoutedEventArgs e) => await LoadPageAsync(firstPage: false);

    /// <summary>
    /// A click on a row opens the post it is about; a post that is gone shows a notice instead.
    /// </summary>
    private async void NotificationRow_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Rows whose PostId is not a positive integer are ignored.
        if ((sender as FrameworkElement)?.DataContext is not MomentNotificationItemViewModel row
            || !long.TryParse(row.PostId, out var postId) || postId <= 0)
        {
            return;
        }

        await MomentsPostDetailWindow.ShowOwnedByPostIdAsync(this, postId);
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
}
