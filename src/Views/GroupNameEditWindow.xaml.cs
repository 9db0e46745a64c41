/*
 * Edits a group's name in a modal dialog prefilled with the current trimmed name. Save is enabled
 * only while the trimmed text is non-empty and differs from the original. Saving sends the name
 * with the modifier's uid and nickname to ImGroupNameService.UpdateAsync. On success
 * SavedGroupName holds the returned name and the dialog closes with true; on failure or an
 * exception an alert is shown and the dialog stays open.
 */
using System.Windows;
using System.Windows.Controls;
using PigeonChat.Localization;
using PigeonChat.MobileTcp;

namespace PigeonChat.Views;

public partial class GroupNameEditWindow : BaseWindow
{
    private readonly string _groupId;
    private readonly string _originalName;
    private readonly string _modifyByUid;
    private readonly string _modifyByNickname;
    private bool _saving;

    public string? SavedGroupName { get; private set; }

    public GroupNameEditWindow(string groupId, string currentName, string modifyByUid, string modifyByNickname)
    {
        InitializeComponent();

        // Null arguments become empty strings. A blank group id makes Save do nothing.
        _groupId = groupId?.Trim() ?? string.Empty;
        _originalName = currentName?.Trim() ?? string.Empty;
        _modifyByUid = modifyByUid?.Trim() ?? string.Empty;
        _modifyByNickname = modifyByNickname?.Trim() ?? string.Empty;

        NameBox.Text = _originalName;
        UpdateLengthAndSaveEnabled();

        // After loading, focus goes to the box with the caret after the existing name.
        Loaded += (_, _) =>
        {
            NameBox.Focus();
            NameBox.CaretIndex = NameBox.Text?.Length ?? 0;
        };
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close(sender, null);

    private void NameBox_TextChanged(object sender, TextChangedEventArgs e) => UpdateLengthAndSaveEnabled();

    private void UpdateLengthAndSaveEnabled()
    {
        var text = NameBox.Text ?? string.Empty;
        // The counter shows the raw length, surrounding spaces included, against 16.
        LengthText.Text = $"{text.Length}/16";
        var trimmed = text.Trim();
        // Comparison is ordinal on trimmed text, so "  Team " against original "Team" keeps Save
        // disabled.
        SaveButton.IsEnabled = !_saving
            && trimmed.Length > 0
            && !string.Equals(trimmed, _originalName, StringComparison.Ordinal);
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (_saving || string.IsNullOrWhiteSpace(_groupId))
            return;

        var trimmed = NameBox.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrEmpty(trimmed))
        {
            new AlertWindow().ShowDialog(L10n.S("TcpErr_GroupNameEmpty"));
            return;
        }

        // _saving is set before the await so repeated clicks return early at the guard above.
        _saving = true;
        SaveButton.IsEnabled = false;
        SaveButton.Content = L10n.S("Settings_ProfileSaving");

        try
        {
            var (ok, savedName) = await ImGroupNameService.UpdateAsync(
                _groupId,
                trimmed,
                _modifyByUid,
                _modifyByNickname).ConfigureAwait(true);

            if (!ok)
            {
                new AlertWindow().ShowDialog(L10n.S("GroupEdit_NameSaveFailed"));
                return;
            }

            SavedGroupName = savedName;
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            new AlertWindow().ShowDialog(ex.Message);
        }
        finally
        {
            // Runs on every path, restoring the label and recomputing Save from the current text.
            _saving = false;
            SaveButton.Content = L10n.S("Settings_ProfileSave");
            UpdateLengthAndSaveEnabled();
        }
    }
}
