/*
 * Gives true for any non-null value, so a binding can tell whether its source is set. It works one
 * way only.
 */
using System.Globalization;

namespace MegaPlayer.Converters;

public class NotNullConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is not null;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
