/*
 * Plays a playlist's tracks through one MediaPlayer, keeping its own track queue, a current index
 * into it and a history of indices that Previous reads in SmartShuffle mode. LoadPlaylistAsync
 * builds the queue and starts a track; Next, Previous and the media-ended handler move the index
 * and hand each track change to LoadAndPlay, which raises TrackChanged. Player callbacks and the
 * three timers marshal their work to the main thread through MainThread.BeginInvokeOnMainThread.
 * PersistState saves playlist id, index, position and mode on pause, stop, shutdown, before each
 * move to another track, and every five seconds while playing or paused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using MegaPlayer.Models;
using Windows.Media.Core;
using Windows.Media.Playback;

namespace MegaPlayer.Services
{
    /// <summary>
    /// Built-in audio playback using Windows.Media.Playback.MediaPlayer.
    /// Handles all transport controls, play modes, queue management,
    /// state persistence, sleep timer, and position saving.
    /// </summary>
    public sealed class PlaybackService : IPlaybackService, IDisposable
    {
        private readonly IStateService _stateService;
        private readonly ITrackPositionService _positionService;
        private readonly MediaPlayer _player;
        /// <summary>
        /// Fires every 500 ms from construction, but publishes a position only while the state is
        /// Playing.
        /// </summary>
        private readonly System.Threading.Timer _positionTimer;
        /// <summary>
        /// First fires five seconds after construction, then every five seconds.
        /// </summary>
        private readonly System.Threading.Timer _persistTimer;

        private Playlist? _currentPlaylist;
        private List<Track> _queue = new();
        /// <summary>
        /// Index into _queue; CurrentTrack turns any value outside the queue into null, for example
        /// any index while the queue is empty.
        /// </summary>
        private int _currentIndex;
        /// <summary>
        /// Indices pushed by Next before it moves; in SmartShuffle, Previous passes them to
        /// PlaybackQueueBuilder and then drops the last one.
        /// </summary>
        private List<int> _history = new();
        private PlaybackMode _mode;
        private System.Threading.Timer? _sleepTimer;
        /// <summary>
        /// Kept apart from the session so LoadAndPlay can reapply the same rate to each new source.
        /// </summary>
        private float _playbackSpeed = 1.0f;
        private bool _ready;

        public event EventHandler<PlayerState>? StateChanged;
        public event EventHandler<long>? PositionChanged;
        public event EventHandler<Track?>? TrackChanged;
        public event EventHandler? SleepTimerFired;

        public PlayerState CurrentState { get; private set; } = PlayerState.Stopped;
        /// <summary>
        /// With three queued tracks, an index of 3 or -1 yields null, and Play then does nothing.
        /// </summary>
        public Track? CurrentTrack => _currentIndex >= 0 && _currentIndex < _queue.Count
            ? _queue[_currentIndex]
            : null;
        public long PositionMs
        {
            get
            {
                // Any exception from the session reads as position 0 instead of reaching timer
                // callbacks or callers.
                try { return (long)_player.PlaybackSession.Position.TotalMilliseconds; }
                catch { return 0; }
            }
        }
        public long DurationMs
        {
            get
            {
                try
                {
                    var d = _player.PlaybackSession.NaturalDuration;
                    // A duration that is not positive is reported as 0, which ResolveDurationMs
                    // treats as unknown and replaces with the track's own Duration.
                    return d.TotalMilliseconds > 0 ? (long)d.TotalMilliseconds : 0;
                }
                catch { return 0; }
            }
        }
        public float PlaybackSpeed
        {
            get => _playbackSpeed;
            set
            {
                // Range is 1x to 2x: 0.5 is stored as 1 and 3 as 2. The stored value survives a
                // failed assignment and is reapplied on the next load.
                _playbackSpeed = Math.Clamp(value, 1f, 2f);
                try { _player.PlaybackSession.PlaybackRate = _playbackSpeed; }
                catch { }
            }
        }
        public bool DontInterruptEnabled { get; set; } = true;
        public PlaybackMode Mode => _mode;

        public PlaybackService(IStateService stateService, ITrackPositionService positionService)
        {
            _stateService = stateService;
            _positionService = positionService;

            // With AutoPlay off, setting Source does not start playback, so LoadAndPlay can set
            // the rate and resume position before it calls Play.
            _player = new MediaPlayer { AutoPlay = false };
            _player.MediaEnded += OnMediaEnded;
            _player.CurrentStateChanged += OnPlayerStateChanged;

            _positionTimer = new System.Threading.Timer(_ =>
            {
                if (CurrentState == PlayerState.Playing)
                {
                    // Timer callbacks run on the thread pool, so the event is raised on the main
                    // thread.
                    MainThread.BeginInvokeOnMainThread(() =>
                        PositionChanged?.Invoke(this, PositionMs));
                }
            }, null, TimeSpan.Zero, TimeSpan.FromMilliseconds(500));

            // Auto-persist state every 5s during playback (handles force-close).
            _persistTimer = new System.Threading.Timer(_ =>
            {
                // A stopped player is not saved again by the timer.
                if (CurrentState is PlayerState.Playing or PlayerState.Paused)
                    MainThread.BeginInvokeOnMainThread(PersistState);
            }, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
        }

        public void BindService() => _ready = true;

        /// <summary>
        /// Completes at once; the player runs in-process, so setting _ready is the only work.
        /// </summary>
        public Task WaitForConnectionAsync()
        {
            _ready = true;
            return Task.CompletedTask;
        }

        public void Shutdown()
        {
            // Saves while the position is still real, then Stop saves again and rewinds, then
            // Dispose releases the timers and player, after which the service cannot play.
            PersistState();
            Stop();
            Dispose();
        }

        public void PersistState()
        {
            // Before any playlist is loaded nothing is written, so an earlier saved snapshot stays
            // as it is.
            if (_currentPlaylist == null) return;
            try
            {
                // The per-track position is stored by file path, separately from the snapshot
                // below.
                if (CurrentTrack is { } track)
                    _positionService.SavePositionAsync(track.FilePath, PositionMs);

                // ShuffleQueue, ShufflePlayed and SleepTimerMinutes are left at their defaults in
                // this snapshot.
                var state = new PlaybackState
                {
                    CurrentPlaylistId = _currentPlaylist.Id,
                    CurrentTrackIndex = _currentIndex,
                    CurrentPositionMs = PositionMs,
                    Mode = _mode,
                    DontInterruptEnabled = DontInterruptEnabled
                };
                // Blocks until the save completes; any exception from either save call is
                // discarded by the catch.
                _stateService.SaveStateAsync(state).GetAwaiter().GetResult();
            }
            catch (Exception)
            {
            }
        }

        public Task LoadPlaylistAsync(Playlist playlist, int startIndex = 0, long startPositionMs = 0)
        {
            _currentPlaylist = playlist;
            // History is reset so Previous cannot step to indices from the prior playlist's queue.
            _history = new List<int>();
            _queue = PlaybackQueueBuilder.BuildOrderedQueue(playlist);
            // An empty playlist leaves the player untouched and makes CurrentTrack null.
            if (_queue.Count == 0)
                return Task.CompletedTask;

            // With five tracks, a startIndex of 7 becomes 4 and -2 becomes 0.
            _currentIndex = Math.Clamp(startIndex, 0, _queue.Count - 1);
            var track = _queue[_currentIndex];
            // The requested resume position is passed through PlaybackStartPosition.Clamp against
            // this track before loading.
            var resumeAt = PlaybackStartPosition.Clamp(startPositionMs, track);
            LoadAndPlay(track, resumeAt);
            return Task.CompletedTask;
        }

        public void Play()
        {
            try
            {
                if (CurrentTrack == null)
                    return;

                _player.Play();
                SetState(PlayerState.Playing);
            }
            catch (Exception)
            {
            }
        }

        public void Pause()
        {
            try
            {
                _player.Pause();
                SetState(PlayerState.Paused);
                // Saving on pause keeps the position if the app is closed while paused.
                PersistState();
            }
            catch (Exception)
            {
            }
        }

        public void Stop()
        {
            try
            {
                // MediaPlayer has no stop, so stopping is a pause plus a rewind to zero. The state is
                // saved before the rewind, so the next start resumes where playback stopped.
                _player.Pause();
                PersistState();
                _player.PlaybackSession.Position = TimeSpan.Zero;
                SetState(PlayerState.Stopped);
            }
            catch (Exception)
            {
            }
        }

        public void SeekTo(long positionMs)
        {
            try
            {
                // Negative targets become 0; the event is raised on the caller's thread with the
                // position read back from the session.
                _player.PlaybackSession.Position = TimeSpan.FromMilliseconds(Math.Max(0, positionMs));
                PositionChanged?.Invoke(this, PositionMs);
            }
            catch (Exception)
            {
            }
        }

        public void Next()
        {
            if (_queue.Count == 0)
                return;

            // PlaybackSkipNavigation decides from position and duration whether this skip becomes
            // a seek within the current track.
            var duration = ResolveDurationMs();
            var position = PositionMs;
            var action = PlaybackSkipNavigation.ResolveNext(position, duration);

            if (action.Kind == PlaybackSkipNavigation.SkipActionKind.Seek)
            {
                SeekTo(action.SeekPositionMs);
                return;
            }

            // The track being left is recorded so Previous can return to it.
            if (_currentIndex >= 0 && _currentIndex < _queue.Count)
                _history.Add(_currentIndex);
            // Saved before the index changes, so the stored position belongs to the track being
            // left.
            PersistState();

            // SmartShuffle with five tracks and index 2: Next(4) gives 0 to 3, plus 3 gives 3 to
            // 6, mod 5 gives 3, 4, 0 or 1, so the current track is never repeated. With one track
            // the index is 0. In order mode, index 4 of five wraps to 0.
            _currentIndex = _mode == PlaybackMode.SmartShuffle
                ? (_queue.Count > 1 ? (Random.Shared.Next(_queue.Count - 1) + _currentIndex + 1) % _queue.Count : 0)
                : (_currentIndex + 1) % _queue.Count;

            LoadAndPlay(_queue[_currentIndex], 0);
        }

        public void Previous()
        {
            if (_queue.Count == 0)
                return;

            var duration = ResolveDurationMs();
            var position = PositionMs;
            var action = PlaybackSkipNavigation.ResolvePrevious(position, duration);

            if (action.Kind == PlaybackSkipNavigation.SkipActionKind.Seek)
            {
                SeekTo(action.SeekPositionMs);
                return;
            }

            // A null result means there is no earlier track to go to.
            var previousIndex = PlaybackQueueBuilder.ResolvePreviousTrackIndex(
                _currentIndex,
                _queue.Count,
                position,
                _mode == PlaybackMode.SmartShuffle,
                _history);

            if (previousIndex == null)
            {
                SeekTo(0);
                return;
            }

            // Only SmartShuffle consumes history; in order mode entries keep accumulating.
            if (_mode == PlaybackMode.SmartShuffle && _history.Count > 0)
                _history.RemoveAt(_history.Count - 1);

            PersistState();
            _currentIndex = previousIndex.Value;
            LoadAndPlay(_queue[_currentIndex], 0);
        }

        public void SetMode(PlaybackMode mode)
        {
            _mode = mode;

            // The queue is rebuilt but _currentIndex and the loaded source are kept, so the index
            // now points into the rebuilt queue.
            if (_currentPlaylist != null)
                _queue = PlaybackQueueBuilder.BuildOrderedQueue(_currentPlaylist);
        }

        public void StartSleepTimer(int minutes)
        {
            // Cancelling first leaves at most one pending sleep timer; zero or negative minutes
            // only cancels.
            CancelSleepTimer();
            if (minutes <= 0)
                return;

            // One-shot timer: the infinite period means it fires once, then pauses on the main
            // thread (which also saves state) and raises SleepTimerFired.
            _sleepTimer = new System.Threading.Timer(_ =>
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    Pause();
                    SleepTimerFired?.Invoke(this, EventArgs.Empty);
                });
            }, null, TimeSpan.FromMinutes(minutes), System.Threading.Timeout.InfiniteTimeSpan);
        }

        public void CancelSleepTimer()
        {
            _sleepTimer?.Dispose();
            _sleepTimer = null;
        }

        // ── Private ───────────────────────────────────────────────────────────

        private long ResolveDurationMs()
        {
            var fromPlayer = DurationMs > 0 ? DurationMs : 0L;
            var fromTrack = CurrentTrack?.Duration.TotalMilliseconds ?? 0;
            // The player's duration is combined with the track metadata duration, either of which
            // may be 0.
            return PlaybackSkipNavigation.ResolveDurationMs(fromPlayer, (long)fromTrack);
        }

        private void LoadAndPlay(Track track, long startPositionMs)
        {
            try
            {
                // The path is trimmed and a null path becomes empty, so both take the missing-file
                // branch.
                var path = track.FilePath?.Trim() ?? "";
                // A blank or missing file also stops the old source, so what plays, what is shown
                // and what is saved stay on the same track.
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    _player.Source = null;
                    SetState(PlayerState.Stopped);
                    TrackChanged?.Invoke(this, track);
                    return;
                }

                // An absolute path becomes a file URI; a relative path throws and ends in the
                // Stopped state below.
                var uri = new Uri(path);
                _player.Source = MediaSource.CreateFromUri(uri);
                _player.PlaybackSession.PlaybackRate = _playbackSpeed;

                // Zero means start from the beginning, so no seek is made.
                if (startPositionMs > 0)
                    _player.PlaybackSession.Position = TimeSpan.FromMilliseconds(startPositionMs);

                _player.Play();
                SetState(PlayerState.Playing);
                TrackChanged?.Invoke(this, track);
            }
            catch (Exception)
            {
                // On failure the state becomes Stopped and TrackChanged is not raised.
                SetState(PlayerState.Stopped);
            }
        }

        private void OnMediaEnded(MediaPlayer sender, object args)
        {
            // Must be handled on the UI thread — MediaPlayer raises this
            // from a background thread.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                if (_queue.Count == 0) return;
                // In order mode, playback stops after the last track instead of wrapping as Next
                // does; SmartShuffle keeps advancing.
                if (_currentIndex < _queue.Count - 1 || _mode == PlaybackMode.SmartShuffle)
                {
                    Next();
                }
                else
                {
                    SetState(PlayerState.Stopped);
                }
            });
        }

        private void OnPlayerStateChanged(MediaPlayer sender, object args)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    // States such as Opening or Buffering keep the current state.
                    var state = sender.CurrentState switch
                    {
                        MediaPlayerState.Playing => PlayerState.Playing,
                        MediaPlayerState.Paused => PlayerState.Paused,
                        MediaPlayerState.Stopped => PlayerState.Stopped,
                        _ => CurrentState
                    };
                    SetState(state);
                }
                catch { }
            });
        }

        private void SetState(PlayerState state)
        {
            // No event is raised when the state is unchanged, so Play followed by the player's own
            // Playing callback raises StateChanged once.
            if (CurrentState == state) return;
            CurrentState = state;
            StateChanged?.Invoke(this, state);
        }

        public void Dispose()
        {
            // Timers are stopped before the player is released and its handlers are removed.
            _positionTimer.Dispose();
            _persistTimer.Dispose();
            CancelSleepTimer();
            try
            {
                _player.MediaEnded -= OnMediaEnded;
                _player.CurrentStateChanged -= OnPlayerStateChanged;
                _player.Dispose();
            }
            catch { }
        }
    }
}
