/*
 * Maps a flag to a bell icon: only true gives the struck-out bell, while false, null or any other
 * value gives the plain bell.
 */
using System.Globalization;

namespace MegaPlayer.Converters;

public class DontInterruptIconConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is true ? "🔕" : "🔔";

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
