/*
 * Remembers a playback position for each file path in the database, so a track can resume where it
 * stopped. Saving overwrites that file's stored position, reading a file with nothing stored
 * returns 0, and clearing deletes the stored row.
 */
namespace MegaPlayer.Services;

using MegaPlayer.Models;

public class TrackPositionService : ITrackPositionService
{
    private readonly IDatabaseService _db;
    public TrackPositionService(IDatabaseService db) => _db = db;

    public async Task SavePositionAsync(string filePath, long positionMs)
    {
        // Each save replaces the file's earlier row and stamps it with the current UTC time in
        // round-trip format.
        await _db.Connection.InsertOrReplaceAsync(new TrackPositionRow
        {
            FilePath = filePath,
            PositionMs = positionMs,
            UpdatedAt = DateTime.UtcNow.ToString("O")
        });
    }

    public async Task<long> GetPositionAsync(string filePath)
    {
        var row = await _db.Connection.Table<TrackPositionRow>()
            .Where(r => r.FilePath == filePath).FirstOrDefaultAsync();
        return row?.PositionMs ?? 0L;
    }

    public async Task ClearPositionAsync(string filePath)
    {
        await _db.Connection.Table<TrackPositionRow>().Where(r => r.FilePath == filePath).DeleteAsync();
    }
}
