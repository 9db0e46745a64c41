/*
 * Maps a bound value to Visible or Collapsed. Only a boxed true counts as true, and an "Invert"
 * parameter in any letter case flips the result. Converting back throws.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace PigeonChat.Converters;

public sealed class BoolToVisibilityConverter : IValueConverter
{
    public static readonly BoolToVisibilityConverter Instance = new();
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Null and non-bool values become false, so they collapse unless inverted.
        var flag = value is bool b && b;
        var param = parameter as string;
        if (param != null && string.Equals(param, "Invert", StringComparison.OrdinalIgnoreCase))
        {
            flag = !flag;
        }

        return flag ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
