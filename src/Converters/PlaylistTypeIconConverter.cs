/*
 * Picks an icon from a playlist type: only Audiobook gives the book, and Playlist or any other
 * value, null included, gives the note.
 */
using System.Globalization;
using MegaPlayer.Models;

namespace MegaPlayer.Converters;

public class PlaylistTypeIconConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is PlaylistType.Audiobook ? "📖" : "🎵";

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
