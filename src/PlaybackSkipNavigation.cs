using System;

namespace MegaPlayer;

/// <summary>
/// Defines a shared previous/next policy: short tracks move between queue
/// items normally, long tracks use ±15 second seeks until the position is
/// within a second of the track boundary. A zero player duration falls back
/// to the metadata duration.
/// </summary>
public static class PlaybackSkipNavigation
{
    public const long LongTrackThresholdMs = 300000;
    public const long SkipDeltaMs = 15000;
    public const long BoundaryEpsilonMs = 1000;

    public enum SkipActionKind
    {
        Seek,
        ChangeTrack
    }

    public readonly record struct SkipAction(SkipActionKind Kind, long SeekPositionMs = 0);

    /// <summary>
    /// Exactly 300000 ms, which is five minutes, already counts as long.
    /// </summary>
    public static bool IsLongTrack(long durationMs) => durationMs >= LongTrackThresholdMs;

    public static long ResolveDurationMs(long playerDurationMs, long metadataDurationMs)
    {
        if (playerDurationMs > 0)
            return playerDurationMs;
        // A negative duration counts as unknown. Zero is never a long track, so skips change
        // track.
        if (metadataDurationMs <= 0)
            return 0;
        return metadataDurationMs;
    }

    public static SkipAction ResolveNext(long positionMs, long durationMs)
    {
        if (!IsLongTrack(durationMs))
            return new SkipAction(SkipActionKind.ChangeTrack);

        var current = Math.Max(0L, positionMs);
        // Within the last second, next changes track. For example, a 600000 ms track at 599500
        // changes track.
        if (current >= durationMs - BoundaryEpsilonMs)
            return new SkipAction(SkipActionKind.ChangeTrack);

        // At 590000 on a 600000 track, the seek stops at 600000, not 605000.
        var seekPosition = Math.Min(durationMs, current + SkipDeltaMs);
        return new SkipAction(SkipActionKind.Seek, seekPosition);
    }

    public static SkipAction ResolvePrevious(long positionMs, long durationMs)
    {
        if (!IsLongTrack(durationMs))
            return new SkipAction(SkipActionKind.ChangeTrack);

        var current = Math.Max(0L, positionMs);
        // Within the first second, previous changes track instead of seeking.
        if (current <= BoundaryEpsilonMs)
            return new SkipAction(SkipActionKind.ChangeTrack);

        var seekPosition = Math.Max(0L, current - SkipDeltaMs);
        return new SkipAction(SkipActionKind.Seek, seekPosition);
    }
}
