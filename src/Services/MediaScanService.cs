namespace MegaPlayer.Services;

using MegaPlayer.Models;

public interface IMediaScanService
{
    Track? ReadTrack(string path);
}

public class MediaScanService : IMediaScanService
{
    /// <summary>
    /// Null when the file can't be read; callers then fall back to a Track holding only the path.
    /// </summary>
    public Track? ReadTrack(string path)
    {
        try
        {
            using var file = TagLib.File.Create(path);
            var tag = file.Tag;
            return new Track
            {
                FilePath = path,
                Title = tag.Title ?? string.Empty,
                Artist = tag.FirstPerformer ?? string.Empty,
                Album = tag.Album ?? string.Empty,
                TrackNumber = tag.Track,
                Duration = file.Properties?.Duration ?? TimeSpan.Zero,
                AlbumArtBytes = tag.Pictures.FirstOrDefault()?.Data.Data
            };
        }
        catch (Exception)
        {
            return null;
        }
    }
}
