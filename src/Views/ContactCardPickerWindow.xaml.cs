/*
 * Shows a single-choice list of contact or group cards and hands the chosen item back to the
 * caller. The constructor wraps each item in a row, starts an avatar load per row that writes the
 * image into that row later, binds the rows to PickList and selects the first one. Send and
 * double-click copy the selected row's item into SelectedItem and end the dialog with true. Cancel
 * and Escape end it with false. The caller should read SelectedItem only after a true result.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using PigeonChat.Localization;
using PigeonChat.Models;
using PigeonChat.MobileTcp;
using PigeonChat.MobileTcp.Models;
using PigeonChat.UserControls;

namespace PigeonChat.Views;

/// <summary>单选联系人/群名片（与 Android 选联系人名片一致）。</summary>
public partial class ContactCardPickerWindow : BaseWindow
{
    /// <summary>
    /// Only ConfirmSelection sets this, and only when a row is selected, so it stays null after a
    /// cancel.
    /// </summary>
    public ContactCardPickItem? SelectedItem { get; private set; }

    /// <summary>
    /// A plain List gives no change notifications, so every row is added before it is bound to
    /// PickList.
    /// </summary>
    private readonly List<ContactPickRow> _rows = [];

    public ContactCardPickerWindow(int cardType, IReadOnlyList<ContactCardPickItem> items)
    {
        InitializeComponent();
        // Any cardType other than ContactMeta.TypeGroup counts as a user card, both for the title
        // and for the avatar loader chosen below.
        TitleText.Text = cardType == ContactMeta.TypeGroup ? L10n.S("ContactPick_GroupCardTitle") : L10n.S("ContactPick_UserCardTitle");
        Title = TitleText.Text;

        foreach (var item in items)
        {
            var row = new ContactPickRow(item);
            _rows.Add(row);
            // The callback captures this iteration's row, so each late-arriving avatar lands on
            // its own row, and the row's PropertyChanged event updates the bound image.
            if (cardType == ContactMeta.TypeGroup)
                ImAvatarUiHelper.StartLoadGroupAvatar(
                    src => row.Avatar = src,
                    item.Id,
                    item.AvatarFileName,
                    item.Name,
                    Dispatcher);
            else
                ImAvatarUiHelper.StartLoadUserAvatar(
                    src => row.Avatar = src,
                    item.Id,
                    item.AvatarFileName,
                    item.Name,
                    Dispatcher);
        }

        PickList.ItemsSource = _rows;
        // Preselecting the first row lets Send work at once; with no items nothing is selected,
        // and Send does nothing.
        if (_rows.Count > 0)
            PickList.SelectedIndex = 0;
    }

    private void ConfirmSelection()
    {
        // With no selected row the window stays open and SelectedItem stays unchanged.
        if (PickList.SelectedItem is not ContactPickRow row)
            return;
        SelectedItem = row.Source;
        DialogResult = true;
        Close();
    }

    private void Send_Click(object sender, RoutedEventArgs e) => ConfirmSelection();

    /// <summary>
    /// Confirms whatever row is currently selected, even if the double-click is not on a row.
    /// </summary>
    private void PickList_MouseDoubleClick(object sender, MouseButtonEventArgs e) => ConfirmSelection();

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Display wrapper for one card; only Avatar changes after construction, so it is the only
    /// property that raises change notification.
    /// </summary>
    private sealed class ContactPickRow : System.ComponentModel.INotifyPropertyChanged
    {
        private ImageSource? _avatar;

        public ContactPickRow(ContactCardPickItem source)
        {
            Source = source;
            Name = source.Name;
            Desc = source.Desc;
        }

        public ContactCardPickItem Source { get; }
        public string Name { get; }
        public string Desc { get; }

        public ImageSource? Avatar
        {
            get => _avatar;
            set
            {
                // Setting the same image instance again raises no notification.
                if (ReferenceEquals(_avatar, value))
                    return;
                _avatar = value;
                OnPropertyChanged();
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
            => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // Escape ends the dialog the same way Cancel does.
        if (e.Key == Key.Escape)
        {
            DialogResult = false;
            Close();
        }
    }
}
