// Stand-in for the HandyControl package (not served here): Growl shows a short notice in a small window that closes by itself.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace HandyControl.Controls;

public static class Growl
{
    private static readonly TimeSpan ShowFor = TimeSpan.FromSeconds(3);

    /// <summary>The token names a notice panel in the original; here every notice gets its own window.</summary>
    public static void Success(string message, string token = "") =>
        Show(message, Color.FromRgb(0x07, 0xC1, 0x60));

    public static void Warning(string message, string token = "") =>
        Show(message, Color.FromRgb(0xE6, 0xA2, 0x3C));

    private static void Show(string message, Color accent)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null)
            return;

        // Callers may be on a worker thread; the window is always made on the UI thread.
        if (!dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(() => Show(message, accent));
            return;
        }

        var window = new Window
        {
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            ShowInTaskbar = false,
            ShowActivated = false,
            Topmost = true,
            SizeToContent = SizeToContent.WidthAndHeight,
            Content = new Border
            {
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(accent),
                BorderThickness = new Thickness(4, 1, 1, 1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(14, 10, 14, 10),
                MaxWidth = 320,
                Child = new TextBlock
                {
                    Text = message,
                    Foreground = Brushes.Black,
                    TextWrapping = TextWrapping.Wrap,
                },
            },
        };

        // Top right of the work area, like a toast.
        window.Loaded += (_, _) =>
        {
            var area = SystemParameters.WorkArea;
            window.Left = area.Right - window.ActualWidth - 16;
            window.Top = area.Top + 16;
        };
        var timer = new DispatcherTimer { Interval = ShowFor };
        timer.Tick += (_, _) => window.Close();
        // Closing by click or by the app stops the timer, so Close runs once.
        window.Closed += (_, _) => timer.Stop();
        window.MouseLeftButtonUp += (_, _) => window.Close();

        window.Show();
        timer.Start();
    }
}
