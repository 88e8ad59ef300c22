/*
 * Checks the data services, each test against its own new TestApp: playlist storage, per-file
 * positions, saved playback state and tag reading. The assertions compare file names rather than
 * full paths, so they hold wherever the app's home folder is. RowCount reads the PlaylistTrackRow
 * table directly, which tells stored rows apart from the tracks a loaded playlist shows.
 */
using MegaPlayer.Models;
using MegaPlayer.Services;

namespace MegaPlayer.Tests;

public class DataTests
{
    private static Track[] Tracks(params string[] paths) => paths.Select(p => new Track { FilePath = p }).ToArray();

    /// <summary>
    /// A missing playlist fails here with a NullReferenceException, because Tracks is read from the
    /// null result.
    /// </summary>
    private static async Task<List<string>> Paths(IPlaylistService service, string id) =>
        (await service.GetPlaylistAsync(id))!.Tracks.Select(t => Path.GetFileName(t.FilePath)).ToList();

    private static Task<int> RowCount(TestApp app, string id) =>
        app.Get<IDatabaseService>().Connection.Table<PlaylistTrackRow>().Where(r => r.PlaylistId == id).CountAsync();

    [Fact]
    public async Task AddTracks_GoAfterExistingOnesInOrder_AndAPathAddedTwiceKeepsOneRow()
    {
        using var app = new TestApp();
        var service = app.Get<IPlaylistService>();
        var playlist = await service.CreatePlaylistAsync("P", PlaylistType.Playlist, Tracks(app.Mp3("c.mp3")));

        await service.AddTracksAsync(playlist.Id, Tracks(app.Mp3("b.mp3"), app.Mp3("a.mp3")));
        Assert.Equal(new[] { "c.mp3", "b.mp3", "a.mp3" }, await Paths(service, playlist.Id));

        // Adds c.mp3 again by a path built from Home. The expected result moves it to the end
        // instead of adding a second row, so the count stays at 3.
        await service.AddTracksAsync(playlist.Id, Tracks(Path.Combine(app.Home, "c.mp3")));
        Assert.Equal(new[] { "b.mp3", "a.mp3", "c.mp3" }, await Paths(service, playlist.Id));
        Assert.Equal(3, await RowCount(app, playlist.Id));
    }

    [Fact]
    public async Task RemoveTrack_AndDeletePlaylist_TakeTheirRowsAway()
    {
        using var app = new TestApp();
        var service = app.Get<IPlaylistService>();
        var keep = await service.CreatePlaylistAsync("Keep", PlaylistType.Playlist, Tracks(app.Mp3("a.mp3")));
        var playlist = await service.CreatePlaylistAsync("P", PlaylistType.Audiobook, Tracks(app.Mp3("a.mp3"), app.Mp3("b.mp3")));

        await service.RemoveTrackAsync(playlist.Id, Path.Combine(app.Home, "a.mp3"));
        Assert.Equal(new[] { "b.mp3" }, await Paths(service, playlist.Id));

        await service.DeletePlaylistAsync(playlist.Id);
        Assert.Null(await service.GetPlaylistAsync(playlist.Id));
        Assert.Equal(0, await RowCount(app, playlist.Id));
        // Keep also holds a.mp3, so this shows that the removal and the delete touched only P's
        // rows.
        Assert.Equal(new[] { "a.mp3" }, await Paths(service, keep.Id));
    }

    [Fact]
    public async Task AFileGoneFromDisk_IsLeftOutOfTheLoadedPlaylist_WhileItsRowStays()
    {
        using var app = new TestApp();
        var service = app.Get<IPlaylistService>();
        var gone = app.Mp3("gone.mp3");
        var playlist = await service.CreatePlaylistAsync("P", PlaylistType.Playlist, Tracks(gone, app.Mp3("here.mp3")));

        File.Delete(gone);

        // The loaded playlist skips the file missing on disk, while its row stays, so two rows
        // remain for one shown track.
        Assert.Equal(new[] { "here.mp3" }, await Paths(service, playlist.Id));
        Assert.Equal(2, await RowCount(app, playlist.Id));
    }

    [Fact]
    public async Task PositionAndState_AreSavedAndReadBack()
    {
        using var app = new TestApp();
        var positions = app.Get<ITrackPositionService>();
        Assert.Equal(0, await positions.GetPositionAsync("/never/played.mp3"));
        await positions.SavePositionAsync("/a.mp3", 1000);
        // The second save for the same path replaces the first, so 61000 is read back.
        await positions.SavePositionAsync("/a.mp3", 61000);
        Assert.Equal(61000, await positions.GetPositionAsync("/a.mp3"));

        var states = app.Get<IStateService>();
        // 5,000,000,000 ms is past int.MaxValue (2,147,483,647), so this checks the position
        // survives as a long. It also checks that a null playlist id survives.
        await states.SaveStateAsync(new PlaybackState
        {
            CurrentPlaylistId = null, CurrentTrackIndex = 2, CurrentPositionMs = 5_000_000_000,
            Mode = PlaybackMode.SmartShuffle, DontInterruptEnabled = false
        });
        app.Restart();
        var state = await app.Get<IStateService>().LoadStateAsync();
        Assert.Null(state.CurrentPlaylistId);
        Assert.Equal(2, state.CurrentTrackIndex);
        Assert.Equal(5_000_000_000, state.CurrentPositionMs);
        // The position is expected in preferences as invariant text under current_position_ms,
        // read as a string with an empty default.
        Assert.Equal("5000000000", app.Get<IPreferencesStore>().Get("current_position_ms", ""));
        Assert.Equal(PlaybackMode.SmartShuffle, state.Mode);
        Assert.False(state.DontInterruptEnabled);
    }

    [Fact]
    public void ReadTrack_ReadsTheTags_AndGivesNullForAFileThatIsNotAnMp3()
    {
        using var app = new TestApp();
        var scanner = app.Get<IMediaScanService>();
        var path = app.Mp3("song.mp3", "Title", track: 7, seconds: 3, artist: "Artist", art: new byte[] { 9, 8, 7 }, album: "Album");

        var track = scanner.ReadTrack(path)!;

        Assert.Equal(("Title", "Artist", "Album", 7u), (track.Title, track.Artist, track.Album, track.TrackNumber));
        // Precision 1 rounds both values to one decimal place, so a duration of 3.04 s passes but
        // 3.06 s, rounding to 3.1, fails.
        Assert.Equal(3, track.Duration.TotalSeconds, 1);
        Assert.Equal(new byte[] { 9, 8, 7 }, track.AlbumArtBytes);
        // A text file with an .mp3 name: reading its tags fails, and ReadTrack's catch turns the
        // failure into null.
        var text = Path.Combine(app.Home, "notes.mp3");
        File.WriteAllText(text, "not audio");
        Assert.Null(scanner.ReadTrack(text));
    }
}
