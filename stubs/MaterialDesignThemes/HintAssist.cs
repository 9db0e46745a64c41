// Stand-in for the MaterialDesignThemes package (not served here): the Hint attached property, shown by the outlined text box style.
using System.Windows;

namespace MaterialDesignThemes.Wpf;

public static class HintAssist
{
    public static readonly DependencyProperty HintProperty =
        DependencyProperty.RegisterAttached(
            "Hint",
            typeof(object),
            typeof(HintAssist),
            new PropertyMetadata(null));

    public static void SetHint(DependencyObject element, object? value) => element.SetValue(HintProperty, value);
}
