/*
 * Dialog for editing the remark shown for a friend. The text box starts with the current remark,
 * and Save is enabled only when the trimmed text differs from it. Saving sends the trimmed remark
 * through ImFriendRemarkService. On success, SavedRemark and SavedDisplayName hold the results and
 * the window closes with a true dialog result.
 */
using PigeonChat.Localization;
using PigeonChat.MobileTcp;
using System.Windows;
using System.Windows.Controls;

namespace PigeonChat.Views
{
    public partial class FriendRemarkEditWindow : BaseWindow
    {
        private readonly string _peerUid;
        private readonly string _originalRemark;
        /// <summary>
        /// True while a save request is in flight, which blocks repeat saves and keeps Save
        /// disabled.
        /// </summary>
        private bool _saving;

        public string? SavedRemark { get; private set; }

        public string? SavedDisplayName { get; private set; }

        public FriendRemarkEditWindow(string peerUid, string? currentRemark, string? nickname)
        {
            InitializeComponent();
            _peerUid = peerUid?.Trim() ?? string.Empty;
            _originalRemark = currentRemark?.Trim() ?? string.Empty;
            RemarkBox.Text = _originalRemark;
            NicknameHint.Text = string.IsNullOrWhiteSpace(nickname)
                ? string.Empty
                : L10n.F("Profile_NicknameFormat", nickname.Trim());
            UpdateLengthAndSaveEnabled();
            Loaded += (_, _) =>
            {
                RemarkBox.Focus();
                // Places the caret after the existing text.
                RemarkBox.CaretIndex = RemarkBox.Text?.Length ?? 0;
            };
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close(sender, null);

        private void RemarkBox_TextChanged(object sender, TextChangedEventArgs e) => UpdateLengthAndSaveEnabled();

        private void UpdateLengthAndSaveEnabled()
        {
            var text = RemarkBox.Text ?? string.Empty;
            // The counter shows the untrimmed length against 16.
            LengthText.Text = $"{text.Length}/16";
            var trimmed = text.Trim();
            // Compares the trimmed text ordinally. With an original of "Bob", typing "Bob " counts
            // as unchanged and Save stays off. Clearing the box enables Save, which then sends an
            // empty remark.
            SaveButton.IsEnabled = !_saving && !string.Equals(trimmed, _originalRemark, StringComparison.Ordinal);
        }

        private async void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // A peer ID that was null or blank becomes empty, which makes saving do nothing.
            if (_saving || string.IsNullOrWhiteSpace(_peerUid))
            {
                return;
            }

            _saving = true;
            SaveButton.IsEnabled = false;
            SaveButton.Content = L10n.S("Settings_ProfileSaving");
            try
            {
                var remark = RemarkBox.Text?.Trim() ?? string.Empty;
                // The service returns whether the update succeeded and the display name to show
                // afterward.
                var (ok, displayName) = await ImFriendRemarkService.UpdateAsync(_peerUid, remark, CancellationToken.None);
                if (!ok)
                {
                    new AlertWindow().ShowDialog(L10n.S("RemarkEdit_SaveFailed"));
                    return;
                }

                SavedRemark = remark;
                SavedDisplayName = displayName;
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                new AlertWindow().ShowDialog(ex.Message);
            }
            finally
            {
                // The flag is reset before the re-check so Save becomes available again after a
                // failure.
                _saving = false;
                SaveButton.Content = L10n.S("Settings_ProfileSave");
                UpdateLengthAndSaveEnabled();
            }
        }
    }
}
