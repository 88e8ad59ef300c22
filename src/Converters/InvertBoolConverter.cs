/*
 * Negates a flag both ways. True gives false; false, null or any non-bool gives true, so a two-way
 * binding round-trips.
 */
using System.Globalization;

namespace MegaPlayer.Converters;

public class InvertBoolConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is not true;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is not true;
}
