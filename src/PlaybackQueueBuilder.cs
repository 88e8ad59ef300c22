using MegaPlayer.Models;

namespace MegaPlayer;

/// <summary>
/// Pure queue and skip logic. No MediaManager dependency, no device state.
/// </summary>
public static class PlaybackQueueBuilder
{
	/// <summary>Beyond this many ms, Previous restarts the current track.</summary>
	public const int PreviousRestartThresholdMs = 5000;

	/// <summary>
	/// Builds ordered play queue from a playlist.
	/// Audiobooks are ordered deterministically by track number, then filename.
	/// Order mode shuffle is applied by the caller.
	/// </summary>
	public static List<Track> BuildOrderedQueue(Playlist playlist)
	{
		if (playlist.Type == PlaylistType.Audiobook)
		{
			// Track number 0 is treated as missing and sorted after every numbered chapter; ties
			// fall back to file name, e.g. 1, 2, then untagged "a.mp3", "b.mp3".
			return playlist.Tracks
				.OrderBy(t => t.TrackNumber == 0 ? uint.MaxValue : t.TrackNumber)
				.ThenBy(t => Path.GetFileName(t.FilePath))
				.ToList();
		}

		// Non-audiobook playlists keep their stored order; any shuffle happens elsewhere.
		return playlist.Tracks.ToList();
	}

	/// <summary>
	/// Builds a shuffled queue excluding the given index (typically the current track).
	/// Uses a single Fisher-Yates pass.
	/// </summary>
	public static List<int> BuildShuffleQueue(int trackCount, int excludeIndex)
	{
		// The excluded index is left out, so the shuffled list holds trackCount − 1 entries when
		// it is in range, or all of them when it is not.
		var indices = Enumerable.Range(0, trackCount).Where(i => i != excludeIndex).ToList();
		// Fisher-Yates shuffle — O(n)
		for (int i = indices.Count - 1; i > 0; i--)
		{
			// Next(i + 1) can return i itself, which each position needs for every permutation to
			// be equally likely.
			int j = Random.Shared.Next(i + 1);
			(indices[i], indices[j]) = (indices[j], indices[i]);
		}
		return indices;
	}

	/// <summary>Returns next index (sequential: <c>i+1</c>; shuffle: queue head), or -1.</summary>
	public static int GetNextIndex(
		int currentIndex,
		int queueCount,
		bool isSmartShuffle,
		IReadOnlyList<int> shuffleQueue)
	{
		if (isSmartShuffle)
		{
			// In shuffle mode currentIndex and queueCount are ignored; an empty shuffle queue
			// means nothing comes next.
			return shuffleQueue.Count > 0 ? shuffleQueue[0] : -1;
		}

		return currentIndex + 1 < queueCount ? currentIndex + 1 : -1;
	}

	/// <summary>Sequential-only previous (non-wrapping). -1 when already first.</summary>
	public static int GetPreviousIndex(int currentIndex)
	{
		return currentIndex > 0 ? currentIndex - 1 : -1;
	}

	/// <summary>Previous row with circular wrap (<c>current − 1 + length</c>) % length.</summary>
	public static int GetPreviousIndexSequential(int currentIndex, int queueCount)
	{
		if (queueCount <= 0)
		{
			return -1;
		}

		// Adding queueCount keeps the operand non-negative, so index 0 in a 4-track queue wraps to
		// (0 − 1 + 4) % 4 = 3.
		return (currentIndex - 1 + queueCount) % queueCount;
	}

	/// <summary>
	/// Resolves Previous: returns target index, or null when the handler should seek to 0 (>5s)
	/// or when the queue or the shuffle history is empty.
	/// </summary>
	public static int? ResolvePreviousTrackIndex(
		int currentIndex,
		int queueCount,
		long positionMs,
		bool isSmartShuffle,
		IReadOnlyList<int> history)
	{
		if (queueCount <= 0)
		{
			return null;
		}

		// Past 5000 ms the caller restarts the current track instead of moving back, so 5001 ms
		// returns null and 5000 ms does not.
		if (positionMs > PreviousRestartThresholdMs)
		{
			return null;
		}

		if (isSmartShuffle)
		{
			// The last history entry is the most recently played track; an empty history returns
			// null just as a restart does.
			return history.Count > 0 ? history[^1] : null;
		}

		return GetPreviousIndexSequential(currentIndex, queueCount);
	}
}
