using System.Collections.Generic;

namespace MegaPlayer.Models
{
    /// <summary>
    /// Persisted playback snapshot.
    /// </summary>
    public class PlaybackState
    {
        public string? CurrentPlaylistId { get; set; }
        /// <summary>
        /// Index into the playlist-ordered queue, not a shuffle order.
        /// </summary>
        public int CurrentTrackIndex { get; set; }
        public long CurrentPositionMs { get; set; }
        public PlaybackMode Mode { get; set; }

        /// <summary>Whether Don't Interrupt is active for the current playlist.</summary>
        public bool DontInterruptEnabled { get; set; } = true;

        /// <summary>
        /// PlaybackService leaves this, ShufflePlayed and SleepTimerMinutes at their defaults.
        /// </summary>
        public List<int> ShuffleQueue { get; set; } = new();
        public List<int> ShufflePlayed { get; set; } = new();
        public int SleepTimerMinutes { get; set; }
    }
}
