/*
 * Checks that a session is saved when the app stops and restored when it starts. The first test
 * saves through Host.Stop and Shutdown, then reads IStateService and ITrackPositionService. The
 * second saves a state, restarts, and expects the resumed playback and Now Playing page to match
 * it.
 */
using MegaPlayer.Models;
using MegaPlayer.Services;
using MegaPlayer.ViewModels;
using MegaPlayer.Views;

namespace MegaPlayer.Tests;

public class SessionTests
{
    [Fact]
    public async Task Sleep_SavesTheStateAndTheTrackPosition()
    {
        using var app = new TestApp();
        var second = app.Mp3("b.mp3", "B", seconds: 4);
        var playlist = await app.Get<IPlaylistService>().CreatePlaylistAsync("Two", PlaylistType.Playlist,
            new[] { new Track { FilePath = app.Mp3("a.mp3", "A") }, new Track { FilePath = second } });
        var playback = app.Get<PlaybackService>();
        playback.SetMode(PlaybackMode.SmartShuffle);
        // The load starts at queue index 1 at 2000 ms, so the saved position lands between 2000
        // and 3000 ms once playback has run a little.
        await playback.LoadPlaylistAsync(playlist, 1, 2000);
        playback.DontInterruptEnabled = false;

        app.Host.Stop();

        var state = await app.Get<IStateService>().LoadStateAsync();
        Assert.Equal(playlist.Id, state.CurrentPlaylistId);
        Assert.Equal(1, state.CurrentTrackIndex);
        Assert.InRange(state.CurrentPositionMs, 2000, 3000);
        Assert.Equal(PlaybackMode.SmartShuffle, state.Mode);
        Assert.False(state.DontInterruptEnabled);
        var positions = app.Get<ITrackPositionService>();
        // The track's own position is saved too. It is polled for, since the shown code does not
        // await that save.
        await TestApp.Until(() => positions.GetPositionAsync(second).Result >= 2000);

        // Shutdown saves the state again, keeping a position in the same range.
        playback.Shutdown();
        Assert.InRange((await app.Get<IStateService>().LoadStateAsync()).CurrentPositionMs, 2000, 3000);
    }

    [Fact]
    public async Task Restore_LoadsTheSavedTrackAtItsClampedPosition_AndShowsNowPlaying()
    {
        using var app = new TestApp();
        // B is listed first but is chapter 2, so saved index 1 resolves through the audiobook
        // order to "Chapter 2". Its 60000 ms clamps to 3000 − 1500 = 1500.
        var playlist = await app.Get<IPlaylistService>().CreatePlaylistAsync("Book", PlaylistType.Audiobook,
            new[] { new Track { FilePath = app.Mp3("2.mp3", "Chapter 2", track: 2, seconds: 3) },
                    new Track { FilePath = app.Mp3("1.mp3", "Chapter 1", track: 1) } });
        await app.Get<IStateService>().SaveStateAsync(new PlaybackState
        {
            CurrentPlaylistId = playlist.Id, CurrentTrackIndex = 1, CurrentPositionMs = 60000,
            Mode = PlaybackMode.SmartShuffle, DontInterruptEnabled = false
        });
        app.Restart();
        await TestApp.Until(() => app.Page is NowPlayingPage);
        var playback = app.Get<PlaybackService>();

        Assert.Equal("Chapter 2", playback.CurrentTrack!.Title);
        Assert.InRange(playback.PositionMs, 1500, 2500);
        Assert.False(playback.DontInterruptEnabled);
        var page = Assert.IsType<NowPlayingPage>(app.Page);
        Assert.Equal("Chapter 2", ((NowPlayingViewModel)page.BindingContext).CurrentTrack?.Title);
        // The restored mode is handed to playback, because stopping saves SmartShuffle again.
        app.Host.Stop();
        Assert.Equal(PlaybackMode.SmartShuffle, (await app.Get<IStateService>().LoadStateAsync()).Mode);
    }
}
