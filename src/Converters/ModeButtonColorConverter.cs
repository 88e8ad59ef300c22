using System.Globalization;
using MegaPlayer.Models;

namespace MegaPlayer.Converters;

/// <summary>
/// The accent colour for the button of the selected mode; the parameter is that button's mode as
/// 0 or 1.
/// </summary>
public class ModeButtonColorConverter : IValueConverter
{
    protected virtual Color UnselectedColor => Color.FromArgb("#1A1A2E");

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        bool selected = value is PlaybackMode mode
            && int.TryParse(parameter?.ToString(), out int buttonMode)
            && (int)mode == buttonMode;
        return selected && Application.Current?.Resources.TryGetValue("AccentColor", out var accent) == true
            ? accent
            : UnselectedColor;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
