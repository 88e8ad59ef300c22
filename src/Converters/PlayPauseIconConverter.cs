using System.Globalization;
using MegaPlayer.Models;

namespace MegaPlayer.Converters;

/// <summary>Shows what the button does next: pause while playing, else play.</summary>
public class PlayPauseIconConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is PlayerState.Playing ? "⏸" : "▶";

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
