/*
 * Modal dialog that lets the user delete a message for themselves only, delete it for everyone, or
 * cancel. The caller reads Choice after ShowDialog returns. Any override text that is missing or
 * blank falls back to a localized string.
 */
using PigeonChat.Localization;
using System.Windows;

namespace PigeonChat.Views
{
    public partial class DeleteMessageOptionsDialog
    {
        public DeleteMessageChoice Choice { get; private set; }

        public DeleteMessageOptionsDialog(
            bool isGroup,
            bool showDeleteForEveryone,
            string? title = null,
            string? deleteForMeText = null,
            string? deleteForEveryoneText = null)
        {
            InitializeComponent();

            TitleText.Text = string.IsNullOrWhiteSpace(title)
                ? L10n.S("ChatMessageDelete_OptionsTitle")
                : title;
            DeleteForMeButton.Content = string.IsNullOrWhiteSpace(deleteForMeText)
                ? L10n.S("ChatMessageDelete_ForMe")
                : deleteForMeText;
            // Without an override, the label reads as deleting for everyone in a group and as
            // deleting for both people otherwise.
            DeleteForEveryoneButton.Content = string.IsNullOrWhiteSpace(deleteForEveryoneText)
                ? isGroup ? L10n.S("ChatMessageDelete_ForEveryone") : L10n.S("ChatMessageDelete_ForMeAndOther")
                : deleteForEveryoneText;
            CancelButton.Content = L10n.S("ChatMessageDelete_Cancel");
            // Collapsed removes the button from the layout, leaving only the for-me and cancel
            // options.
            DeleteForEveryoneButton.Visibility = showDeleteForEveryone ? Visibility.Visible : Visibility.Collapsed;
        }

        private void DeleteForMeButton_OnClick(object sender, RoutedEventArgs e)
        {
            Choice = DeleteMessageChoice.DeleteForMe;
            // Setting DialogResult on a window shown with ShowDialog closes it and makes
            // ShowDialog return this value.
            DialogResult = true;
        }

        private void DeleteForEveryoneButton_OnClick(object sender, RoutedEventArgs e)
        {
            Choice = DeleteMessageChoice.DeleteForEveryone;
            DialogResult = true;
        }

        private void CancelButton_OnClick(object sender, RoutedEventArgs e)
        {
            Choice = DeleteMessageChoice.Cancel;
            DialogResult = false;
        }
    }
}
