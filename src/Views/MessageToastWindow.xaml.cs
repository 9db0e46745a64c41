using System;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace PigeonChat.Views;

/// <summary>
/// New-message popup placed by MessageToastHost at the bottom-right of the work area. It is a
/// plain topmost window shown without activation, so it never takes focus from what the user is
/// typing; a click on it opens the chat, and it closes by itself after a few seconds.
/// </summary>
public partial class MessageToastWindow : Window
{
    /// <summary>How long the toast stays up while the mouse is not over it.</summary>
    private static readonly TimeSpan AutoCloseAfter = TimeSpan.FromSeconds(5);

    private static readonly Duration FadeOut = new(TimeSpan.FromMilliseconds(180));

    private readonly DispatcherTimer _autoCloseTimer;

    /// <summary>Raised once when the user clicks the toast body (not the close button).</summary>
    public event EventHandler? ActivatedByUser;

    /// <summary>The conversation the toast shows; read by the host when the toast is clicked.</summary>
    public string SessionId { get; private set; } = string.Empty;

    /// <summary>True from the first BeginClose (or once closed); the host no longer places it then.</summary>
    public bool IsClosing { get; private set; }

    public MessageToastWindow()
    {
        InitializeComponent();
        _autoCloseTimer = new DispatcherTimer(DispatcherPriority.Normal, Dispatcher) { Interval = AutoCloseAfter };
        _autoCloseTimer.Tick += (_, _) => BeginClose(false);
    }

    /// <summary>The primary screen's work area (without the taskbar) in device-independent pixels.</summary>
    public static Rect GetDesktopWorkAreaDip() => SystemParameters.WorkArea;

    /// <summary>Fills the toast, shows it without activation and starts the auto-close countdown.</summary>
    public void ShowToast(string sessionId, string title, string body, ImageSource? avatar)
    {
        SessionId = sessionId;
        Title = title;
        TitleText.Text = title;
        BodyText.Text = body;
        // Without an avatar the first letter of the title stands in for it.
        AvatarBrush.ImageSource = avatar;
        AvatarImage.Visibility = avatar is null ? Visibility.Collapsed : Visibility.Visible;
        AvatarInitial.Text = string.IsNullOrWhiteSpace(title) ? string.Empty : StringInfo.GetNextTextElement(title.Trim());

        if (!IsVisible)
            Show();
        RestartAutoClose();
    }

    /// <summary>Moves the toast to (left, top) in DIPs, sliding there when animate is set.</summary>
    public void Relayout(double left, double top, bool animate)
    {
        if (!animate)
        {
            BeginAnimation(LeftProperty, null);
            BeginAnimation(TopProperty, null);
            Left = left;
            Top = top;
            return;
        }

        var duration = new Duration(TimeSpan.FromMilliseconds(160));
        BeginAnimation(LeftProperty, new DoubleAnimation(left, duration) { FillBehavior = FillBehavior.Stop });
        BeginAnimation(TopProperty, new DoubleAnimation(top, duration) { FillBehavior = FillBehavior.Stop });
        // FillBehavior.Stop drops the animated value at the end, so the base values hold the target.
        Left = left;
        Top = top;
    }

    /// <summary>
    /// Fades the toast out and closes it; only the first call counts. With activatedByUser the
    /// ActivatedByUser event is raised first, so the host can open the chat.
    /// </summary>
    public void BeginClose(bool activatedByUser)
    {
        if (IsClosing)
            return;

        IsClosing = true;
        _autoCloseTimer.Stop();
        if (activatedByUser)
            ActivatedByUser?.Invoke(this, EventArgs.Empty);

        if (!IsVisible)
        {
            Close();
            return;
        }

        var fade = new DoubleAnimation(0d, FadeOut);
        fade.Completed += (_, _) => Close();
        BeginAnimation(OpacityProperty, fade);
    }

    protected override void OnClosed(EventArgs e)
    {
        IsClosing = true;
        _autoCloseTimer.Stop();
        base.OnClosed(e);
    }

    private void RestartAutoClose()
    {
        _autoCloseTimer.Stop();
        _autoCloseTimer.Start();
    }

    // The countdown pauses while the mouse is over the toast, so it does not vanish while being read.
    private void Root_MouseEnter(object sender, MouseEventArgs e) => _autoCloseTimer.Stop();

    private void Root_MouseLeave(object sender, MouseEventArgs e)
    {
        if (!IsClosing)
            RestartAutoClose();
    }

    private void Root_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        BeginClose(true);
    }

    // The close button handles its own mouse-up, so closing here never counts as opening the chat.
    private void CloseButton_Click(object sender, RoutedEventArgs e) => BeginClose(false);
}
