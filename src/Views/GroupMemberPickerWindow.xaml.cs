/*
 * Shows a modal list of candidate members, lets the user toggle rows, and on OK copies the
 * selected rows into SelectedMembers as ImGroupMemberDto values. Rows whose UserId is in the
 * locked set start selected and cannot be deselected. Each row raises SelectionChanged into
 * OnRowSelectionChanged, which in single-select mode clears the other unlocked rows and then
 * refreshes the count text and OK button. Avatars missing at construction are loaded
 * asynchronously through a dispatcher callback. The window centres itself over its owner, clamped
 * to the owner's monitor work area in DIPs.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Linq;
using PigeonChat.Localization;
using PigeonChat.MobileTcp;
using PigeonChat.MobileTcp.Models;

namespace PigeonChat.Views;

/// <summary>邀请群成员选择行（头像 + 昵称 + 已有成员锁定）。</summary>
public sealed class GroupMemberPickRow : INotifyPropertyChanged
{
    private ImageSource? _avatar;
    /// <summary>
    /// Selection and lock are independent flags; only the IsSelected setter consults the lock.
    /// </summary>
    private bool _isSelected;
    private bool _isLocked;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raised only when IsSelected actually changes, after PropertyChanged, so listeners see the
    /// new value.
    /// </summary>
    public event EventHandler? SelectionChanged;

    public GroupMemberPickRow(string userId, string displayName, string? avatarFileName = null, ImageSource? avatar = null)
    {
        UserId = userId;
        DisplayName = displayName;
        AvatarFileName = avatarFileName;
        _avatar = avatar;
    }

    public string UserId { get; }
    public string DisplayName { get; }
    public string? AvatarFileName { get; }

    public ImageSource? Avatar
    {
        get => _avatar;
        set
        {
            // Compares by reference, so assigning the same image instance again raises no change
            // notification.
            if (ReferenceEquals(_avatar, value)) return;
            _avatar = value;
            OnPropertyChanged();
        }
    }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // A locked row silently refuses deselection, while setting it to true still goes
            // through.
            if (_isLocked && !value) return;
            if (_isSelected == value) return;
            _isSelected = value;
            OnPropertyChanged();
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public bool IsLocked
    {
        get => _isLocked;
        set
        {
            // Unlocking does not change selection, so a previously locked row stays selected until
            // toggled.
            if (_isLocked == value) return;
            _isLocked = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// CallerMemberName supplies the calling property's name, so each setter notifies without
    /// passing a string.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}

/// <summary>建群选人弹窗。</summary>
public partial class GroupMemberPickerWindow : BaseWindow
{
    private readonly ObservableCollection<GroupMemberPickRow> _rows;
    /// <summary>
    /// Ordinal, case-sensitive set of trimmed ids; rows are matched by exact UserId equality
    /// against it.
    /// </summary>
    private readonly HashSet<string> _lockedUids;
    private readonly string _confirmEmptyMessage;
    private readonly bool _singleSelect;
    private readonly bool _allowEmptySelection;
    /// <summary>
    /// Re-entrancy guard: deselecting other rows raises their SelectionChanged, which calls
    /// OnRowSelectionChanged again.
    /// </summary>
    private bool _suppressSingleSelectReset;

    /// <summary>
    /// Empty until OK succeeds, so it stays empty after Cancel or Escape.
    /// </summary>
    public IReadOnlyList<ImGroupMemberDto> SelectedMembers { get; private set; } = Array.Empty<ImGroupMemberDto>();

    public GroupMemberPickerWindow(
        IEnumerable<GroupMemberPickRow> friends,
        IEnumerable<string>? preselectedLockedUids = null,
        string? title = null,
        string? emptyHint = null,
        string? confirmEmptyMessage = null,
        bool singleSelect = false,
        bool allowEmptySelection = false)
    {
        InitializeComponent();

        // Each null text falls back to the localized group-creation wording.
        title ??= L10n.S("GroupPicker_CreateTitle");
        emptyHint ??= L10n.S("GroupPicker_EmptyFriends");
        confirmEmptyMessage ??= L10n.S("GroupPicker_ConfirmEmptyCreate");

        Title = title;
        TitleText.Text = title;
        EmptyHint.Text = emptyHint;
        CancelButton.Content = L10n.S("Common_Cancel");
        _confirmEmptyMessage = confirmEmptyMessage;
        _singleSelect = singleSelect;
        _allowEmptySelection = allowEmptySelection;

        // Blank ids are dropped and the rest trimmed, so " u1 " locks a row whose UserId is "u1".
        _lockedUids = new HashSet<string>(
            (preselectedLockedUids ?? Array.Empty<string>()).Where(u => !string.IsNullOrWhiteSpace(u)).Select(u => u.Trim()),
            StringComparer.Ordinal);

        _rows = new ObservableCollection<GroupMemberPickRow>();
        foreach (var row in friends)
        {
            if (_lockedUids.Contains(row.UserId))
            {
                // This runs before the handler is attached, so no per-row refresh fires; the
                // single RefreshSelectionUi call after the loop counts these rows.
                row.IsSelected = true;
                row.IsLocked = true;
            }

            row.SelectionChanged += OnRowSelectionChanged;
            _rows.Add(row);
            EnsureAvatarLoaded(row);
        }

        FriendList.ItemsSource = _rows;
        // The hint shows only when no candidate rows were given.
        EmptyHint.Visibility = _rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        RefreshSelectionUi();
        if (_allowEmptySelection)
            OkButton.IsEnabled = true;

        // Runs once when the window handle exists and again on Loaded, when actual sizes are
        // known.
        SourceInitialized += (_, _) => CenterRelativeToOwnerMonitor();
        Loaded += (_, _) => CenterRelativeToOwnerMonitor();
    }

    private void CenterRelativeToOwnerMonitor()
    {
        // Without an owner the window keeps its default position.
        if (Owner is not { } owner)
            return;

        owner.UpdateLayout();
        UpdateLayout();

        // Before layout, ActualWidth and ActualHeight can be 0, so the declared sizes are used
        // instead.
        var w = ActualWidth > 0 ? ActualWidth : Width;
        var h = ActualHeight > 0 ? ActualHeight : Height;
        var ownerW = owner.ActualWidth > 0 ? owner.ActualWidth : owner.Width;
        var ownerH = owner.ActualHeight > 0 ? owner.ActualHeight : owner.Height;

        // Example: owner Left 100 and width 800 with a 400-wide dialog gives left = 100 + (800 −
        // 400) / 2 = 300.
        var left = owner.Left + (ownerW - w) / 2;
        var top = owner.Top + (ownerH - h) / 2;

        var monitor = GetMonitorWorkAreaDip(owner);
        // A dialog wider than the work area is pinned to its left edge. Otherwise it is clamped
        // inside: on a 0–1920 work area, width 400 and a computed left of 1700 become min(1700,
        // 1520) = 1520.
        if (w > monitor.Width)
            left = monitor.Left;
        else
            left = Math.Max(monitor.Left, Math.Min(left, monitor.Right - w));

        if (h > monitor.Height)
            top = monitor.Top;
        else
            top = Math.Max(monitor.Top, Math.Min(top, monitor.Bottom - h));

        Left = left;
        Top = top;
    }

    /// <summary>所在显示器的工作区（设备像素 → WPF DIP），兼容多屏副屏。</summary>
    private static Rect GetMonitorWorkAreaDip(Window window)
    {
        // Any failure, such as PointToScreen on a window not yet shown, falls back to the primary
        // display's work area in the catch.
        try
        {
            var hwnd = new WindowInteropHelper(window).Handle;
            System.Windows.Forms.Screen screen;
            // Before the HWND exists, the screen is chosen from the window's centre point instead.
            if (hwnd != IntPtr.Zero)
            {
                screen = System.Windows.Forms.Screen.FromHandle(hwnd);
            }
            else
            {
                var ownerW = window.ActualWidth > 0 ? window.ActualWidth : window.Width;
                var ownerH = window.ActualHeight > 0 ? window.ActualHeight : window.Height;
                var center = new Point(ownerW / 2, ownerH / 2);
                var screenPoint = window.PointToScreen(center);
                screen = System.Windows.Forms.Screen.FromPoint(
                    new System.Drawing.Point((int)Math.Round(screenPoint.X), (int)Math.Round(screenPoint.Y)));
            }

            // WorkingArea is in device pixels and excludes the taskbar.
            var work = screen.WorkingArea;
            var source = PresentationSource.FromVisual(window);
            if (source?.CompositionTarget is { } compositionTarget)
            {
                // TransformFromDevice converts pixels to DIPs. At 150% scaling, 2880 pixels become
                // 1920 DIPs.
                var transform = compositionTarget.TransformFromDevice;
                var topLeft = transform.Transform(new Point(work.Left, work.Top));
                var bottomRight = transform.Transform(new Point(work.Right, work.Bottom));
                return new Rect(topLeft, bottomRight);
            }

            // Without a composition target, the window's DPI scale is divided out manually.
            var dpi = VisualTreeHelper.GetDpi(window);
            return new Rect(
                work.Left / dpi.DpiScaleX,
                work.Top / dpi.DpiScaleY,
                work.Width / dpi.DpiScaleX,
                work.Height / dpi.DpiScaleY);
        }
        catch
        {
            return SystemParameters.WorkArea;
        }
    }

    private void EnsureAvatarLoaded(GroupMemberPickRow row)
    {
        // Rows that already have an image or have a blank id are left alone.
        if (row.Avatar != null || string.IsNullOrWhiteSpace(row.UserId))
            return;

        // The callback assigns Avatar, whose change notification updates the bound image.
        ImAvatarUiHelper.StartLoadUserAvatar(
            source => row.Avatar = source,
            row.UserId,
            row.AvatarFileName,
            row.DisplayName,
            Dispatcher);
    }

    private void FriendRow_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Handled in the preview phase so the ListBox's own selection never acts. The row's
        // IsSelected is the only selection state.
        if (sender is not ListBoxItem { DataContext: GroupMemberPickRow row })
            return;

        if (row.IsLocked)
        {
            // Clicks on locked rows are swallowed without toggling.
            e.Handled = true;
            return;
        }

        row.IsSelected = !row.IsSelected;
        e.Handled = true;
    }

    private void OnRowSelectionChanged(object? sender, EventArgs e)
    {
        // Only a row becoming selected triggers clearing. Deselections skip straight to the
        // refresh.
        if (_singleSelect && !_suppressSingleSelectReset && sender is GroupMemberPickRow selected && selected.IsSelected)
        {
            _suppressSingleSelectReset = true;
            try
            {
                foreach (var row in _rows)
                {
                    // Locked rows are exempt, so in single-select mode a locked row and one chosen
                    // row can both be selected.
                    if (!ReferenceEquals(row, selected) && row.IsSelected && !row.IsLocked)
                        row.IsSelected = false;
                }
            }
            finally
            {
                _suppressSingleSelectReset = false;
            }
        }

        RefreshSelectionUi();
    }

    private void RefreshSelectionUi()
    {
        // The count includes locked rows, so with two locked members the button already shows a
        // count of 2.
        var count = _rows.Count(r => r.IsSelected);
        SelectedCountText.Text = L10n.F("Picker_SelectedCountFormat", count);
        OkButton.Content = count > 0
            ? L10n.F("Picker_OkWithCountFormat", count)
            : L10n.S("Common_Ok");
        // With empty selection allowed, OK stays enabled at zero.
        OkButton.IsEnabled = _allowEmptySelection || count > 0;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        var selected = _rows
            .Where(r => r.IsSelected)
            .Select(r => new ImGroupMemberDto
            {
                UserId = r.UserId,
                Nickname = r.DisplayName,
                AvatarFileName = r.AvatarFileName
            })
            .ToList();

        // An empty selection that is not allowed shows the message and keeps the dialog open.
        if (selected.Count == 0 && !_allowEmptySelection)
        {
            System.Windows.MessageBox.Show(this, _confirmEmptyMessage, Title, MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        SelectedMembers = selected;
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // Escape behaves like Cancel and leaves SelectedMembers empty.
        if (e.Key == Key.Escape)
        {
            DialogResult = false;
            Close();
        }
    }
}
