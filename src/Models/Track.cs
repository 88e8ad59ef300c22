namespace MegaPlayer.Models;

/// <summary>
/// One MP3 file with the tags MediaScanService read from it.
/// </summary>
public class Track
{
    public string FilePath { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Artist { get; set; } = string.Empty;
    public string Album { get; set; } = string.Empty;
    /// <summary>TagLib's type; 0 means untagged.</summary>
    public uint TrackNumber { get; set; }
    public TimeSpan Duration { get; set; }
    public byte[]? AlbumArtBytes { get; set; }

    /// <summary>
    /// Plain property: PlaylistDetailViewModel rebuilds its collection after setting it.
    /// </summary>
    public bool IsCurrentlyPlaying { get; set; }

    /// <summary>An untagged file shows its file name without the extension.</summary>
    public string DisplayTitle => string.IsNullOrWhiteSpace(Title)
        ? Path.GetFileNameWithoutExtension(FilePath)
        : Title;

    public string DisplayDuration => Duration.TotalHours >= 1
        ? Duration.ToString(@"h\:mm\:ss")
        : Duration.ToString(@"m\:ss");
}
