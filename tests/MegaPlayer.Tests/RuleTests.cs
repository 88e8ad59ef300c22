/*
 * Checks the pure playback rules with no app running: queue order and shuffle, next and previous
 * indices, skip seeking on long tracks, duration choice, start-position clamping and session
 * resume. T builds a Track with a "/m/" path, an optional track number and a duration, with 0
 * meaning no number or no duration. The cases sit on the boundaries of each rule, so a changed
 * threshold shows up as a failed line.
 */
using MegaPlayer.Models;
using static MegaPlayer.PlaybackSkipNavigation;

namespace MegaPlayer.Tests;

public class RuleTests
{
    private static Track T(string file, uint number = 0, int seconds = 0) =>
        new() { FilePath = "/m/" + file, TrackNumber = number, Duration = TimeSpan.FromSeconds(seconds) };

    [Fact]
    public void QueueBuilder_OrdersAudiobooksByNumber_UntaggedLastByName_AndKeepsPlaylistOrder()
    {
        var tracks = new List<Track> { T("b.mp3"), T("z.mp3", 2), T("a.mp3"), T("y.mp3", 1), T("x.mp3", 2) };
        var book = new Playlist { Type = PlaylistType.Audiobook, Tracks = tracks };
        var list = new Playlist { Type = PlaylistType.Playlist, Tracks = tracks };

        // FilePath[3..4] is the file's letter. Numbered tracks come first, with tied numbers
        // ordered by name (x before z), then untagged ones by name. A plain playlist keeps its own
        // order.
        Assert.Equal("y x z a b", string.Join(" ", PlaybackQueueBuilder.BuildOrderedQueue(book).Select(t => t.FilePath[3..4])));
        Assert.Equal(tracks, PlaybackQueueBuilder.BuildOrderedQueue(list));
    }

    [Fact]
    public void QueueBuilder_ShuffleLeavesOutTheCurrentTrack()
    {
        // The current index is left out of the shuffled queue. An index outside the range removes
        // nothing, so all three remain.
        Assert.Equal(new[] { 0, 1, 3, 4 }, PlaybackQueueBuilder.BuildShuffleQueue(5, 2).Order());
        Assert.Equal(new[] { 0, 1, 2 }, PlaybackQueueBuilder.BuildShuffleQueue(3, 7).Order());
    }

    [Fact]
    public void QueueBuilder_NextAndPreviousIndices_AtTheirEnds()
    {
        // Sequential next steps by one and returns −1 past the last index. Shuffle next takes the
        // head of the remaining queue, and returns −1 when that queue is empty.
        Assert.Equal(3, PlaybackQueueBuilder.GetNextIndex(2, 4, false, Array.Empty<int>()));
        Assert.Equal(-1, PlaybackQueueBuilder.GetNextIndex(3, 4, false, Array.Empty<int>()));
        Assert.Equal(5, PlaybackQueueBuilder.GetNextIndex(0, 9, true, new[] { 5, 1 }));
        Assert.Equal(-1, PlaybackQueueBuilder.GetNextIndex(0, 9, true, Array.Empty<int>()));
        Assert.Equal(-1, PlaybackQueueBuilder.GetPreviousIndex(0));
        // Sequential previous from 0 wraps to the last index, and returns −1 when there are no
        // tracks.
        Assert.Equal(3, PlaybackQueueBuilder.GetPreviousIndexSequential(0, 4));
        Assert.Equal(-1, PlaybackQueueBuilder.GetPreviousIndexSequential(0, 0));
    }

    [Fact]
    public void QueueBuilder_PreviousRestartsPastFiveSeconds_AndFollowsShuffleHistory()
    {
        var history = new[] { 4, 1 };
        Assert.Null(PlaybackQueueBuilder.ResolvePreviousTrackIndex(1, 0, 0, false, history));
        // 5000 ms still steps back, but 5001 ms returns null, which Now Playing turns into a
        // restart. A zero second argument also gives null.
        Assert.Null(PlaybackQueueBuilder.ResolvePreviousTrackIndex(1, 3, 5001, false, history));
        Assert.Equal(0, PlaybackQueueBuilder.ResolvePreviousTrackIndex(1, 3, 5000, false, history));
        // In shuffle the step back is the last entry of the history (1), and an empty history
        // gives null.
        Assert.Equal(1, PlaybackQueueBuilder.ResolvePreviousTrackIndex(2, 5, 0, true, history));
        Assert.Null(PlaybackQueueBuilder.ResolvePreviousTrackIndex(2, 5, 0, true, Array.Empty<int>()));
    }

    [Fact]
    public void SkipNavigation_LongTracksSeekWithinTheirEnds_ShortOnesChangeTrack()
    {
        // 299999 ms is below the long-track threshold and 300000 ms reaches it. A negative
        // position seeks from 0, giving 15000.
        Assert.Equal(new SkipAction(SkipActionKind.ChangeTrack), ResolveNext(1000, 299999));
        Assert.Equal(new SkipAction(SkipActionKind.Seek, 15000), ResolveNext(-5, 300000));
        // Seeking past the end clamps to 600000. From 599000, within a second of the end, the
        // track changes instead.
        Assert.Equal(new SkipAction(SkipActionKind.Seek, 600000), ResolveNext(590000, 600000));
        Assert.Equal(new SkipAction(SkipActionKind.ChangeTrack), ResolveNext(599000, 600000));
        Assert.Equal(new SkipAction(SkipActionKind.ChangeTrack), ResolvePrevious(100000, 299999));
        Assert.Equal(new SkipAction(SkipActionKind.ChangeTrack), ResolvePrevious(1000, 600000));
        // Previous at 1000 ms changes track, but at 1001 ms it seeks: 1001 − 15000 clamps to 0.
        Assert.Equal(new SkipAction(SkipActionKind.Seek, 0), ResolvePrevious(1001, 600000));
    }

    [Fact]
    public void SkipNavigation_DurationPrefersThePlayer_ThenTheTags()
    {
        // The player's duration wins when it is positive, and the tag duration is used otherwise.
        // A negative fallback gives 0.
        Assert.Equal(1000, ResolveDurationMs(1000, 2000));
        Assert.Equal(2000, ResolveDurationMs(0, 2000));
        Assert.Equal(0, ResolveDurationMs(0, -1));
    }

    [Fact]
    public void StartPosition_StaysInsideTheTrack_ClearOfItsLastSecondAndAHalf()
    {
        // Negative positions become 0. A track with no duration keeps any position. Otherwise the
        // limit is duration − 1500: 60000 becomes 58500, and on a 1-second track it falls below
        // zero and is clamped to 0.
        Assert.Equal(0, PlaybackStartPosition.Clamp(-10, T("a", seconds: 60)));
        Assert.Equal(90000, PlaybackStartPosition.Clamp(90000, T("a")));
        Assert.Equal(58500, PlaybackStartPosition.Clamp(60000, T("a", seconds: 60)));
        Assert.Equal(30000, PlaybackStartPosition.Clamp(30000, T("a", seconds: 60)));
        Assert.Equal(0, PlaybackStartPosition.Clamp(1000, T("a", seconds: 1)));
    }

    [Fact]
    public void SessionResume_MatchesTheIdExactly_AndClampsIndexAndPosition()
    {
        var book = new Playlist { Id = "Book", Type = PlaylistType.Audiobook, Tracks = { T("2", 2, 60), T("1", 1, 60) } };
        PlaybackState State(string? id, int index = 0, long ms = 0) =>
            new() { CurrentPlaylistId = id, CurrentTrackIndex = index, CurrentPositionMs = ms };

        Assert.Null(PlaybackSessionResume.Resolve(null!, State("Book")));
        Assert.Null(PlaybackSessionResume.Resolve(new Playlist { Id = "Book" }, State("Book")));
        Assert.Null(PlaybackSessionResume.Resolve(book, State(null)));
        // The Id must match exactly, including case. A playlist with no tracks also gives null.
        Assert.Null(PlaybackSessionResume.Resolve(book, State("book")));
        var resume = PlaybackSessionResume.Resolve(book, State("Book", 9, 99000))!.Value;
        // Index 9 clamps to the last queue index, 1. The audiobook order puts "/m/1" first, so
        // index 1 is "/m/2", and 99000 clamps to 60000 − 1500 = 58500.
        Assert.Equal((1, "/m/2", 58500L), (resume.QueueIndex, resume.Track.FilePath, resume.PositionMs));
    }
}
