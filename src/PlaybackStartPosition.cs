using System;
using MegaPlayer.Models;

namespace MegaPlayer;

/// <summary>
/// Keeps app-restoration seek offsets within the currently selected track.
/// </summary>
public static class PlaybackStartPosition
{
    public static long Clamp(long startPositionMs, Track track)
    {
        if (startPositionMs <= 0)
            return 0;

        var durationMs = (long)track.Duration.TotalMilliseconds;
        // With an unknown duration there is no upper bound to clamp against.
        if (durationMs <= 0)
            return Math.Max(0, startPositionMs);

        // Keep restoration away from the end of the track.
        const long tailSafetyMs = 1500;
        // A 60000 ms track resumes at most at 58500. Tracks of 1500 ms or less resume at 0.
        var maxPosition = Math.Max(0, durationMs - tailSafetyMs);
        return Math.Clamp(startPositionMs, 0, maxPosition);
    }
}
