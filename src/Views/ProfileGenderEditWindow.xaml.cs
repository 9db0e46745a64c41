/*
 * Lets the user pick a gender, coded as "0" or "1", and saves it through a callback the caller
 * supplies. Save is enabled only while the selection differs from the starting value and no save
 * is running. On success, SavedSex is set and the dialog closes with a true result. On failure, an
 * alert is shown and the window stays open for another try.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using PigeonChat.Localization;
using PigeonChat.Themes;
using PigeonChat.Views;

namespace PigeonChat.Views
{
    /// <summary>设置 · 个人信息 · 性别（与设置窗口并集配色）。</summary>
    public partial class ProfileGenderEditWindow : BaseWindow
    {
        private readonly string _originalSex;
        private readonly Func<string, Task<bool>> _saveAsync;
        private bool _saving;

        /// <summary>与资料接口一致：0 女 / 1 男。</summary>
        public string SavedSex { get; private set; } = "1";

        /// <summary>
        /// <paramref name="currentSex"/> 为 0 女 / 1 男。
        /// </summary>
        public ProfileGenderEditWindow(string currentSex, Func<string, Task<bool>> saveAsync)
        {
            InitializeComponent();
            _saveAsync = saveAsync;
            _originalSex = NormalizeSex(currentSex);

            TitleText.Text = L10n.S("Settings_ProfileGender");
            Title = TitleText.Text;
            MaleRadio.Content = L10n.S("Settings_ProfileGenderMale");
            FemaleRadio.Content = L10n.S("Settings_ProfileGenderFemale");
            SaveButton.Content = L10n.S("Settings_ProfileSave");

            // The radio buttons start from the normalized value, so any value other than "0"
            // preselects the second option.
            if (_originalSex == "0")
                FemaleRadio.IsChecked = true;
            else
                MaleRadio.IsChecked = true;

            UpdateSaveEnabled();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close(sender, null);

        private void Gender_Changed(object sender, RoutedEventArgs e) => UpdateSaveEnabled();

        private void UpdateSaveEnabled()
        {
            var selected = GetSelectedSex();
            SaveButton.IsEnabled = !_saving && !string.Equals(selected, _originalSex, StringComparison.Ordinal);
        }

        private string GetSelectedSex() => FemaleRadio.IsChecked == true ? "0" : "1";

        /// <summary>
        /// Only "0", "female" in any case, or 女 map to "0"; every other input, null included, maps
        /// to "1".
        /// </summary>
        private static string NormalizeSex(string? sex)
        {
            if (string.Equals(sex, "0", StringComparison.Ordinal) ||
                string.Equals(sex, "female", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(sex, "女", StringComparison.Ordinal))
                return "0";
            return "1";
        }

        private async void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            if (_saving)
                return;

            // The flag and the disabled button are set before the await, so repeated clicks cannot
            // start a second save.
            _saving = true;
            SaveButton.IsEnabled = false;
            SaveButton.Content = L10n.S("Settings_ProfileSaving");
            try
            {
                var sex = GetSelectedSex();
                var ok = await _saveAsync(sex);
                if (!ok)
                {
                    new AlertWindow().ShowDialog(L10n.S("Settings_ProfileSaveFailed"));
                    return;
                }

                SavedSex = sex;
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                new AlertWindow().ShowDialog(ex.Message);
            }
            finally
            {
                // Runs after a success too, restoring the button label and recomputing whether
                // Save is enabled.
                _saving = false;
                SaveButton.Content = L10n.S("Settings_ProfileSave");
                UpdateSaveEnabled();
            }
        }
    }
}
