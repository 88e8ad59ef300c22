/*
 * Manages scan folders and playlists stored in the app database, turning stored rows into Playlist
 * and Track objects and writing changes back. Each playlist entry is stored as its own row keyed
 * by the playlist id and the track's file path joined with "|". AddTracksAsync, RemoveTrackAsync
 * and ReorderTracksAsync all build that same key to find an entry. Order within a playlist comes
 * from an integer OrderIndex, and HydrateAsync rebuilds a playlist by reading entries in that
 * order and loading track metadata through the scan service.
 */
namespace MegaPlayer.Services;

using MegaPlayer.Models;
using System.Collections.Generic;
using System.Linq;

public class PlaylistService : IPlaylistService
{
    private readonly IDatabaseService _db;
    private readonly IMediaScanService _scanner;

    public PlaylistService(IDatabaseService db, IMediaScanService scanner)
    {
        _db = db;
        _scanner = scanner;
    }

    public async Task<IReadOnlyList<ScanFolder>> GetScanFoldersAsync()
    {
        var rows = await _db.Connection.Table<ScanFolderRow>().ToListAsync();
        return rows.Select(r => new ScanFolder { Id = r.Id, Path = r.Path }).ToList();
    }

    public async Task AddScanFolderAsync(string path)
    {
        // Matching is an exact string comparison, so two spellings of the same folder (different
        // case or a trailing separator) are stored as separate rows.
        var existing = await _db.Connection.Table<ScanFolderRow>()
            .Where(r => r.Path == path).FirstOrDefaultAsync();
        if (existing is null)
            await _db.Connection.InsertAsync(new ScanFolderRow { Path = path });
    }

    public async Task RemoveScanFolderAsync(int id)
    {
        await _db.Connection.DeleteAsync<ScanFolderRow>(id);
    }

    public async Task<IReadOnlyList<Playlist>> GetAllPlaylistsAsync()
    {
        var rows = await _db.Connection.Table<PlaylistRow>().ToListAsync();
        var playlists = new List<Playlist>();
        foreach (var row in rows)
        {
            // Exceptions from HydrateAsync, such as an unparseable CreatedAt, are caught per row,
            // so one bad playlist does not stop the rest from loading.
            try { playlists.Add(await HydrateAsync(row)); }
            catch (Exception)
            {
                // Fall back to an empty-tracks playlist rather than dropping
                // the row entirely if hydration fails partway through.
                playlists.Add(new Playlist
                {
                    Id = row.Id, Name = row.Name, Type = (PlaylistType)row.Type,
                    CreatedAt = DateTime.TryParse(row.CreatedAt, out var d) ? d : DateTime.UtcNow
                });
            }
        }
        return playlists;
    }

    public async Task<Playlist?> GetPlaylistAsync(string id)
    {
        var row = await _db.Connection.Table<PlaylistRow>()
            .Where(r => r.Id == id).FirstOrDefaultAsync();
        // Unlike GetAllPlaylistsAsync, exceptions thrown by HydrateAsync are not caught here and
        // reach the caller.
        return row is null ? null : await HydrateAsync(row);
    }

    public async Task<Playlist> CreatePlaylistAsync(string name, PlaylistType type, IEnumerable<Track> tracks)
    {
        // Id and CreatedAt are not set here and come from the new Playlist instance's own
        // defaults.
        var playlist = new Playlist { Name = name, Type = type };
        await _db.Connection.InsertAsync(new PlaylistRow
        {
            Id = playlist.Id, Name = playlist.Name,
            Type = (int)playlist.Type, CreatedAt = playlist.CreatedAt.ToString("O")
        });
        await AddTracksAsync(playlist.Id, tracks);
        playlist.Tracks.AddRange(tracks);
        return playlist;
    }

    public async Task RenamePlaylistAsync(string id, string newName)
    {
        var row = await _db.Connection.Table<PlaylistRow>()
            .Where(r => r.Id == id).FirstOrDefaultAsync();
        if (row is null) return;
        row.Name = newName;
        await _db.Connection.UpdateAsync(row);
    }

    public async Task DeletePlaylistAsync(string id)
    {
        // Entry rows are removed before the playlist row, so if the second delete fails no entries
        // are left pointing at a playlist that no longer exists.
        await _db.Connection.Table<PlaylistTrackRow>().Where(r => r.PlaylistId == id).DeleteAsync();
        await _db.Connection.Table<PlaylistRow>().Where(r => r.Id == id).DeleteAsync();
    }

    public async Task AddTracksAsync(string playlistId, IEnumerable<Track> tracks)
    {
        var existing = await _db.Connection.Table<PlaylistTrackRow>()
            .Where(r => r.PlaylistId == playlistId).OrderByDescending(r => r.OrderIndex).FirstOrDefaultAsync();
        // New tracks continue after the highest existing index, for example, with entries at 0, 1
        // and 2 the first new track gets 3, and an empty playlist starts at 0.
        int nextIndex = existing is null ? 0 : existing.OrderIndex + 1;

        foreach (var track in tracks)
        {
            await _db.Connection.InsertOrReplaceAsync(new PlaylistTrackRow
            {
                Id = $"{playlistId}|{track.FilePath}",
                PlaylistId = playlistId,
                FilePath = track.FilePath,
                OrderIndex = nextIndex++
            });
        }
    }

    public async Task RemoveTrackAsync(string playlistId, string trackFilePath)
    {
        var rowId = $"{playlistId}|{trackFilePath}";
        await _db.Connection.Table<PlaylistTrackRow>().Where(r => r.Id == rowId).DeleteAsync();
    }

    public async Task ReorderTracksAsync(string playlistId, IReadOnlyList<string> orderedFilePaths)
    {
        // Each path's position in the list becomes its OrderIndex, so ["b.mp3", "a.mp3"] gives b 0
        // and a 1. Paths with no matching entry are skipped, and entries not in the list keep
        // their old index.
        for (int i = 0; i < orderedFilePaths.Count; i++)
        {
            var rowId = $"{playlistId}|{orderedFilePaths[i]}";
            var row = await _db.Connection.Table<PlaylistTrackRow>().Where(r => r.Id == rowId).FirstOrDefaultAsync();
            if (row is not null) { row.OrderIndex = i; await _db.Connection.UpdateAsync(row); }
        }
    }

    private async Task<Playlist> HydrateAsync(PlaylistRow row)
    {
        var trackRows = await _db.Connection.Table<PlaylistTrackRow>()
            .Where(r => r.PlaylistId == row.Id).OrderBy(r => r.OrderIndex).ToListAsync();

        var tracks = new List<Track>();
        foreach (var tr in trackRows)
        {
            if (!File.Exists(tr.FilePath)) continue; // silently drop missing files
            // When the scanner returns null, the track still appears with only its file path
            // filled in.
            var track = _scanner.ReadTrack(tr.FilePath) ?? new Track { FilePath = tr.FilePath };
            tracks.Add(track);
        }

        return new Playlist
        {
            Id = row.Id, Name = row.Name, Type = (PlaylistType)row.Type,
            CreatedAt = DateTime.Parse(row.CreatedAt), Tracks = tracks
        };
    }
}
