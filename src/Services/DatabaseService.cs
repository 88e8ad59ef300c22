namespace MegaPlayer.Services;

using MegaPlayer.Models;
using SQLite;

public interface IDatabaseService
{
    SQLiteAsyncConnection Connection { get; }
    Task InitializeAsync();
}

public class DatabaseService : IDatabaseService
{
    public SQLiteAsyncConnection Connection { get; }

    public DatabaseService()
    {
        // Create, because on Linux the folder may not exist yet and GetFolderPath would then
        // return an empty path.
        var folder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolderOption.Create);
        Connection = new SQLiteAsyncConnection(Path.Combine(folder, "megaplayer.db3"));
    }

    public async Task InitializeAsync()
    {
        await Connection.CreateTableAsync<PlaylistRow>();
        await Connection.CreateTableAsync<PlaylistTrackRow>();
        await Connection.CreateTableAsync<ScanFolderRow>();
        await Connection.CreateTableAsync<TrackPositionRow>();
    }
}
