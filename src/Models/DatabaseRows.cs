/*
 * Each model is flattened into rows: enums are kept as int and dates as text. A playlist's tracks
 * live in their own table, keyed by playlist and path, with OrderIndex giving their order.
 */
using SQLite;

namespace MegaPlayer.Models;

// The sqlite-net tables behind PlaylistService and TrackPositionService.

public class PlaylistRow
{
    [PrimaryKey]
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// The PlaylistType held as its int value.
    /// </summary>
    public int Type { get; set; }
    /// <summary>Round-trip ("O") text.</summary>
    public string CreatedAt { get; set; } = string.Empty;
}

public class PlaylistTrackRow
{
    /// <summary>"playlistId|filePath", so a file appears once per playlist.</summary>
    [PrimaryKey]
    public string Id { get; set; } = string.Empty;
    public string PlaylistId { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public int OrderIndex { get; set; }
}

public class ScanFolderRow
{
    [PrimaryKey, AutoIncrement]
    public int Id { get; set; }
    public string Path { get; set; } = string.Empty;
}

public class TrackPositionRow
{
    [PrimaryKey]
    public string FilePath { get; set; } = string.Empty;
    /// <summary>
    /// Milliseconds held as a long, so positions past int.MaxValue ms (about 24.8 days) still fit.
    /// </summary>
    public long PositionMs { get; set; }
    public string UpdatedAt { get; set; } = string.Empty;
}
