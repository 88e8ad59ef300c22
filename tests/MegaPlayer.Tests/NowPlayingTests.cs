/*
 * Runs the Now Playing page end to end against the real PlaybackService: labels, transport
 * buttons, the seek and speed sliders, the sleep timer, the don't-interrupt switch and what
 * happens when a track ends. Play stores a playlist, sets the mode first, then loads it and
 * navigates. Setting the mode before loading matters because loading builds the queue for the
 * current mode. Controls are found by their order in the visual tree: buttons 0–3 are previous,
 * play/pause, next and sleep, and sliders 0 and 1 are seek and speed. Tests that need exact
 * positions pause first so time does not move between a seek and a check.
 */
using MegaPlayer.Models;
using MegaPlayer.Services;
using MegaPlayer.ViewModels;
using MegaPlayer.Views;

namespace MegaPlayer.Tests;

public class NowPlayingTests
{
    /// <summary>Plays the playlist as the detail page does and shows Now Playing.</summary>
    private static async Task<(NowPlayingPage Page, NowPlayingViewModel Vm, PlaybackService Playback)> Play(
        TestApp app, PlaybackMode mode, params string[] paths)
    {
        var created = await app.Get<IPlaylistService>().CreatePlaylistAsync("List", PlaylistType.Playlist,
            paths.Select(p => new Track { FilePath = p }));
        // Playback gets the playlist as read back by Id, not the object that creating it returned.
        var playlist = await app.Get<IPlaylistService>().GetPlaylistAsync(created.Id);
        var playback = app.Get<PlaybackService>();
        playback.SetMode(mode);
        await playback.LoadPlaylistAsync(playlist!);
        await Shell.Current.GoToAsync("nowplaying");
        var page = Assert.IsType<NowPlayingPage>(app.Page);
        return (page, (NowPlayingViewModel)page.BindingContext, playback);
    }

    private static List<string> Texts(Page page) =>
        page.GetVisualTreeDescendants().OfType<Label>().Select(l => l.Text).ToList();

    /// <summary>
    /// Index order comes from the page's visual tree, so moving a button in the page's layout
    /// changes which one a test presses.
    /// </summary>
    private static Button Button(Page page, int index) =>
        page.GetVisualTreeDescendants().OfType<Button>().ElementAt(index);

    private static Slider Slider(Page page, int index) =>
        page.GetVisualTreeDescendants().OfType<Slider>().ElementAt(index);

    [Fact]
    public async Task ShowsTheTrackAndItsTimes_AsTheyChange()
    {
        using var app = new TestApp();
        var (page, _, playback) = await Play(app, PlaybackMode.Sequential,
            app.Mp3("a.mp3", "First", seconds: 65, artist: "Band", art: new byte[] { 1, 2, 3 }), app.Mp3("b.mp3", "Second"));

        // The first four labels are title, artist, position and duration: 65 s shows as 1:05. Any
        // art bytes give the image a source.
        Assert.Equal(new[] { "First", "Band", "0:00", "1:05" }, Texts(page).Take(4));
        Assert.NotNull(page.GetVisualTreeDescendants().OfType<Image>().Single().Source);

        playback.SeekTo(61000);
        Assert.Equal("1:01", Texts(page)[2]);
        playback.Next();
        // The second file was made with no artist or art and with the helper's default length. It
        // shows an empty artist, 0:02 and no image source.
        Assert.Equal(new[] { "Second", "", "0:00", "0:02" }, Texts(page).Take(4));
        Assert.Null(page.GetVisualTreeDescendants().OfType<Image>().Single().Source);
    }

    [Fact]
    public async Task PlayPause_TogglesPlayback_AndTheButtonFollows()
    {
        using var app = new TestApp();
        var (page, _, playback) = await Play(app, PlaybackMode.Sequential, app.Mp3("a.mp3"));
        var button = Button(page, 1);
        Assert.Equal("⏸", button.Text);

        button.Command.Execute(null);
        Assert.Equal(PlayerState.Paused, playback.CurrentState);
        Assert.Equal("▶", button.Text);

        button.Command.Execute(null);
        Assert.Equal(PlayerState.Playing, playback.CurrentState);
        Assert.Equal("⏸", button.Text);
    }

    [Fact]
    public async Task NextAndPrevious_OnShortTracks_ChangeTrack_OrRestartPastFiveSeconds()
    {
        using var app = new TestApp();
        // 8-second tracks are under the long-track threshold, so next and previous change tracks
        // instead of seeking.
        var (page, vm, playback) = await Play(app, PlaybackMode.Sequential,
            app.Mp3("a.mp3", "A", seconds: 8), app.Mp3("b.mp3", "B", seconds: 8));
        var previous = Button(page, 0);
        var next = Button(page, 2);

        next.Command.Execute(null);
        Assert.Equal("B", playback.CurrentTrack!.Title);
        playback.SeekTo(6000);
        // At 6000 ms, previous restarts the current track. A second press near the start goes back
        // to A.
        previous.Command.Execute(null);
        Assert.Equal("B", playback.CurrentTrack!.Title);
        Assert.InRange(playback.PositionMs, 0, 500);
        previous.Command.Execute(null);
        Assert.Equal("A", playback.CurrentTrack!.Title);

        // With B's file deleted, next still makes B the current track in the view model, but
        // playback is left Stopped at 0.
        File.Delete(Path.Combine(app.Home, "b.mp3"));
        next.Command.Execute(null);
        Assert.Equal("B", vm.CurrentTrack!.Title);
        Assert.Equal(PlayerState.Stopped, playback.CurrentState);
        Assert.Equal(0, playback.PositionMs);
    }

    [Fact]
    public async Task NextAndPrevious_OnLongTracks_Seek15Seconds_UntilWithinASecondOfAnEnd()
    {
        using var app = new TestApp();
        var (page, _, playback) = await Play(app, PlaybackMode.Sequential,
            app.Mp3("long1.mp3", "Long 1", seconds: 300), app.Mp3("long2.mp3", "Long 2", seconds: 300));
        var previous = Button(page, 0);
        var next = Button(page, 2);
        // Paused, the position only changes through seeks, which allows exact checks: 100000 +
        // 15000 = 115000, then two steps back gives 115000 − 30000 = 85000.
        playback.Pause();

        playback.SeekTo(100000);
        next.Command.Execute(null);
        Assert.Equal(115000, playback.PositionMs);
        previous.Command.Execute(null);
        previous.Command.Execute(null);
        Assert.Equal(85000, playback.PositionMs);
        Assert.Equal("Long 1", playback.CurrentTrack!.Title);

        // 500 ms before the end is within a second of it, so next changes to Long 2 instead of
        // seeking. Likewise, previous at the very start of Long 2 goes back to Long 1.
        playback.SeekTo(playback.DurationMs - 500);
        next.Command.Execute(null);
        Assert.Equal("Long 2", playback.CurrentTrack!.Title);
        playback.Pause();
        previous.Command.Execute(null);
        Assert.Equal("Long 1", playback.CurrentTrack!.Title);
    }

    [Fact]
    public async Task Previous_InShuffle_ReturnsAlongTheTracksPlayed()
    {
        using var app = new TestApp();
        var (_, vm, playback) = await Play(app, PlaybackMode.SmartShuffle,
            Enumerable.Range(1, 5).Select(i => app.Mp3($"{i}.mp3", $"T{i}")).ToArray());
        var played = new List<string> { playback.CurrentTrack!.Title };
        vm.NextCommand.Execute(null);
        played.Add(playback.CurrentTrack!.Title);
        vm.NextCommand.Execute(null);
        // With five tracks, two nexts in shuffle give a track different from the one before.
        // Previous then walks back through the tracks actually played, not through file order.
        Assert.NotEqual(played[1], playback.CurrentTrack!.Title);

        vm.PreviousCommand.Execute(null);
        Assert.Equal(played[1], playback.CurrentTrack!.Title);
        vm.PreviousCommand.Execute(null);
        Assert.Equal(played[0], playback.CurrentTrack!.Title);
    }

    [Fact]
    public async Task SeekSlider_MovesPlaybackToTheDraggedFraction()
    {
        using var app = new TestApp();
        var (page, _, playback) = await Play(app, PlaybackMode.Sequential, app.Mp3("a.mp3", seconds: 60));
        playback.Pause();
        var slider = Slider(page, 0);

        // The drag commands bracket the change of value, so the seek is applied as a fraction of
        // the duration: 0.5 × 60 s ≈ 30000 ms.
        slider.DragStartedCommand.Execute(null);
        slider.Value = 0.5;
        slider.DragCompletedCommand.Execute(null);

        Assert.InRange(playback.PositionMs, 29000, 31000);
    }

    [Fact]
    public async Task SpeedSlider_SnapsToQuarterSteps_SetsAndSavesTheSpeed_ForTheNextStart()
    {
        using var app = new TestApp();
        var (page, vm, playback) = await Play(app, PlaybackMode.Sequential, app.Mp3("a.mp3"));
        var slider = Slider(page, 1);

        // The slider snaps to whole steps of 0.25x each: 2.6 becomes 3, which reads 1.75x, and 4
        // reads 2.00x.
        slider.Value = 2.6;

        Assert.Equal(3, slider.Value);
        Assert.Contains("1.75x", Texts(page));
        Assert.Equal(1.75f, playback.PlaybackSpeed);
        slider.Value = 4;
        Assert.Equal("2.00x", vm.SpeedDisplay);

        // The new view model and service after the restart both pick up the saved speed.
        app.Restart();
        var fresh = app.Get<NowPlayingViewModel>();
        Assert.Equal("2.00x", fresh.SpeedDisplay);
        Assert.Equal(2f, app.Get<PlaybackService>().PlaybackSpeed);
    }

    [Fact]
    public async Task SleepTimer_TheChosenMinutesStartIt_OffCancels_CancelChangesNothing()
    {
        using var app = new TestApp();
        var (page, _, _) = await Play(app, PlaybackMode.Sequential, app.Mp3("a.mp3"));
        var button = Button(page, 3);
        var command = (CommunityToolkit.Mvvm.Input.IAsyncRelayCommand)button.Command;

        // The sleep button shows the chosen minutes. Cancel keeps the running timer, and Off
        // clears it back to "Sleep".
        app.Host.Answer("30 minutes");
        await command.ExecuteAsync(null);
        Assert.Equal("30m", button.Text);
        app.Host.Answer("Cancel");
        await command.ExecuteAsync(null);
        Assert.Equal("30m", button.Text);
        app.Host.Answer("Off");
        await command.ExecuteAsync(null);
        Assert.Equal("Sleep", button.Text);
    }

    [Fact]
    public async Task DontInterrupt_SetsPlaybacksFlag_AndSavesItWithModeAndPosition()
    {
        using var app = new TestApp();
        var (page, vm, playback) = await Play(app, PlaybackMode.SmartShuffle, app.Mp3("a.mp3", seconds: 10));
        playback.Pause();
        playback.SeekTo(4000);
        var label = page.GetVisualTreeDescendants().OfType<Label>().Single(l => l.Text == "Don't interrupt");

        // Tapping the label, like ticking the CheckBox, reaches playback's flag. The state is
        // saved at once, together with the mode and the paused position.
        label.GestureRecognizers.OfType<TapGestureRecognizer>().Single().Command!.Execute(null);

        Assert.False(playback.DontInterruptEnabled);
        var state = await app.Get<IStateService>().LoadStateAsync();
        Assert.False(state.DontInterruptEnabled);
        Assert.Equal(PlaybackMode.SmartShuffle, state.Mode);
        Assert.Equal(4000, state.CurrentPositionMs);

        page.GetVisualTreeDescendants().OfType<CheckBox>().Single().IsChecked = true;
        Assert.True(playback.DontInterruptEnabled);
    }

    [Fact]
    public async Task TrackEnd_PlaysTheNext_AndTheLastStopsInSequentialMode()
    {
        using var app = new TestApp();
        var (_, vm, playback) = await Play(app, PlaybackMode.Sequential,
            app.Mp3("a.mp3", "A"), app.Mp3("b.mp3", "B"));

        // Seeking 100 ms before the end lets the track finish on its own, which moves on while
        // still Playing.
        playback.SeekTo(playback.DurationMs - 100);
        await TestApp.Until(() => playback.CurrentTrack!.Title == "B");
        Assert.Equal(PlayerState.Playing, playback.CurrentState);

        playback.SeekTo(playback.DurationMs - 100);
        // In Sequential mode the last track's end stops playback, and the view model keeps showing
        // B.
        await TestApp.Until(() => playback.CurrentState == PlayerState.Stopped);
        Assert.Equal("B", vm.CurrentTrack!.Title);
    }
}
