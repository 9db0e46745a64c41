/*
 * Shows a group notice in a modal dialog that edits it only when canEdit is true; otherwise it is
 * read-only with an owner-only hint and no Save button. Each text change truncates the text to
 * ImGroupNoticeService.MaxLength, updates the counter, and enables Save only when the text differs
 * exactly from the original. Saving calls ImGroupNoticeService.UpdateAsync. On success SavedNotice
 * holds the returned text and the dialog closes with true; on failure or an exception an alert is
 * shown.
 */
using System.Windows;
using System.Windows.Controls;
using PigeonChat.Localization;
using PigeonChat.MobileTcp;

namespace PigeonChat.Views;

public partial class GroupNoticeEditWindow : BaseWindow
{
    private readonly string _groupId;
    private readonly string _originalNotice;
    private readonly string _updateUid;
    private readonly bool _canEdit;
    private bool _saving;

    public string? SavedNotice { get; private set; }

    public GroupNoticeEditWindow(string groupId, string currentNotice, string updateUid, bool canEdit)
    {
        InitializeComponent();

        _groupId = groupId?.Trim() ?? string.Empty;
        // The notice is not trimmed, unlike the ids, so whitespace edits count as changes.
        _originalNotice = currentNotice ?? string.Empty;
        _updateUid = updateUid?.Trim() ?? string.Empty;
        _canEdit = canEdit;

        NoticeBox.Text = _originalNotice;
        // Read-only yet enabled, so users without edit rights can still scroll and select the
        // text.
        NoticeBox.IsReadOnly = !canEdit;
        NoticeBox.IsEnabled = true;
        SaveButton.Visibility = canEdit ? Visibility.Visible : Visibility.Collapsed;
        HintText.Text = canEdit
            ? L10n.F("TcpErr_NoticeTooLong", ImGroupNoticeService.MaxLength)
            : L10n.S("GroupEdit_NoticeOwnerOnly");

        // Runs once directly because assigning the text above may happen before TextChanged is
        // wired.
        UpdateLengthAndSaveEnabled();

        Loaded += (_, _) =>
        {
            NoticeBox.Focus();
            NoticeBox.CaretIndex = NoticeBox.Text?.Length ?? 0;
        };
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close(sender, null);

    private void NoticeBox_TextChanged(object sender, TextChangedEventArgs e) => UpdateLengthAndSaveEnabled();

    private void UpdateLengthAndSaveEnabled()
    {
        var text = NoticeBox.Text ?? string.Empty;
        // Overlong text, such as a large paste, is cut to the limit. Assigning Text re-raises
        // TextChanged, and that nested call finds the length within bounds. The caret is clamped
        // to the new end.
        if (text.Length > ImGroupNoticeService.MaxLength)
        {
            var caret = NoticeBox.CaretIndex;
            NoticeBox.Text = text[..ImGroupNoticeService.MaxLength];
            NoticeBox.CaretIndex = Math.Min(caret, NoticeBox.Text.Length);
            text = NoticeBox.Text;
        }

        LengthText.Text = $"{text.Length}/{ImGroupNoticeService.MaxLength}";
        // Unlike the name editor, an empty notice may be saved if it differs from the original.
        SaveButton.IsEnabled = _canEdit
            && !_saving
            && !string.Equals(text, _originalNotice, StringComparison.Ordinal);
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (_saving || !_canEdit || string.IsNullOrWhiteSpace(_groupId))
            return;

        var text = NoticeBox.Text ?? string.Empty;
        // Length is checked again at save time before any request is sent.
        if (text.Length > ImGroupNoticeService.MaxLength)
        {
            new AlertWindow().ShowDialog(L10n.F("TcpErr_NoticeTooLong", ImGroupNoticeService.MaxLength));
            return;
        }

        _saving = true;
        SaveButton.IsEnabled = false;
        SaveButton.Content = L10n.S("Settings_ProfileSaving");

        try
        {
            // Resumes on the UI thread so the dialog can set its result and close.
            var (ok, savedNotice) = await ImGroupNoticeService.UpdateAsync(_groupId, text, _updateUid).ConfigureAwait(true);
            if (!ok)
            {
                new AlertWindow().ShowDialog(L10n.S("GroupEdit_NoticeSaveFailed"));
                return;
            }

            SavedNotice = savedNotice;
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            new AlertWindow().ShowDialog(ex.Message);
        }
        finally
        {
            // Always clears the saving flag and restores the label, then recomputes whether Save
            // is enabled.
            _saving = false;
            SaveButton.Content = L10n.S("Settings_ProfileSave");
            UpdateLengthAndSaveEnabled();
        }
    }
}
