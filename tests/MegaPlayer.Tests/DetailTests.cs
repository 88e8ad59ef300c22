/*
 * Runs the playlist detail page end to end inside a TestApp. Each test makes a playlist through
 * IPlaylistService with Create, then reaches it with Open, which needs the Id that Create returns.
 * The tests act through view-model commands or through controls found in the page's visual tree,
 * and check both what is shown and what is stored. PlaylistPaths reads the stored playlist back
 * instead of the view model, so the folder browser's writes can be seen while the browser page is
 * still open.
 */
using MegaPlayer.Controls;
using MegaPlayer.Models;
using MegaPlayer.Services;
using MegaPlayer.ViewModels;
using MegaPlayer.Views;

namespace MegaPlayer.Tests;

public class DetailTests
{
    /// <summary>Opens the playlist's detail page as the library does.</summary>
    private static async Task<PlaylistDetailViewModel> Open(TestApp app, Playlist playlist)
    {
        // The Id is escaped because it travels as a query value in the route.
        await Shell.Current.GoToAsync($"playlistdetail?id={Uri.EscapeDataString(playlist.Id)}");
        // Navigation has already replaced the current page, so the detail page's binding context
        // is the view model under test.
        var vm = (PlaylistDetailViewModel)Assert.IsType<PlaylistDetailPage>(app.Page).BindingContext;
        // The view model loads the playlist after navigation returns, so the helper polls until
        // the right Id arrives instead of returning a half-loaded view model.
        await TestApp.Until(() => vm.Playlist?.Id == playlist.Id);
        return vm;
    }

    /// <summary>
    /// Only the file paths are passed in; the titles and track numbers the tests check later come
    /// from the files that app.Mp3 writes.
    /// </summary>
    private static Task<Playlist> Create(TestApp app, PlaylistType type, params string[] paths) =>
        app.Get<IPlaylistService>().CreatePlaylistAsync("List", type, paths.Select(p => new Track { FilePath = p }));

    [Fact]
    public async Task Tracks_ListsAnAudiobookByTrackNumber_UntaggedLast_AndMarksThePlayingOne()
    {
        using var app = new TestApp();
        // The files are passed in the order untagged, 2, 1, so a correct listing can only come
        // from sorting, not from insertion order.
        var playlist = await Create(app, PlaylistType.Audiobook,
            app.Mp3("x.mp3", "Untagged"), app.Mp3("b.mp3", "Two", track: 2), app.Mp3("a.mp3", "One", track: 1));
        var vm = await Open(app, playlist);

        Assert.Equal(new[] { "One", "Two", "Untagged" }, vm.Tracks.Select(t => t.Title));
        Assert.Contains(app.Page!.GetVisualTreeDescendants().OfType<Label>(), l => l.Text == "3 tracks");

        // Queue index 1 is "Two" because the audiobook queue follows the same order as the
        // listing, so only the middle row is expected to be marked.
        await app.Get<IPlaybackService>().LoadPlaylistAsync(playlist, 1);
        Assert.Equal(new[] { false, true, false }, vm.Tracks.Select(t => t.IsCurrentlyPlaying));
    }

    [Fact]
    public async Task AddTracks_BrowsesFromMusic_TicksAddAndRemove_AndDoneShowsThePlaylist()
    {
        using var app = new TestApp();
        // Music holds one loose file and an Album folder with two files and an empty subfolder, so
        // the browser has files at two depths and one folder with nothing in it.
        var loose = app.Mp3("Music/loose.mp3", "Loose Song");
        app.Mp3("Music/Album/1.mp3", "Album One");
        app.Mp3("Music/Album/2.mp3", "Album Two");
        Directory.CreateDirectory(Path.Combine(app.Home, "Music", "Album", "Empty"));
        var detail = await Open(app, await Create(app, PlaylistType.Playlist));

        await detail.AddTracksCommand.ExecuteAsync(null);
        var browser = (FolderBrowserViewModel)Assert.IsType<FolderBrowserPage>(app.Page).BindingContext;
        // The only entry expected in Music is Album, which is labelled by the two MP3s directly
        // inside it.
        await TestApp.Until(() => !browser.IsBusy && browser.Entries.Count == 1);
        Assert.Equal(Path.Combine(app.Home, "Music"), browser.CurrentPath);
        Assert.Equal("2 MP3s", browser.Entries[0].Mp3Label);
        Assert.Equal("Loose Song", Assert.Single(browser.Mp3Items).DisplayTitle);

        // Ticking writes to the stored playlist straight away, and unticking removes the track
        // again, so no save step sits between the browser and the detail page.
        browser.Mp3Items[0].IsChecked = true;
        await TestApp.Until(() => PlaylistPaths(app, detail).SequenceEqual(new[] { loose }));
        browser.Mp3Items[0].IsChecked = false;
        await TestApp.Until(() => !PlaylistPaths(app, detail).Any());

        browser.NavigateIntoCommand.Execute(browser.Entries[0]);
        await TestApp.Until(() => !browser.IsBusy && browser.Mp3Items.Count == 2);
        // SelectAll ticks every MP3 in the current folder, which adds both album tracks at once.
        browser.SelectAll = true;
        await TestApp.Until(() => PlaylistPaths(app, detail).Count() == 2);
        Assert.All(browser.Mp3Items, i => Assert.True(i.IsChecked));

        browser.NavigateIntoCommand.Execute(browser.Entries.Single(e => e.Name == "Empty"));
        await TestApp.Until(() => !browser.IsBusy);
        Assert.Equal("No subfolders or MP3 files found here.", browser.StatusMessage);
        browser.GoUpCommand.Execute(null);
        await TestApp.Until(() => !browser.IsBusy && browser.Mp3Items.Count == 2);
        // On returning to Album, SelectAll reads true again because both files are already in the
        // playlist.
        Assert.True(browser.SelectAll);
        // Going up again before Music has loaded shows home alone, once both reads are done.
        browser.GoUpCommand.Execute(null);
        // The second GoUp starts a read of home while the read of Music is still running. The
        // extra delay gives any late Music result time to land, so the check shows that home's
        // listing is the one that stays.
        browser.GoUpCommand.Execute(null);
        await TestApp.Until(() => !browser.IsBusy);
        await Task.Delay(200);
        // Every directory in home is counted, which matches the Album listing, where the empty
        // folder also appears.
        Assert.Equal(Directory.GetDirectories(app.Home).Length, browser.Entries.Count);
        Assert.Empty(browser.Mp3Items);

        await browser.CancelCommand.ExecuteAsync(null);
        Assert.IsType<PlaylistDetailPage>(app.Page);
        // Cancel returns to the detail page, which then reloads and shows the two tracks that were
        // added while browsing.
        await TestApp.Until(() => detail.Tracks.Count == 2);
    }

    [Fact]
    public async Task AddTracks_StartsAtHomeWithoutAMusicFolder()
    {
        using var app = new TestApp();
        var detail = await Open(app, await Create(app, PlaylistType.Playlist));
        await detail.AddTracksCommand.ExecuteAsync(null);
        var browser = (FolderBrowserViewModel)app.Page!.BindingContext;
        // With no Music folder the browser starts at home, and there is no parent to go up to.
        await TestApp.Until(() => browser.CurrentPath == app.Home);
        Assert.False(browser.CanGoUp);
    }

    [Fact]
    public async Task PlayTrack_ResumesFromItsClampedSavedPosition_AndOpensNowPlaying()
    {
        using var app = new TestApp();
        // The track is 3 seconds long, so a saved position of 90000 ms must be clamped: 3000 −
        // 1500 = 1500 ms. The 1500–2500 range leaves time for playback to move on before the
        // check.
        var path = app.Mp3("a.mp3", "A", seconds: 3);
        var detail = await Open(app, await Create(app, PlaylistType.Playlist, app.Mp3("first.mp3"), path));
        await app.Get<ITrackPositionService>().SavePositionAsync(path, 90000);

        await detail.PlayTrackCommand.ExecuteAsync(detail.Tracks[1]);

        var playback = app.Get<IPlaybackService>();
        Assert.Equal(path, playback.CurrentTrack!.FilePath);
        Assert.InRange(app.Get<PlaybackService>().PositionMs, 1500, 2500);
        Assert.IsType<NowPlayingPage>(app.Page);
    }

    [Fact]
    public async Task Mode_SetsTheSelectedModeOnThePageAndOnPlayback()
    {
        using var app = new TestApp();
        var playlist = await Create(app, PlaylistType.Playlist, app.Mp3("a.mp3"));
        var detail = await Open(app, playlist);
        var accent = Application.Current!.Resources["AccentColor"];
        Button ModeButton(string text) => app.Page!.GetVisualTreeDescendants().OfType<Button>().Single(b => b.Text == text);

        // The command is run with the button's own parameter, the same way a tap would run it.
        ModeButton("🔀 Shuffle").Command.Execute(ModeButton("🔀 Shuffle").CommandParameter);

        Assert.Equal(PlaybackMode.SmartShuffle, detail.SelectedMode);
        // The selected mode's button takes the theme's AccentColor and the other button does not.
        Assert.Equal(accent, ModeButton("🔀 Shuffle").TextColor);
        Assert.NotEqual(accent, ModeButton("▶ Sequential").TextColor);
        await app.Get<IPlaybackService>().LoadPlaylistAsync(playlist);
        // Stopping the host saves the state, so reading it back shows the mode that playback
        // received from the page.
        app.Host.Stop();
        Assert.Equal(PlaybackMode.SmartShuffle, (await app.Get<IStateService>().LoadStateAsync()).Mode);

        // Switching back while the playlist is loaded must reach playback too, because the next
        // save records Sequential.
        ModeButton("▶ Sequential").Command.Execute(ModeButton("▶ Sequential").CommandParameter);
        Assert.Equal(accent, ModeButton("▶ Sequential").TextColor);
        app.Host.Stop();
        Assert.Equal(PlaybackMode.Sequential, (await app.Get<IStateService>().LoadStateAsync()).Mode);
    }

    [Fact]
    public async Task MiniPlayer_ShowsThePlayingTrack_PausesAndPlays_AndOpensNowPlaying()
    {
        using var app = new TestApp();
        var playlist = await Create(app, PlaylistType.Playlist, app.Mp3("a.mp3", "Song", artist: "Band"));
        var detail = await Open(app, playlist);
        var mini = app.Page!.GetVisualTreeDescendants().OfType<MiniPlayer>().Single();
        // The mini player stays hidden until something is loaded into playback.
        Assert.False(mini.IsVisible);

        await app.Get<IPlaybackService>().LoadPlaylistAsync(detail.Playlist!);

        Assert.True(mini.IsVisible);
        var labels = mini.GetVisualTreeDescendants().OfType<Label>().Select(l => l.Text).ToList();
        // The labels show only the title and then the artist, in that order.
        Assert.Equal(new[] { "Song", "Band" }, labels);
        var button = mini.GetVisualTreeDescendants().OfType<Button>().Single();
        var playback = app.Get<PlaybackService>();
        Assert.Equal("⏸", button.Text);
        button.Command.Execute(null);
        Assert.Equal(PlayerState.Paused, playback.CurrentState);
        Assert.Equal("▶", button.Text);
        button.Command.Execute(null);
        Assert.Equal(PlayerState.Playing, playback.CurrentState);

        // The tap is bound to the first grid in the mini player, and its command is async, so the
        // test awaits it before checking the page.
        var tap = mini.GetVisualTreeDescendants().OfType<Grid>().First().GestureRecognizers.OfType<TapGestureRecognizer>().Single();
        await ((CommunityToolkit.Mvvm.Input.IAsyncRelayCommand)tap.Command!).ExecuteAsync(null);
        Assert.IsType<NowPlayingPage>(app.Page);
    }

    /// <summary>
    /// Result blocks on the lookup; this is used inside Until predicates, which take a synchronous
    /// function.
    /// </summary>
    private static IEnumerable<string> PlaylistPaths(TestApp app, PlaylistDetailViewModel detail) =>
        app.Get<IPlaylistService>().GetPlaylistAsync(detail.Playlist!.Id).Result!.Tracks.Select(t => t.FilePath);
}
