/*
 * True only for a string with at least one character. Null, empty and non-string values give
 * false, and whitespace counts as text.
 */
using System.Globalization;

namespace MegaPlayer.Converters;

public class StringNotEmptyConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => !string.IsNullOrEmpty(value as string);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
