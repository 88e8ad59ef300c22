/*
 * Playlist storage keyed by string id. Create returns the stored playlist, tracks are added or
 * removed by file path, and GetPlaylistAsync gives null for an unknown id.
 */
namespace MegaPlayer.Services;

using MegaPlayer.Models;

public interface IPlaylistService
{
    Task<IReadOnlyList<Playlist>> GetAllPlaylistsAsync();
    Task<Playlist?> GetPlaylistAsync(string id);
    Task<Playlist> CreatePlaylistAsync(string name, PlaylistType type, IEnumerable<Track> tracks);
    Task RenamePlaylistAsync(string id, string newName);
    Task DeletePlaylistAsync(string id);
    Task AddTracksAsync(string playlistId, IEnumerable<Track> tracks);
    Task RemoveTrackAsync(string playlistId, string trackFilePath);
}
