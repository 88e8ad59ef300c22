using System.Globalization;

namespace MegaPlayer.Converters;

/// <summary>
/// Takes a theme's colour and the saved one, so SettingsPage can mark the chosen theme.
/// </summary>
public class IsSelectedThemeConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object? parameter, CultureInfo culture)
        => values[0] is string hex && string.Equals(hex, values[1] as string, StringComparison.OrdinalIgnoreCase);

    public object[] ConvertBack(object value, Type[] targetTypes, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
