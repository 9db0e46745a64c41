/*
 * Modal message dialog with localized title and buttons; type 1 adds a Cancel button, and Confirm
 * raises ConfirmationButtonClicked before closing. ShowDialog(string, string?) fills the text,
 * sizes the window to the panel plus shadow, centres it over a visible owner or the screen, then
 * opens it modally. ShowLocalized and ShowConfirm build the message from a resource key and format
 * arguments.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using PigeonChat.Localization;

namespace PigeonChat.Views;

/// <summary>
/// AlertWindow.xaml 的交互逻辑
/// </summary>
public partial class AlertWindow : BaseWindow
{
    private const double DialogWidth = 440;
    private const double DialogHeight = 280;
    private const double ShadowMargin = 16;

    /// <summary>
    /// Starts with an empty handler so Confirm can invoke it without a null check.
    /// </summary>
    public event EventHandler ConfirmationButtonClicked = (_, _) => { };

    public AlertWindow(int type = 0)
    {
        InitializeComponent();
        ApplyLocalizedChrome();

        if (type == 1)
            CancelButton.Visibility = Visibility.Visible;
    }

    /// <summary>Where the dialog opens; PrepareOwnerOverlay always centres it.</summary>
    public enum AnchorPosition { Center }

    /// <summary>The buttons shown; each value is the matching type of AlertWindow(int).</summary>
    public enum DialogButtons { OK = 0 }

    public AlertWindow(AnchorPosition anchor) : this(0) { }

    public AlertWindow(DialogButtons buttons) : this((int)buttons) { }

    private void ApplyLocalizedChrome()
    {
        // A trailing ASCII or full-width colon is stripped so the label text can serve as a title.
        Title = L10n.S("Alert_Title").TrimEnd(':', '：');
        Head.Text = L10n.S("Alert_Title").TrimEnd(':', '：');
        OkButton.Content = L10n.S("Alert_Ok");
        CancelButton.Content = L10n.S("Alert_Cancel");
    }

    public static void ShowLocalized(string resourceKey, params object[] args)
    {
        var w = new AlertWindow(0);
        w.ShowDialog(L10n.F(resourceKey, args));
    }

    public static void ShowConfirm(string resourceKey, EventHandler onConfirmed, params object[] args)
    {
        var w = new AlertWindow(1);
        w.ConfirmationButtonClicked += onConfirmed;
        w.ShowDialog(L10n.F(resourceKey, args));
    }

    private void Confirm(object sender, RoutedEventArgs e)
    {
        ConfirmationButtonClicked(this, EventArgs.Empty);
        Close();
    }

    private void Cancel(object sender, RoutedEventArgs e)
    {
        Close();
    }

    public void ShowDialog(string message, string? title = null)
    {
        Head.Text = title ?? L10n.S("Alert_Title").TrimEnd(':', '：');
        Message.Text = message;
        Message.ToolTip = message;

        PrepareOwnerOverlay();
        ShowDialog();
    }

    /// <summary>
    /// 在可见的所属窗口上居中显示；没有可见窗口时在屏幕居中。
    /// </summary>
    private void PrepareOwnerOverlay()
    {
        // 目标可视（窗口背板 440×280 + 外阴影 16×2）
        Width = DialogWidth + ShadowMargin * 2;
        // With the constants this gives 472 by 312.
        Height = DialogHeight + ShadowMargin * 2;

        var owner = ResolveOwnerWindow();
        if (owner == null)
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            return;
        }

        Owner = owner;
        WindowStartupLocation = WindowStartupLocation.Manual;

        // Forces layout so ActualWidth and ActualHeight are current; while they are still 0 the
        // declared Width and Height are used.
        owner.UpdateLayout();

        var ownerWidth = owner.ActualWidth > 0 ? owner.ActualWidth : owner.Width;
        var ownerHeight = owner.ActualHeight > 0 ? owner.ActualHeight : owner.Height;
        // Example: owner at Left 100 and 1000 wide gives 100 + (1000 - 472) / 2 = 364; an owner
        // narrower than 472 puts the dialog left of its edge.
        Left = owner.Left + (ownerWidth - Width) / 2;
        Top = owner.Top + (ownerHeight - Height) / 2;
    }

    private static Window? ResolveOwnerWindow()
    {
        var app = Application.Current;
        if (app == null)
            return null;

        var main = app.MainWindow;
        if (main != null && main.IsVisible)
            return main;

        // Without a visible main window, active windows sort first among visible ones; no match
        // returns null and the dialog centres on screen.
        return app.Windows.OfType<Window>()
            .Where(w => w.IsVisible)
            .OrderByDescending(w => w.IsActive)
            .FirstOrDefault();
    }

    private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // 回车关闭
        if (e.Key == Key.Enter)
        {
            // Enter closes without raising ConfirmationButtonClicked, even in confirm mode.
            Close();
            e.Handled = true;
        }
    }
}
