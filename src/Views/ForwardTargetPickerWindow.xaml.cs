/*
 * Modal picker for where to forward a message, with recent chats, friends and groups on three
 * tabs. Each tab's list is bound to rows supplied by the caller. Confirming takes the selected row
 * from whichever tab is showing, and SelectedTarget is set only when the window closes with a true
 * dialog result.
 */
using PigeonChat.Localization;
using PigeonChat.Models;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PigeonChat.Views;

/// <summary>
/// One selectable row. Avatar can be replaced after the row is bound, and the change notification
/// lets the list template pick up the new image.
/// </summary>
public sealed class ForwardPickRow : INotifyPropertyChanged
{
    private ImageSource? _avatar;

    public ForwardPickRow(ChatSendTarget target, string displayName, ImageSource? avatar = null)
    {
        Target = target;
        DisplayName = displayName;
        _avatar = avatar;
    }

    public ChatSendTarget Target { get; }
    public string DisplayName { get; }

    public ImageSource? Avatar
    {
        get => _avatar;
        set
        {
            // The comparison is by reference, so assigning the same image instance again raises no
            // event.
            if (ReferenceEquals(_avatar, value))
            {
                return;
            }

            _avatar = value;
            OnPropertyChanged();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}

public partial class ForwardTargetPickerWindow : BaseWindow
{
    /// <summary>
    /// Stays null until a selection is confirmed, so read it only after a true dialog result.
    /// </summary>
    public ChatSendTarget SelectedTarget { get; private set; } = null!;

    public ForwardTargetPickerWindow(
        IReadOnlyList<ForwardPickRow> recent,
        IReadOnlyList<ForwardPickRow> friends,
        IReadOnlyList<ForwardPickRow> groups)
    {
        InitializeComponent();
        Title = L10n.S("Forward_WindowTitle");
        TitleText.Text = L10n.S("Forward_PickOne");
        TabRecent.Header = L10n.S("Forward_TabRecent");
        TabFriends.Header = L10n.S("Forward_TabFriends");
        TabGroups.Header = L10n.S("Forward_TabGroups");
        CancelButton.Content = L10n.S("Common_Cancel");
        OkButton.Content = L10n.S("Common_Ok");
        BindList(RecentList, recent);
        BindList(FriendList, friends);
        BindList(GroupList, groups);
    }

    private static void BindList(ListBox list, IReadOnlyList<ForwardPickRow> rows)
    {
        list.ItemsSource = rows;
        // Preselects the first row so OK works without a click. An empty list is left with no
        // selection.
        if (rows.Count > 0)
        {
            list.SelectedIndex = 0;
        }
    }

    private void ConfirmSelection()
    {
        // Tab index 1 is friends and 2 is groups; any other index falls back to recent.
        var listBox = Tabs.SelectedIndex switch
        {
            1 => FriendList,
            2 => GroupList,
            _ => RecentList
        };

        // With no row selected, the window stays open.
        if (listBox.SelectedItem is not ForwardPickRow row)
        {
            return;
        }

        SelectedTarget = row.Target;
        DialogResult = true;
        Close();
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => ConfirmSelection();

    /// <summary>
    /// A double-click confirms whichever row is currently selected in the active tab.
    /// </summary>
    private void List_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        => ConfirmSelection();

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Escape)
        {
            DialogResult = false;
            Close();
        }
    }
}
