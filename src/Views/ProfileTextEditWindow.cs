/*
 * A modal dialog for editing one profile text value. The caller passes in a maximum length and an
 * async save callback. Each text change refreshes the "length/max" counter. It also re-enables
 * Save only when the trimmed text differs from the trimmed initial value, unless unchanged input
 * is allowed. On a successful save, the trimmed value is exposed through SavedValue and the dialog
 * returns true; otherwise it stays open.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using PigeonChat.Localization;

namespace PigeonChat.Views;

public partial class ProfileTextEditWindow : BaseWindow
{
    private readonly string _original;
    private readonly int _maxLength;
    private readonly Func<string, Task<bool>> _saveAsync;
    /// <summary>
    /// Set from the first Save click until that save completes; it blocks a second click and keeps
    /// Save disabled meanwhile.
    /// </summary>
    private bool _saving;
    private readonly bool _allowUnchanged;

    public string SavedValue { get; private set; } = string.Empty;

    /// <param name="allowUnchanged">对个性签名等允许清空或保持原文直接保存。</param>
    /// <param name="multiline">为 true 时启用多行输入（个性签名场景）。</param>
    public ProfileTextEditWindow(
        string title,
        string hint,
        string initialValue,
        int maxLength,
        Func<string, Task<bool>> saveAsync,
        bool allowUnchanged = false,
        bool multiline = false)
    {
        InitializeComponent();
        Title = title;
        TitleText.Text = title;
        // A zero or negative limit becomes 1, so the counter then reads "0/1" rather than "0/0".
        _maxLength = Math.Max(1, maxLength);
        // Trimmed here so the comparison in UpdateLengthAndSaveEnabled ignores leading and
        // trailing whitespace.
        _original = initialValue?.Trim() ?? string.Empty;
        _saveAsync = saveAsync;
        _allowUnchanged = allowUnchanged;

        ValueBox.MaxLength = _maxLength;
        ValueBox.Text = _original;
        if (!string.IsNullOrWhiteSpace(hint))
            MaterialDesignThemes.Wpf.HintAssist.SetHint(ValueBox, hint);
        if (multiline)
        {
            ValueBox.AcceptsReturn = true;
            ValueBox.TextWrapping = TextWrapping.Wrap;
            ValueBox.MinHeight = 88;
            Height = 340;
        }
        SaveButton.Content = L10n.S("Settings_ProfileSave");

        UpdateLengthAndSaveEnabled();
        Loaded += (_, _) =>
        {
            ValueBox.Focus();
            ValueBox.CaretIndex = ValueBox.Text?.Length ?? 0;
        };
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close(sender, null);

    private void ValueBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        => UpdateLengthAndSaveEnabled();

    private void UpdateLengthAndSaveEnabled()
    {
        var text = ValueBox.Text ?? string.Empty;
        LengthText.Text = $"{text.Length}/{_maxLength}";
        // For example, with original "hi" and box text " hi ", the trimmed texts match, so Save
        // stays disabled unless _allowUnchanged is true.
        var changed = !string.Equals(text.Trim(), _original, StringComparison.Ordinal);
        SaveButton.IsEnabled = !_saving && (changed || _allowUnchanged);
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (_saving)
            return;
        _saving = true;
        SaveButton.IsEnabled = false;
        SaveButton.Content = L10n.S("Settings_ProfileSaving");
        try
        {
            var value = ValueBox.Text?.Trim() ?? string.Empty;
            var ok = await _saveAsync(value);
            if (!ok)
            {
                new AlertWindow().ShowDialog(L10n.S("Settings_ProfileSaveFailed"), null);
                // Returning keeps the dialog open, and the finally block restores the button so
                // the user can retry.
                return;
            }

            SavedValue = value;
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            new AlertWindow().ShowDialog(ex.Message, null);
        }
        finally
        {
            // This also runs after Close on success, resetting state on the closed window.
            _saving = false;
            SaveButton.Content = L10n.S("Settings_ProfileSave");
            UpdateLengthAndSaveEnabled();
        }
    }
}
