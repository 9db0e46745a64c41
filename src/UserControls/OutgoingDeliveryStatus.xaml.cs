/*
 * Shows an outgoing message's delivery-status icon whose colour comes from IconBrush, copied into
 * Foreground whenever it changes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;

namespace PigeonChat.UserControls;

public partial class OutgoingDeliveryStatus : UserControl
{
    /// <summary>
    /// The default is white at alpha 0xCC, about 80% opaque; as a default value it does not trigger
    /// OnIconBrushChanged.
    /// </summary>
    public static readonly DependencyProperty IconBrushProperty =
        DependencyProperty.Register(
            nameof(IconBrush),
            typeof(Brush),
            typeof(OutgoingDeliveryStatus),
            new PropertyMetadata(
                new SolidColorBrush(Color.FromArgb(0xCC, 0xFF, 0xFF, 0xFF)),
                OnIconBrushChanged));

    public Brush IconBrush
    {
        get => (Brush)GetValue(IconBrushProperty);
        set => SetValue(IconBrushProperty, value);
    }

    public OutgoingDeliveryStatus()
    {
        InitializeComponent();
    }

    private static void OnIconBrushChanged(
        DependencyObject d,
        DependencyPropertyChangedEventArgs e)
    {
        // A null brush is ignored, leaving Foreground as it was.
        if (d is not OutgoingDeliveryStatus status || e.NewValue is not Brush brush)
        {
            return;
        }

        status.Foreground = brush;
    }
}
