/*
 * Collects a moments post in a modal dialog: text with emojis inserted at the caret, either a
 * capped set of images or a single video, a visibility mode with an optional friend list, and
 * friends to remind. Each handler changes the private fields and then calls RebuildMediaChips,
 * RefreshVisibilityLabel or RefreshRemindLabel to redraw that part of the window from them. Images
 * and video exclude each other: a confirmed video pick clears the images and a confirmed image
 * pick clears the video. Publish_Click checks the state, copies it into Result and closes with
 * DialogResult true, while the close button returns false with Result still null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Button = System.Windows.Controls.Button;
using Color = System.Windows.Media.Color;
using ContextMenu = System.Windows.Controls.ContextMenu;
using Image = System.Windows.Controls.Image;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using Microsoft.Win32;
using PigeonChat.Localization;
using PigeonChat.MobileTcp;
using PigeonChat.MobileTcp.Models;
using PigeonChat.Themes;
using PigeonChat.ViewModels;
using TextBox = System.Windows.Controls.TextBox;

namespace PigeonChat.Views;

/// <summary>
/// 朋友圈发布（发图/发视频/可见性/提醒/表情）。
/// </summary>
public partial class MomentsPublishWindow : BaseWindow
{
    /// <summary>
    /// Bound to EmojiList in the constructor, and EmojiItem_Click inserts the clicked button's
    /// string. Some entries span several UTF-16 units, which is why the caret is advanced by the
    /// string's Length rather than by one.
    /// </summary>
    private static readonly string[] CommonEmojis =
    [
        "😀","😁","😂","🤣","😃","😄","😅","😆","😉","😊","😍","😘","😗","😙","😚","🙂","🤗","🤩",
        "🤔","🤨","😐","😑","😶","🙄","😏","😣","😥","😮","🤐","😯","😪","😫","😴","😌","😛","😜",
        "😝","🤤","😒","😓","😔","😕","🙃","🤑","😲","☹️","🙁","😖","😞","😟","😤","😢","😭","😦",
        "😧","😨","😩","🤯","😬","😰","😱","🥵","🥶","😳","🤪","😵","😡","😠","🤬","😷","🤒","🤕",
        "👍","👎","👏","🙏","💪","❤️","💔","🔥","✨","🎉","😎","🤝","👀","💯"
    ];

    /// <summary>
    /// Image paths in pick order, never longer than ImMomentsConst.MaxImageCount and empty whenever
    /// a video is set.
    /// </summary>
    private readonly List<string> _imagePaths = [];
    /// <summary>
    /// Null when no video is chosen; when set, RebuildMediaChips shows only the video chip.
    /// </summary>
    private string? _videoPath;
    /// <summary>
    /// Friend ids for the partial and exclude modes; they are cleared when public or private is
    /// chosen.
    /// </summary>
    private readonly List<int> _selectedUids = [];
    /// <summary>
    /// Names joined with "、" that RefreshVisibilityLabel appends after the mode text.
    /// </summary>
    private string _selectedNamesText = string.Empty;
    /// <summary>
    /// Starts at 0, and RefreshVisibilityLabel shows any value other than the private, partial or
    /// exclude constants as public.
    /// </summary>
    private int _visibilityUi;
    /// <summary>
    /// Kept in step with _mentionNames, so the same index refers to the same friend, and capped at
    /// ImMomentsConst.MaxRemindCount.
    /// </summary>
    private readonly List<int> _mentionUids = [];
    private readonly List<string> _mentionNames = [];

    /// <summary>
    /// Set only by Publish_Click just before the dialog closes.
    /// </summary>
    public MobileTcp.Models.MomentsPublishRequest? Result { get; private set; }

    public MomentsPublishWindow()
    {
        InitializeComponent();
        EmojiList.ItemsSource = CommonEmojis;
        // The labels and chips are drawn once here so the window matches the initial empty state
        // before any click.
        RefreshVisibilityLabel();
        RefreshRemindLabel();
        RebuildMediaChips();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void EmojiButton_Click(object sender, RoutedEventArgs e) => EmojiPopup.IsOpen = true;

    private void EmojiItem_Click(object sender, RoutedEventArgs e)
    {
        // Ignores any sender that is not a button whose Content is a string.
        if (sender is not Button { Content: string emoji })
            return;
        var index = ContentBox.CaretIndex;
        // Clamps the caret to the text length, because string.Insert throws on an index past the
        // end; for example, with text "hi" the range 0–2 is kept and anything else appends.
        if (index < 0 || index > (ContentBox.Text?.Length ?? 0))
            index = ContentBox.Text?.Length ?? 0;
        ContentBox.Text = (ContentBox.Text ?? string.Empty).Insert(index, emoji);
        // Places the caret after the whole inserted emoji; for "😀" (two UTF-16 units) at index 2,
        // the caret moves to 4.
        ContentBox.CaretIndex = index + emoji.Length;
        ContentBox.Focus();
        EmojiPopup.IsOpen = false;
    }

    private void AddMedia_Click(object sender, RoutedEventArgs e)
    {
        // 有视频时不再加图
        if (!string.IsNullOrWhiteSpace(_videoPath))
        {
            MessageBox.Show(this, L10n.S("Moments_RemoveVideoBeforeImage"), L10n.S("Moments_Title"),
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // 点击「＋」直接进入选图。
        PickImages_Click(sender, e);
    }

    private void PickImages_Click(object sender, RoutedEventArgs e)
    {
        // Free image slots left; zero or less means the list is full.
        var remaining = ImMomentsConst.MaxImageCount - _imagePaths.Count;
        // A full list cannot coexist with a video, so in practice this shows the limit message
        // whenever no slots remain.
        if (remaining <= 0 && string.IsNullOrWhiteSpace(_videoPath))
        {
            MessageBox.Show(this, L10n.F("Moments_ImageLimit", ImMomentsConst.MaxImageCount), L10n.S("Moments_Title"),
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var dialog = new OpenFileDialog
        {
            Title = L10n.S("Moments_PickImages"),
            Filter = L10n.S("Moments_FilterImages"),
            Multiselect = true
        };
        // Cancelling or choosing nothing leaves the current media untouched.
        if (dialog.ShowDialog() != true || dialog.FileNames.Length == 0)
            return;

        // A confirmed image pick replaces any chosen video.
        _videoPath = null;
        // 首次选图默认只保留前 9 张（无论选了几张）
        if (_imagePaths.Count == 0)
        {
            // The first pick keeps the leading files up to the limit with no duplicate check; with
            // a limit of 9, picking 12 files keeps the first 9.
            _imagePaths.AddRange(dialog.FileNames.Take(ImMomentsConst.MaxImageCount));
        }
        else
        {
            foreach (var path in dialog.FileNames)
            {
                // Later picks append until the list is full; for example, with a.jpg already
                // listed, picking A.JPG and b.jpg adds only b.jpg, because paths compare
                // case-insensitively.
                if (_imagePaths.Count >= ImMomentsConst.MaxImageCount)
                    break;
                if (!_imagePaths.Contains(path, StringComparer.OrdinalIgnoreCase))
                    _imagePaths.Add(path);
            }
        }
        RebuildMediaChips();
    }

    private void PickVideo_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = L10n.S("Moments_PickVideo"),
            Filter = L10n.S("Moments_FilterVideos"),
            Multiselect = false
        };
        if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(dialog.FileName))
            return;

        // A video replaces all chosen images.
        _imagePaths.Clear();
        _videoPath = dialog.FileName;
        RebuildMediaChips();
    }

    private void RemoveMedia_Click(object sender, RoutedEventArgs e)
    {
        // The chip comes from the remove button's Tag, which CreateMediaChip sets.
        if (sender is not FrameworkElement { Tag: MomentsPublishMediaChip chip })
            return;

        if (chip.IsVideo)
        {
            _videoPath = null;
        }
        else
        {
            // Removes every path equal to the chip's path ignoring case, matching the duplicate
            // rule used when adding.
            _imagePaths.RemoveAll(p => string.Equals(p, chip.Path, StringComparison.OrdinalIgnoreCase));
        }
        RebuildMediaChips();
    }

    private void RebuildMediaChips()
    {
        // Walks backwards so RemoveAt does not shift the indices still to visit, and keeps
        // AddMediaButton in place.
        for (var i = MediaWrap.Children.Count - 1; i >= 0; i--)
        {
            if (!ReferenceEquals(MediaWrap.Children[i], AddMediaButton))
                MediaWrap.Children.RemoveAt(i);
        }

        // Chips go before the add button so it stays last; if the button is not in the panel,
        // chips are appended.
        var insertIndex = MediaWrap.Children.IndexOf(AddMediaButton);
        if (insertIndex < 0)
            insertIndex = MediaWrap.Children.Count;

        if (!string.IsNullOrWhiteSpace(_videoPath))
        {
            MediaWrap.Children.Insert(insertIndex, CreateMediaChip(new MomentsPublishMediaChip(_videoPath, true)));
            // The add button is hidden while a video is set, since AddMedia_Click would refuse new
            // images anyway.
            AddMediaButton.Visibility = Visibility.Collapsed;
            return;
        }

        foreach (var path in _imagePaths)
        {
            // Incrementing the index keeps the chips in the same order as _imagePaths.
            MediaWrap.Children.Insert(insertIndex++, CreateMediaChip(new MomentsPublishMediaChip(path, false)));
        }
        // Hides the add button once the image limit is reached.
        AddMediaButton.Visibility = _imagePaths.Count >= ImMomentsConst.MaxImageCount ? Visibility.Collapsed : Visibility.Visible;
    }

    private UIElement CreateMediaChip(MomentsPublishMediaChip chip)
    {
        // Fixed 78×78 tile; the chip in Tag lets the tile be matched back to its media entry.
        var root = new Grid
        {
            Width = 78,
            Height = 78,
            Margin = new Thickness(0, 0, 8, 8),
            Tag = chip
        };

        // Theme brushes are looked up by key, with a literal colour used when the key is not
        // found.
        var frame = new Border
        {
            Background = AppThemeSettings.FindBrush("Moments.ImagePlaceholder", new SolidColorBrush(Color.FromRgb(240, 240, 240))),
            ClipToBounds = true
        };

        if (chip.IsVideo)
        {
            // 视频：深色底 + 播放图标
            var videoRoot = new Grid
            {
                Background = AppThemeSettings.FindBrush("Moments.VideoBackdrop", new SolidColorBrush(Color.FromRgb(34, 34, 34)))
            };
            videoRoot.Children.Add(new MaterialDesignThemes.Wpf.PackIcon
            {
                Kind = MaterialDesignThemes.Wpf.PackIconKind.Play,
                Width = 28,
                Height = 28,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            });
            frame.Child = videoRoot;
        }
        else if (chip.Thumb != null)
        {
            frame.Child = new Image
            {
                Source = chip.Thumb,
                Stretch = System.Windows.Media.Stretch.UniformToFill,
                SnapsToDevicePixels = true
            };
            // High-quality scaling keeps photos readable when they are shrunk into the small tile.
            RenderOptions.SetBitmapScalingMode(frame.Child, System.Windows.Media.BitmapScalingMode.HighQuality);
        }

        root.Children.Add(frame);

        var remove = new Button
        {
            Width = 18,
            Height = 18,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 2, 0),
            Background = new SolidColorBrush(Color.FromArgb(153, 0, 0, 0)),
            BorderThickness = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand,
            Tag = chip,
            Content = new MaterialDesignThemes.Wpf.PackIcon
            {
                Kind = MaterialDesignThemes.Wpf.PackIconKind.Close,
                Width = 10,
                Height = 10,
                Foreground = Brushes.White
            }
        };
        // Each rebuild creates fresh buttons, so the handler is attached once per tile and goes
        // away with it.
        remove.Click += RemoveMedia_Click;
        root.Children.Add(remove);

        return root;
    }

    private void Visibility_Click(object sender, RoutedEventArgs e)
    {
        // 菜单挂在 VisibilityButton 下，打开后不改变发布弹窗布局
        var menu = new ContextMenu();
        AddVisibilityItem(menu, L10n.S("Moments_VisibilityPublic"), ImMomentsConst.PublishVisibilityUiPublic);
        AddVisibilityItem(menu, L10n.S("Moments_VisibilityPrivate"), ImMomentsConst.PublishVisibilityUiPrivate);
        AddVisibilityItem(menu, L10n.S("Moments_VisibilityPartial"), ImMomentsConst.PublishVisibilityUiPartial);
        AddVisibilityItem(menu, L10n.S("Moments_VisibilityExclude"), ImMomentsConst.PublishVisibilityUiExclude);
        menu.PlacementTarget = VisibilityButton;
        menu.IsOpen = true;
    }

    private void AddVisibilityItem(ContextMenu menu, string title, int uiType)
    {
        var item = new MenuItem { Header = title, IsChecked = _visibilityUi == uiType };
        item.Click += (_, _) =>
        {
            // Partial and exclude need a non-empty friend pick; if it is cancelled or empty, the
            // previous mode and label stay.
            if (uiType is ImMomentsConst.PublishVisibilityUiPartial or ImMomentsConst.PublishVisibilityUiExclude)
            {
                if (!PickContacts(uiType))
                    return;
            }
            else
            {
                // Public and private drop any previously picked friend list.
                _selectedUids.Clear();
                _selectedNamesText = string.Empty;
            }

            _visibilityUi = uiType;
            RefreshVisibilityLabel();
        };
        menu.Items.Add(item);
    }

    private void Remind_Click(object sender, RoutedEventArgs e)
    {
        var rows = MomentsFriendPickHelper.LoadFriendPickRows();
        // Existing mentions are turned back into invariant strings so they match row.UserId
        // ordinally and come up preselected.
        var preselect = new HashSet<string>(_mentionUids.Select(id => id.ToString(System.Globalization.CultureInfo.InvariantCulture)), StringComparer.Ordinal);
        foreach (var row in rows)
        {
            if (preselect.Contains(row.UserId))
                row.IsSelected = true;
        }

        var picker = new GroupMemberPickerWindow(
            rows,
            null,
            title: L10n.S("Moments_RemindWho"),
            emptyHint: L10n.S("Moments_NoFriends"),
            confirmEmptyMessage: L10n.S("Moments_PickRemindHint"),
            allowEmptySelection: true)
        {
            Owner = this
        };

        if (picker.ShowDialog() != true)
            return;

        // The mention lists are rebuilt from scratch. Members with null or non-numeric ids, and
        // repeated ids, are skipped, and the loop stops at MaxRemindCount.
        _mentionUids.Clear();
        _mentionNames.Clear();
        foreach (var member in picker.SelectedMembers)
        {
            if (member?.UserId == null || !int.TryParse(member.UserId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var uid) || _mentionUids.Contains(uid))
                continue;
            _mentionUids.Add(uid);
            _mentionNames.Add(string.IsNullOrWhiteSpace(member.Nickname) ? member.UserId : member.Nickname);
            if (_mentionUids.Count >= ImMomentsConst.MaxRemindCount)
                break;
        }

        // This compares the raw selection count, so the notice appears whenever more were selected
        // than the cap, even though the lists above are already trimmed to it.
        if (picker.SelectedMembers.Count > ImMomentsConst.MaxRemindCount)
        {
            MessageBox.Show(this, L10n.F("Moments_RemindLimit", ImMomentsConst.MaxRemindCount), L10n.S("Moments_Title"),
                MessageBoxButton.OK, MessageBoxImage.Information);
        }

        RefreshRemindLabel();
    }

    private bool PickContacts(int uiType)
    {
        var rows = MomentsFriendPickHelper.LoadFriendPickRows();
        var title = uiType == ImMomentsConst.PublishVisibilityUiPartial ? L10n.S("Moments_PickVisible") : L10n.S("Moments_PickInvisible");
        var picker = new GroupMemberPickerWindow(
            rows,
            null,
            title: title,
            emptyHint: L10n.S("Moments_NoFriends"),
            confirmEmptyMessage: L10n.S("Moments_PickAtLeastOne"),
            allowEmptySelection: true)
        {
            Owner = this
        };

        // The picker allows an empty confirm, so an empty selection is treated like a cancel here
        // and the previous list is kept.
        if (picker.ShowDialog() != true || picker.SelectedMembers.Count == 0)
            return false;

        _selectedUids.Clear();
        var names = new List<string>();
        foreach (var member in picker.SelectedMembers)
        {
            // Members whose id does not parse as an int are left out of both the ids and the
            // names.
            if (member?.UserId == null || !int.TryParse(member.UserId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var uid))
                continue;
            _selectedUids.Add(uid);
            names.Add(string.IsNullOrWhiteSpace(member.Nickname) ? member.UserId : member.Nickname);
        }
        _selectedNamesText = string.Join("、", names);
        // Returns false if no id parsed; by then the previous ids are already cleared and the
        // names text is empty, while the caller keeps the old mode.
        return _selectedUids.Count > 0;
    }

    private void Publish_Click(object sender, RoutedEventArgs e)
    {
        // Whitespace-only text counts as empty after trimming.
        var content = (ContentBox.Text ?? string.Empty).Trim();
        var hasMedia = _imagePaths.Count > 0 || !string.IsNullOrWhiteSpace(_videoPath);
        // A post needs text or at least one media item.
        if (string.IsNullOrEmpty(content) && !hasMedia)
        {
            MessageBox.Show(this, L10n.S("Moments_PublishNeedContent"), L10n.S("Moments_Title"),
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Guards against a partial or exclude mode with no friends.
        if ((_visibilityUi == ImMomentsConst.PublishVisibilityUiPartial || _visibilityUi == ImMomentsConst.PublishVisibilityUiExclude) && _selectedUids.Count == 0)
        {
            MessageBox.Show(this, L10n.S("Moments_PublishNeedVisibilityFriends"), L10n.S("Moments_Title"),
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Lists are copied so the result does not change with the window's fields, and empty lists
        // become null. Location is always left unset and hidden.
        Result = new MobileTcp.Models.MomentsPublishRequest
        {
            Content = content,
            ImagePaths = _imagePaths.Count > 0 ? new List<string>(_imagePaths) : null,
            VideoPath = _videoPath,
            VisibilityUiType = _visibilityUi,
            SelectedUids = _selectedUids.Count > 0 ? new List<int>(_selectedUids) : null,
            MentionUids = _mentionUids.Count > 0 ? new List<int>(_mentionUids) : null,
            MentionNicknames = _mentionNames.Count > 0 ? new List<string>(_mentionNames) : null,
            LocationName = null,
            HideLocation = true
        };
        DialogResult = true;
        Close();
    }

    private void RefreshVisibilityLabel()
    {
        var baseText = _visibilityUi switch
        {
            ImMomentsConst.PublishVisibilityUiPrivate => L10n.S("Moments_VisibilityPrivate"),
            ImMomentsConst.PublishVisibilityUiPartial => L10n.S("Moments_VisibilityPartial"),
            ImMomentsConst.PublishVisibilityUiExclude => L10n.S("Moments_VisibilityExclude"),
            _ => L10n.S("Moments_VisibilityPublic")
        };
        // The friend names are added only in partial or exclude mode and only when there are some.
        if (!string.IsNullOrWhiteSpace(_selectedNamesText) && _visibilityUi is ImMomentsConst.PublishVisibilityUiPartial or ImMomentsConst.PublishVisibilityUiExclude)
            baseText += " " + _selectedNamesText;
        VisibilityLabel.Text = baseText;
    }

    private void RefreshRemindLabel()
    {
        // With no mentions, the text is empty and the secondary colour is used; otherwise the
        // names are joined with "、" in the accent colour.
        RemindValue.Text = _mentionUids.Count == 0 ? string.Empty : string.Join("、", _mentionNames);
        RemindValue.Foreground = _mentionUids.Count == 0
            ? AppThemeSettings.FindBrush("WeChat.TextSecondaryBrush", new SolidColorBrush(Color.FromRgb(136, 136, 136)))
            : AppThemeSettings.FindBrush("WeChat.AccentBrush", new SolidColorBrush(Color.FromRgb(12, 86, 239)));
    }
}

/// <summary>发布预览缩略：图片为等比填充小图，视频为深色底播放提示。</summary>
public sealed class MomentsPublishMediaChip
{
    /// <summary>
    /// The thumbnail is loaded at construction for images only, so each RebuildMediaChips call
    /// reloads every image thumbnail.
    /// </summary>
    public MomentsPublishMediaChip(string path, bool isVideo)
    {
        Path = path;
        IsVideo = isVideo;
        if (!isVideo)
            Thumb = TryLoadThumb(path);
    }

    public string Path { get; }
    public bool IsVideo { get; }
    public ImageSource? Thumb { get; }
    /// <summary>
    /// HasThumb and ShowVideoPlaceholder are read-only views derived from Thumb and IsVideo.
    /// </summary>
    public bool HasThumb => Thumb != null;
    public bool ShowVideoPlaceholder => IsVideo;

    private static ImageSource? TryLoadThumb(string path)
    {
        // Any exception during loading becomes null, so an unreadable file gives a blank tile
        // instead of failing the whole chip rebuild.
        try
        {
            return PigeonChat.LocalDb.LocalMediaCrypto.TryLoadBitmap(path);
        }
        catch
        {
            return null;
        }
    }
}
