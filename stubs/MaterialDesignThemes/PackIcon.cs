// Stand-in for the MaterialDesignThemes package (not served here): an icon control that draws each Kind as a plain text symbol, not the package's icon art.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf;

/// <summary>
/// Takes part in layout like any control (size, margin, alignment, visibility) and draws the
/// symbol that stands for its Kind in its Foreground, fitted into its size (16 × 16 unless set).
/// </summary>
public class PackIcon : Control
{
    public static readonly DependencyProperty KindProperty =
        DependencyProperty.Register(
            nameof(Kind),
            typeof(PackIconKind),
            typeof(PackIcon),
            new FrameworkPropertyMetadata(default(PackIconKind), FrameworkPropertyMetadataOptions.AffectsRender));

    private static readonly Typeface SymbolTypeface = new("Segoe UI Symbol");

    static PackIcon()
    {
        WidthProperty.OverrideMetadata(typeof(PackIcon), new FrameworkPropertyMetadata(16.0));
        HeightProperty.OverrideMetadata(typeof(PackIcon), new FrameworkPropertyMetadata(16.0));
    }

    public PackIconKind Kind
    {
        get => (PackIconKind)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.Property == ForegroundProperty)
            InvalidateVisual();
    }

    /// <summary>
    /// Draws the symbol's outline scaled to fill about four fifths of the box and centred in it,
    /// so every symbol looks alike in size whatever the font's metrics.
    /// </summary>
    protected override void OnRender(DrawingContext drawingContext)
    {
        var box = Math.Min(ActualWidth, ActualHeight) * 0.8;
        if (box <= 0 || Foreground is null)
            return;

        var text = new FormattedText(Symbol(Kind), CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            SymbolTypeface, 100, Foreground, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        var geometry = text.BuildGeometry(new Point(0, 0));
        var bounds = geometry.Bounds;
        if (bounds.IsEmpty || bounds.Width <= 0 || bounds.Height <= 0)
            return;

        var scale = Math.Min(box / bounds.Width, box / bounds.Height);
        drawingContext.PushTransform(new TranslateTransform(
            (ActualWidth - bounds.Width * scale) / 2 - bounds.X * scale,
            (ActualHeight - bounds.Height * scale) / 2 - bounds.Y * scale));
        drawingContext.PushTransform(new ScaleTransform(scale, scale));
        drawingContext.DrawGeometry(Foreground, null, geometry);
        drawingContext.Pop();
        drawingContext.Pop();
    }

    private static string Symbol(PackIconKind kind) => kind switch
    {
        PackIconKind.AlertCircleOutline => "⚠",
        PackIconKind.ArrowLeft => "←",
        PackIconKind.Check => "✓",
        PackIconKind.CheckAll => "✓✓",
        PackIconKind.ChevronRight => "›",
        PackIconKind.ClockOutline => "◷",
        PackIconKind.Close => "✕",
        PackIconKind.DotsHorizontal => "•••",
        PackIconKind.Download => "↓",
        PackIconKind.GenderFemale => "♀",
        PackIconKind.GenderMale => "♂",
        PackIconKind.MessageTextOutline => "✉",
        PackIconKind.Minus => "−",
        PackIconKind.PauseCircle => "❚❚",
        PackIconKind.PhoneOutline => "☎",
        PackIconKind.Play or PackIconKind.PlayCircle => "▶",
        PackIconKind.PlayCircleOutline => "▷",
        PackIconKind.Plus => "+",
        PackIconKind.Upload => "↑",
        PackIconKind.VideoOutline => "■◀",
        _ => "?",
    };
}
