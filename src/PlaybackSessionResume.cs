using System;
using MegaPlayer.Models;

namespace MegaPlayer;

/// <summary>
/// Resolves the saved playback state against the library playlist so the
/// track that was last playing is restored when the app starts, along with
/// the position within that track.
/// </summary>
public static class PlaybackSessionResume
{
    public readonly record struct ResumeTarget(
        int QueueIndex,
        Track Track,
        long PositionMs);

    public static ResumeTarget? Resolve(Playlist playlist, PlaybackState state)
    {
        if (playlist is null || playlist.Tracks.Count == 0)
            return null;

        if (string.IsNullOrEmpty(state.CurrentPlaylistId))
            return null;

        // Restore only when the saved playlist ID matches exactly, case included.
        if (!string.Equals(playlist.Id, state.CurrentPlaylistId, StringComparison.Ordinal))
            return null;

        var orderedTracks = PlaybackQueueBuilder.BuildOrderedQueue(playlist);
        if (orderedTracks.Count == 0)
            return null;

        // A stale saved index, such as one left after the playlist shrank, lands on the last track
        // rather than failing. The index counts positions in the ordered queue.
        var index = Math.Clamp(state.CurrentTrackIndex, 0, orderedTracks.Count - 1);
        var track = orderedTracks[index];
        var clampedPosition = PlaybackStartPosition.Clamp(state.CurrentPositionMs, track);

        return new ResumeTarget(index, track, clampedPosition);
    }
}
