/*
 * Turns a message time string into a short display form for one-way bindings. Blank or non-string
 * input gives an empty string, and text that parses under the culture is reformatted as "HH:mm".
 * ConvertBack always throws.
 */
using System.Globalization;
using System.Windows.Data;

namespace PigeonChat.Converters;

public sealed class MessageTimeShortConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not string text || string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        if (DateTime.TryParse(text, culture, DateTimeStyles.None, out var dt))
        {
            return dt.ToString("HH:mm", culture);
        }

        // If parsing fails, the text after the last space is returned, so "x y" gives "y". A
        // trailing space or no space returns the text unchanged.
        var lastSpace = text.LastIndexOf(' ');
        if (lastSpace >= 0 && lastSpace < text.Length - 1)
        {
            return text[(lastSpace + 1)..];
        }

        return text;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
