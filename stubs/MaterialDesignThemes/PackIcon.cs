// Stand-in for the MaterialDesignThemes package (not served here): an icon control that keeps its Kind but draws no icon art.
using System.Windows;
using System.Windows.Controls;

namespace MaterialDesignThemes.Wpf;

/// <summary>
/// Takes part in layout like any control (size, margin, alignment, visibility, foreground) and
/// remembers which icon it stands for; it has no template, so nothing is drawn.
/// </summary>
public class PackIcon : Control
{
    public static readonly DependencyProperty KindProperty =
        DependencyProperty.Register(
            nameof(Kind),
            typeof(PackIconKind),
            typeof(PackIcon),
            new PropertyMetadata(default(PackIconKind)));

    public PackIconKind Kind
    {
        get => (PackIconKind)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }
}
