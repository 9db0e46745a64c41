// Stand-in for the Emoji.Wpf package (not served here): a plain WPF TextBlock whose emoji are drawn by the system font.
using System.Windows;

namespace Emoji.Wpf;

/// <summary>
/// Text, inlines and layout are those of the WPF TextBlock; ColorBlend is kept as a value only,
/// since no emoji art of its own is drawn that could be blended with Foreground.
/// </summary>
public class TextBlock : System.Windows.Controls.TextBlock
{
    public static readonly DependencyProperty ColorBlendProperty =
        DependencyProperty.Register(
            nameof(ColorBlend),
            typeof(bool),
            typeof(TextBlock),
            new PropertyMetadata(false));

    public bool ColorBlend
    {
        get => (bool)GetValue(ColorBlendProperty);
        set => SetValue(ColorBlendProperty, value);
    }
}
