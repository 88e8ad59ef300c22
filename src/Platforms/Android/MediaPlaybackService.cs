/*
 * Runs audio playback as an Android foreground service and exposes it to the app as
 * IPlaybackService, owning an ExoPlayer, a MediaSession built on a forwarding wrapper, audio-focus
 * handling and a notification with transport buttons. LoadPlaylistAsync builds an ordered track
 * queue, and Play, Next, Previous and track-end events move _currentIndex through it, each new
 * track going through LoadAndPlay, which posts the ExoPlayer calls to the main thread. Player
 * events come back through PlayerEventListener into SetState, which raises StateChanged and
 * rebuilds the notification. Timers report position every 500 ms and persist it every 5 s while
 * playing. Player calls are guarded on null, so they do nothing until OnCreate has built the
 * player.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using MegaPlayer.Models;
using MegaPlayer.Services;
using Microsoft.Extensions.DependencyInjection;
using AndroidX.Core.App;
using AndroidX.Media3.Common;
using AndroidX.Media3.Common.Text;
using AndroidX.Media3.ExoPlayer;
using AndroidX.Media3.Session;
using Java.IO;

namespace MegaPlayer.Platforms.Android;

/// <summary>
/// The intent filter carries the action name that Media3 controllers use to look up a session
/// service, and the foreground type matches the one passed to StartForeground on API 29 and later.
/// </summary>
[Service(Exported = true, ForegroundServiceType = ForegroundService.TypeMediaPlayback)]
[IntentFilter(new[] { "androidx.media3.session.MediaSessionService" })]
public class MediaPlaybackService : global::Android.App.Service, IPlaybackService
{
    // These actions go on the notification buttons built in ShowNotification and are dispatched in
    // OnStartCommand; ActionStop is handled there but is not put on any notification button.
    public const string ActionPlay = "com.briroren.megaplayer.PLAY";
    public const string ActionPause = "com.briroren.megaplayer.PAUSE";
    public const string ActionNext = "com.briroren.megaplayer.NEXT";
    public const string ActionPrevious = "com.briroren.megaplayer.PREVIOUS";
    public const string ActionStop = "com.briroren.megaplayer.STOP";
    // The idle notification and every track notification are posted under this one id, so each
    // call replaces the foreground notification instead of adding another.
    public const int NotificationId = 1001;
    // The channel registered in CreateNotificationChannel and every notification builder use this
    // same id, so all notifications land in that channel.
    public const string ChannelId = "megaplayer_playback_v2";

    // _player is the real ExoPlayer and receives the listener, while _sessionPlayer wraps it and
    // is the player the MediaSession exposes.
    private IExoPlayer? _player;
    private QueueAwareForwardingPlayer? _sessionPlayer;
    private PlayerEventListener? _eventListener;
    private MediaSession? _mediaSession;
    private AudioFocusManager? _audioFocusManager;
    private IBinder? _binder;

    // _currentIndex indexes _queue, and CurrentTrack returns null whenever it is out of range.
    // _history holds the indexes left by Next or by a track ending, and Previous reads it.
    private Playlist? _currentPlaylist;
    private List<Track> _queue = new();
    private int _currentIndex;
    private PlaybackMode _mode;
    // This is rebuilt whenever SmartShuffle is active and is stored as-is by SaveStateNow.
    private List<int> _shuffleQueue = new();
    private List<int> _history = new();
    // This is set only when the last track of an ordered queue ends, and it makes the next Play
    // restart from the first track instead of resuming.
    private bool _playlistEndedNaturally;
    // These two fields record the latest LoadAndPlay request before it is dispatched, so a player
    // error can reload the same track once with minimal metadata.
    private Track? _lastLoadTrack;
    private bool _lastLoadUsedMinimalMetadata;

    // The System.Threading timers fire on pool threads, and every callback posts its work to the
    // main thread before it touches the player or raises events.
    private Timer? _positionTimer;
    private Timer? _sleepTimer;
    private Timer? _positionSaveTimer;
    private float _playbackSpeed = 1.0f;

    private ITrackPositionService? _positionService;
    private IStateService? _stateService;

    public PlayerState CurrentState { get; private set; }

    // This returns null for an empty queue or an index past the end, for example startIndex 5 on a
    // three-track playlist.
    public Track? CurrentTrack =>
        _currentIndex >= 0 && _currentIndex < _queue.Count ? _queue[_currentIndex] : null;

    public long PositionMs => _player?.CurrentPosition ?? 0;
    public long DurationMs => _player?.Duration ?? 0;
    // Before the audio focus manager exists, the getter reports true and the setter drops the
    // value.
    public bool DontInterruptEnabled
    {
        get => _audioFocusManager?.DontInterruptEnabled ?? true;
        set { if (_audioFocusManager != null) _audioFocusManager.DontInterruptEnabled = value; }
    }
    public PlaybackMode Mode => _mode;

    public event EventHandler<PlayerState>? StateChanged;
    public event EventHandler<long>? PositionChanged;
    public event EventHandler<Track>? TrackChanged;
    public event EventHandler? SleepTimerFired;

    public float PlaybackSpeed
    {
        get => _playbackSpeed;
        set
        {
            // Values outside the range are clamped, so 0.5 becomes 1.0 and 3.0 becomes 2.0.
            // LoadAndPlay applies the stored speed again on each new item.
            _playbackSpeed = Math.Clamp(value, 1.0f, 2.0f);
            _player?.SetPlaybackSpeed(_playbackSpeed);
        }
    }

    public override void OnCreate()
    {
        base.OnCreate();

        var services = Microsoft.Maui.IPlatformApplication.Current?.Services;
        // Without the MAUI service provider, the service still posts a notification so that it
        // meets the foreground start deadline noted below, and then stops itself.
        if (services is null)
        {
            CreateNotificationChannel();
            ShowIdleNotification();
            StopSelf();
            return;
        }

        _positionService = services.GetService<ITrackPositionService>();
        _stateService = services.GetService<IStateService>();

        // Build ExoPlayer
        _player = new global::AndroidX.Media3.ExoPlayer.ExoPlayerBuilder(this).Build();

        // Set audio attributes
        var audioAttributes = new global::AndroidX.Media3.Common.AudioAttributes.Builder()
            .SetContentType(C.AudioContentTypeMusic)!
            .SetUsage(C.UsageMedia)!
            .Build();
        // Passing false leaves focus handling out of ExoPlayer, because AudioFocusManager requests
        // and abandons focus itself.
        _player?.SetAudioAttributes(audioAttributes, false);

        // Wire up player listener
        _sessionPlayer = new QueueAwareForwardingPlayer(_player, this);

        // The listener is attached to the raw player, so state callbacks come from ExoPlayer
        // directly whichever player controllers drive.
        _eventListener = new PlayerEventListener(this);
        _player?.AddListener(_eventListener);

        // Wire up audio focus
        _audioFocusManager = new AudioFocusManager(
            this,
            _player,
            onPhoneCallEnded: OnPhoneCallResumeNeeded);

        // Create notification channel and show idle notification BEFORE MediaSession —
        // startForeground() must be called within 5s of onCreate or Android kills the process
        CreateNotificationChannel();
        ShowIdleNotification();

        // Create MediaSession last
        var sessionActivityIntent = PackageManager?.GetLaunchIntentForPackage(PackageName ?? "");
        // The session uses the wrapping player, so media controllers issue their commands through
        // it, and the callback object receives session requests.
        var sessionBuilder = new MediaSession.Builder(this, _sessionPlayer);
        sessionBuilder.SetCallback(new MegaPlayerSessionCallback(this));
        if (sessionActivityIntent is not null)
        {
            // Tapping the media session opens the app's launch activity through an immutable
            // PendingIntent.
            var sessionActivity = global::Android.App.PendingIntent.GetActivity(
                this, 0, sessionActivityIntent,
                global::Android.App.PendingIntentFlags.Immutable);
            if (sessionActivity is not null)
            {
                sessionBuilder.SetSessionActivity(sessionActivity);
            }
        }
        _mediaSession = sessionBuilder.Build();

        // The timers start only after the player and session exist, because their callbacks read
        // player state.
        StartPositionTimer();
        StartPositionSaveTimer();
    }

    public override IBinder? OnBind(Intent? intent)
    {
        // Each bind creates a new LocalBinder, and clients use it to reach this instance directly.
        _binder = new LocalBinder(this);
        return _binder;
    }

    public override StartCommandResult OnStartCommand(Intent? intent, StartCommandFlags flags, int startId)
    {
        // Intents with a null action or an unknown action are ignored.
        switch (intent?.Action)
        {
            case ActionPlay: Play(); break;
            case ActionPause: Pause(); break;
            case ActionNext: Next(); break;
            case ActionPrevious: Previous(); break;
            case ActionStop: ShutdownCompletely(); break;
        }
        // NotSticky means Android does not recreate the service on its own after killing it.
        return StartCommandResult.NotSticky;
    }

    public override void OnDestroy()
    {
        // State is saved before the player is released, because SaveStateNow reads the position
        // from the player.
        SaveStateNow();
        RemoveForegroundNotification();
        _positionTimer?.Dispose();
        _positionSaveTimer?.Dispose();
        _sleepTimer?.Dispose();
        _audioFocusManager?.AbandonFocus();
        _audioFocusManager?.Dispose();
        _mediaSession?.Release();
        if (_eventListener != null) _player?.RemoveListener(_eventListener);
        _player?.Release();
        base.OnDestroy();
    }

    public override void OnTaskRemoved(Intent? rootIntent)
    {
        // The process is killed below before OnDestroy can run, so the state is saved here.
        SaveStateNow();
        // ShutdownCompletely stops the player, which also saves the position, drops the
        // notification and calls StopSelf before the process is killed.
        ShutdownCompletely();
        base.OnTaskRemoved(rootIntent);
        global::Android.OS.Process.KillProcess(global::Android.OS.Process.MyPid());
    }

    public void ShutdownCompletely()
    {
        // The sleep timer is cancelled first so that a pending timer cannot later call Pause on a
        // stopped service.
        CancelSleepTimer();
        Stop();
        RemoveForegroundNotification();
        StopSelf();
    }

    private void RemoveForegroundNotification()
    {
        try
        {
            // API 24 and later take the flag form, and older versions use the bool overload.
            // Exceptions are swallowed so shutdown continues even when the service is not in the
            // foreground.
            if (OperatingSystem.IsAndroidVersionAtLeast(24))
                StopForeground(StopForegroundFlags.Remove);
            else
#pragma warning disable CA1422
                StopForeground(true);
#pragma warning restore CA1422
        }
        catch (Exception) { }
    }

    // This completes synchronously. The actual load is only posted to the main thread, so the
    // returned task finishes before playback begins.
    public Task LoadPlaylistAsync(Playlist playlist, int startIndex = 0, long startPositionMs = 0)
    {
        _currentPlaylist = playlist;
        _currentIndex = startIndex;
        // A new playlist starts with empty history and clears the ended flag, so Previous and Play
        // cannot act on indexes from the previous queue.
        _history = new List<int>();
        _playlistEndedNaturally = false;

        _queue = PlaybackQueueBuilder.BuildOrderedQueue(playlist);
        if (_mode == PlaybackMode.SmartShuffle)
            _shuffleQueue = PlaybackQueueBuilder.BuildShuffleQueue(_queue.Count, startIndex);

        var startTrack = _queue.ElementAtOrDefault(_currentIndex);
        // When startIndex is past the end of the queue, nothing plays, but _currentIndex keeps
        // that value, so CurrentTrack stays null.
        if (startTrack is null)
            return Task.CompletedTask;

        var clampedStart = PlaybackStartPosition.Clamp(startPositionMs, startTrack);
        LoadAndPlay(startTrack, clampedStart);
        return Task.CompletedTask;
    }

    public void Play()
    {
        if (_player == null) return;

        // A paused track resumes where it stopped, without reloading. A playlist that ran to its end
        // also reports Paused once the player stops, so it goes on to the restart below.
        if (CurrentState == PlayerState.Paused && !_playlistEndedNaturally)
        {
            _audioFocusManager?.RequestFocus();
            _player?.Play();
            return;
        }

        // The restart clears history, returns to index 0 and rebuilds the shuffle queue, and then
        // plays the first queue entry from the start even in SmartShuffle.
        if (_playlistEndedNaturally && _queue.Count > 0)
        {
            _playlistEndedNaturally = false;
            _history = new List<int>();
            _currentIndex = 0;
            if (_mode == PlaybackMode.SmartShuffle)
                _shuffleQueue = PlaybackQueueBuilder.BuildShuffleQueue(_queue.Count, -1);

            LoadAndPlay(_queue[_currentIndex], 0);
            return;
        }

        if (CurrentTrack != null)
        {
            _audioFocusManager?.RequestFocus();
            // A player in the ended state does not start again on Play, so the current track is
            // reloaded from 0.
            if (_player?.PlaybackState == Player.StateEnded)
                LoadAndPlay(CurrentTrack, 0);
            else
                _player?.Play();
        }
    }

    // Pause does not set the state itself: Paused arrives through OnIsPlayingChanged once the
    // player stops playing.
    public void Pause()
    {
        _player?.Pause();
        _audioFocusManager?.AbandonFocus();
        SaveCurrentPosition();
    }

    // Unlike Pause, Stop sets Stopped at once. The listener may then report the player's move to
    // idle through SetState(Idle).
    public void Stop()
    {
        _player?.Stop();
        _audioFocusManager?.AbandonFocus();
        SaveCurrentPosition();
        SetState(PlayerState.Stopped);
    }

    public void SeekTo(long positionMs)
    {
        _player?.SeekTo(positionMs);
    }

    // Both checks pass whenever a current track exists, because Next wraps around and Previous can
    // always fall back to seeking to 0.
    internal bool CanSkipToNext() => _queue.Count > 0 && CurrentTrack != null;

    internal bool CanSkipToPrevious() => _queue.Count > 0 && CurrentTrack != null;

    public void Next()
    {
        if (_queue.Count == 0) return;
        // Any manual skip clears the ended flag, so a later Play continues from the chosen track
        // instead of restarting the queue.
        _playlistEndedNaturally = false;

        // Record current track in history before moving on
        if (_currentIndex >= 0 && _currentIndex < _queue.Count)
            _history.Add(_currentIndex);

        SaveCurrentPosition();
        // In SmartShuffle with 5 tracks and current index 2, Random.Next(4) yields 0 to 3, adding
        // 3 gives 3 to 6, and mod 5 gives 3, 4, 0 or 1, so the pick is never 2. In order, index 4
        // of 5 wraps to 0.
        if (_mode == PlaybackMode.SmartShuffle)
            _currentIndex = _queue.Count > 1
                ? (Random.Shared.Next(_queue.Count - 1) + _currentIndex + 1) % _queue.Count
                : 0;
        else
            _currentIndex = (_currentIndex + 1) % _queue.Count;

        LoadAndPlay(_queue[_currentIndex], 0);
    }

    public void Previous()
    {
        if (_queue.Count == 0) return;
        // An ended player reports position 0, so the resolver does not treat the end of the track
        // as a position deep into it.
        long positionMs = _player?.PlaybackState == Player.StateEnded ? 0 : PositionMs;
        int? targetIndex = PlaybackQueueBuilder.ResolvePreviousTrackIndex(
            _currentIndex,
            _queue.Count,
            positionMs,
            _mode == PlaybackMode.SmartShuffle,
            _history);

        // A null target means the current track is restarted from the beginning instead of
        // changing tracks.
        if (targetIndex == null)
        {
            SeekTo(0);
            return;
        }

        // For SmartShuffle: drop the history entry being returned to
        if (_mode == PlaybackMode.SmartShuffle && _history.Count > 0)
            _history.RemoveAt(_history.Count - 1);

        SaveCurrentPosition();
        _currentIndex = targetIndex.Value;
        LoadAndPlay(_queue[_currentIndex], 0);
    }

    // Changing mode rebuilds the queue from the playlist but keeps _currentIndex and _history as
    // they are, and the track that is playing is not reloaded.
    public void SetMode(PlaybackMode mode)
    {
        _mode = mode;

        if (_currentPlaylist is null)
            return;

        _queue = PlaybackQueueBuilder.BuildOrderedQueue(_currentPlaylist);
        if (mode == PlaybackMode.SmartShuffle)
            _shuffleQueue = PlaybackQueueBuilder.BuildShuffleQueue(_queue.Count, _currentIndex);
    }

    public void StartSleepTimer(int minutes)
    {
        _sleepTimer?.Dispose();
        // A value of zero or less only cancels the existing timer, and any positive value replaces
        // it, so at most one sleep timer is ever pending.
        if (minutes <= 0) return;

        // The timer is one-shot. Pausing and raising the event happen on the main thread, and the
        // timer then disposes itself and clears the field.
        _sleepTimer = new Timer(_ =>
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                Pause();
                SleepTimerFired?.Invoke(this, EventArgs.Empty);
                _sleepTimer?.Dispose();
                _sleepTimer = null;
            });
        }, null, TimeSpan.FromMinutes(minutes), Timeout.InfiniteTimeSpan);
    }

    public void CancelSleepTimer()
    {
        _sleepTimer?.Dispose();
        _sleepTimer = null;
    }

    private void LoadAndPlay(Track track, long startPositionMs, bool minimalMetadata = false)
    {
        if (_player is null)
            return;

        // These are recorded before the work is posted, so an error raised by the player for this
        // item is retried with the right track and mode.
        _lastLoadTrack = track;
        _lastLoadUsedMinimalMetadata = minimalMetadata;

        // All ExoPlayer calls must run on the main thread
        MainThread.BeginInvokeOnMainThread(() =>
        {
            // The player is checked again because it may have been released between posting this
            // work and running it.
            if (_player is null)
                return;

            try
            {
                var filePath = track.FilePath?.Trim() ?? string.Empty;
                if (string.IsNullOrEmpty(filePath))
                    return;

                if (!filePath.StartsWith("content://", StringComparison.OrdinalIgnoreCase) &&
                    !filePath.StartsWith("file://", StringComparison.OrdinalIgnoreCase) &&
                    !new Java.IO.File(filePath).Exists())
                {
                    // The old item is stopped too, so what plays and what is shown stay on this
                    // track.
                    _player?.Stop();
                    SetState(PlayerState.Stopped);
                    TrackChanged?.Invoke(this, track);
                    return;
                }

                // Focus is requested only after the path check, so a missing file never takes
                // focus from other apps.
                _audioFocusManager?.RequestFocus();

                var uri = BuildPlayableUri(filePath);

                var builder = new MediaItem.Builder()
                    .SetUri(uri)
                    .SetMimeType(MimeTypes.AudioMpeg);

                if (!minimalMetadata)
                {
                    var metaBuilder = new MediaMetadata.Builder();
                    metaBuilder.SetTitle(track.DisplayTitle);
                    metaBuilder.SetArtist(track.Artist);
                    metaBuilder.SetAlbumTitle(track.Album);

                    // Artwork is shrunk to at most 256 px on its longest side and re-encoded as
                    // JPEG before it is embedded in the session metadata.
                    var artworkBytes = ScaleArtwork(track.AlbumArtBytes, 256);
                    if (artworkBytes is not null && artworkBytes.Length > 0)
                        metaBuilder.SetArtworkData(artworkBytes, new Java.Lang.Integer(MediaMetadata.PictureTypeFrontCover));

                    builder.SetMediaMetadata(metaBuilder.Build());
                }

                var mediaItem = builder.Build();
                var clampedStart = PlaybackStartPosition.Clamp(startPositionMs, track);

                // Must be on main thread — ExoPlayer asserts this
                _player?.SetMediaItem(mediaItem);
                _player?.Prepare();
                _player?.SetPlaybackSpeed(_playbackSpeed);
                // A clamped start of 0 skips the seek, so the track plays from its beginning.
                if (clampedStart > 0)
                    _player?.SeekTo(clampedStart);
                _player?.Play();

                // TrackChanged and the notification come before the player reports playing, so the
                // notification first shows Play until SetState rebuilds it.
                TrackChanged?.Invoke(this, track);
                ShowNotification();
            }
            catch (Exception)
            {
                // A first failure reloads the same track from 0 without metadata. Only a failure
                // of that minimal load sets Stopped, so retries cannot recurse.
                if (!minimalMetadata)
                {
                    LoadAndPlay(track, 0, minimalMetadata: true);
                    return;
                }

                SetState(PlayerState.Stopped);
            }
        });
    }

    private static global::Android.Net.Uri BuildPlayableUri(string filePath)
    {
        // Strings that already carry a URI scheme are parsed as they are, and bare paths are
        // turned into file URIs.
        if (filePath.StartsWith("content://", StringComparison.OrdinalIgnoreCase) ||
            filePath.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
            return global::Android.Net.Uri.Parse(filePath)!;

        var file = new Java.IO.File(filePath);
        return global::Android.Net.Uri.FromFile(file)!;
    }

    private void RetryPlaybackAfterError()
    {
        // This is called on each player error. The first error for a full-metadata load reloads
        // with minimal metadata from 0, and an error on a minimal load ends in Stopped.
        var track = _lastLoadTrack;
        if (track is null)
            return;

        if (!_lastLoadUsedMinimalMetadata)
        {
            LoadAndPlay(track, 0, minimalMetadata: true);
            return;
        }

        SetState(PlayerState.Stopped);
    }

    private static byte[]? ScaleArtwork(byte[]? bytes, int maxPx)
    {
        // Null or empty input, undecodable bytes or any exception return null, and LoadAndPlay
        // then sets no artwork.
        if (bytes is null || bytes.Length == 0) return null;

        try
        {
            var original = global::Android.Graphics.BitmapFactory.DecodeByteArray(bytes, 0, bytes.Length);
            if (original is null) return null;

            global::Android.Graphics.Bitmap scaled;
            if (original.Width > maxPx || original.Height > maxPx)
            {
                // The one ratio keeps the aspect: 1000x500 with maxPx 256 gives min(0.256, 0.512)
                // = 0.256 and so 256x128. Math.Max keeps thin images valid, since 3000x5 would
                // round its height to 0 and it becomes 1 instead.
                var ratio = Math.Min((float)maxPx / original.Width, (float)maxPx / original.Height);
                var newWidth = Math.Max(1, (int)(original.Width * ratio));
                var newHeight = Math.Max(1, (int)(original.Height * ratio));
                scaled = global::Android.Graphics.Bitmap.CreateScaledBitmap(original, newWidth, newHeight, true);
                original.Recycle();
            }
            else
            {
                scaled = original;
            }

            using var stream = new System.IO.MemoryStream();
            // Images already within the limit skip scaling but are still re-encoded at JPEG
            // quality 85. Each bitmap is recycled once its bytes have been taken.
            scaled.Compress(global::Android.Graphics.Bitmap.CompressFormat.Jpeg, 85, stream);
            scaled.Recycle();
            return stream.ToArray();
        }
        catch
        {
            return null;
        }
    }

    private void OnTrackEnded()
    {
        // The running position is saved first and then 0 is saved for the finished track, so it
        // starts from the beginning when it is next opened.
        SaveCurrentPosition();
        if (CurrentTrack != null)
            _positionService?.SavePositionAsync(CurrentTrack.FilePath, 0);

        // Push current track to history so Previous can retrace
        if (_currentIndex >= 0 && _currentIndex < _queue.Count)
            _history.Add(_currentIndex);

        // SmartShuffle never reaches an end and keeps picking tracks, while ordered playback stops
        // after the last index.
        if (_mode == PlaybackMode.SmartShuffle)
        {
            AdvanceShuffle();
            return;
        }

        if (_currentIndex < _queue.Count - 1)
        {
            _currentIndex++;
            LoadAndPlay(_queue[_currentIndex], 0);
        }
        else
        {
            // Setting this flag makes the next Play restart the queue from index 0 instead of
            // resuming the ended track.
            _playlistEndedNaturally = true;
            SetState(PlayerState.Stopped);
        }
    }

    private void AdvanceShuffle()
    {
        // Pick a random next track. This uses the same pick as Next in SmartShuffle, so it never
        // lands on the current index when the queue has two or more tracks.
        _currentIndex = _queue.Count > 1
            ? (Random.Shared.Next(_queue.Count - 1) + _currentIndex + 1) % _queue.Count
            : 0;
        LoadAndPlay(_queue[_currentIndex], 0);
    }

    private int GetNextIndex()
        => PlaybackQueueBuilder.GetNextIndex(
            _currentIndex,
            _queue.Count,
            _mode == PlaybackMode.SmartShuffle,
            _shuffleQueue);

    private void SetState(PlayerState state)
    {
        // The property is updated before the event is raised, so handlers that read CurrentState
        // see the new value.
        CurrentState = state;
        StateChanged?.Invoke(this, state);
        // The notification is first built before the player reports playing, so its Play/Pause
        // button is rebuilt on every state change.
        ShowNotification();
    }

    private void SaveCurrentPosition()
    {
        // Without a track or a player, nothing is saved. The save task is not awaited, so its
        // outcome is not observed here.
        var track = CurrentTrack;
        if (track is null || _player is null)
            return;

        var position = _player.CurrentPosition;
        _positionService?.SavePositionAsync(track.FilePath, position);
    }

    private void SaveStateNow()
    {
        SaveCurrentPosition();
        // Full state is written only once a playlist has been loaded. Position and mode come from
        // the live fields, and ShufflePlayed is always stored empty.
        if (_stateService != null && _currentPlaylist != null)
        {
            var state = new PlaybackState
            {
                CurrentPlaylistId = _currentPlaylist.Id,
                CurrentTrackIndex = _currentIndex,
                CurrentPositionMs = PositionMs,
                Mode = _mode,
                ShuffleQueue = _shuffleQueue.ToList(),
                ShufflePlayed = new List<int>(),
                DontInterruptEnabled = DontInterruptEnabled
            };
            _ = _stateService.SaveStateAsync(state);
        }
    }

    private void StartPositionTimer()
    {
        // Ticks start at once and repeat every 500 ms, but PositionChanged fires only while the
        // state is Playing.
        _positionTimer = new Timer(_ =>
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                if (CurrentState == PlayerState.Playing)
                    PositionChanged?.Invoke(this, PositionMs);
            });
        }, null, TimeSpan.Zero, TimeSpan.FromMilliseconds(500));
    }

    private void StartPositionSaveTimer()
    {
        // The first save runs after 5 s and then every 5 s, only while playing, which limits how
        // much progress an abrupt kill can lose.
        _positionSaveTimer = new Timer(_ =>
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                if (CurrentState == PlayerState.Playing)
                    SaveCurrentPosition();
            });
        }, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
    }

    private void OnPhoneCallResumeNeeded()
    {
        // This resumes only when the state is still Paused after the call, so playback the user
        // stopped or already restarted is left alone.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            if (CurrentState == PlayerState.Paused)
                Play();
        });
    }

    private void CreateNotificationChannel()
    {
        // Notification channels exist only from API 26 (O) on, so older versions skip this step,
        // and the low importance keeps the notification silent.
        if (Build.VERSION.SdkInt < BuildVersionCodes.O)
            return;

        var channel = new NotificationChannel(ChannelId, "MegaPlayer Playback",
            NotificationImportance.Low)
        {
            Description = "Audio playback controls"
        };
        channel.SetShowBadge(false);

        var manager = (NotificationManager?)GetSystemService(NotificationService);
        manager?.CreateNotificationChannel(channel);
    }

    private void ShowIdleNotification()
    {
        // The idle notification carries no actions. It exists only so the service can enter the
        // foreground before any track is loaded.
        var builder = new NotificationCompat.Builder(this, ChannelId)
            .SetSmallIcon(global::Android.Resource.Drawable.IcMediaPlay)
            .SetContentTitle("MegaPlayer")
            .SetContentText("Ready")
            .SetOngoing(true)
            .SetVisibility(NotificationCompat.VisibilityPublic)
            .SetBadgeIconType(NotificationCompat.BadgeIconNone);

        CallStartForeground(builder.Build()!);
    }

    private void ShowNotification()
    {
        var track = CurrentTrack;
        var builder = new NotificationCompat.Builder(this, ChannelId)
            .SetSmallIcon(global::Android.Resource.Drawable.IcMediaPlay)
            .SetContentTitle(track?.DisplayTitle ?? "MegaPlayer")
            .SetContentText(track?.Artist ?? string.Empty)
            .SetOngoing(true)
            .SetVisibility(NotificationCompat.VisibilityPublic)
            .SetBadgeIconType(NotificationCompat.BadgeIconNone);

        // Each PendingIntent has its own request code and action, so the four button intents stay
        // distinct.
        var prevIntent = PendingIntent.GetService(this, 0,
            new Intent(this, typeof(MediaPlaybackService)).SetAction(ActionPrevious),
            PendingIntentFlags.Immutable);
        var pauseIntent = PendingIntent.GetService(this, 1,
            new Intent(this, typeof(MediaPlaybackService)).SetAction(ActionPause),
            PendingIntentFlags.Immutable);
        var playIntent = PendingIntent.GetService(this, 2,
            new Intent(this, typeof(MediaPlaybackService)).SetAction(ActionPlay),
            PendingIntentFlags.Immutable);
        var nextIntent = PendingIntent.GetService(this, 3,
            new Intent(this, typeof(MediaPlaybackService)).SetAction(ActionNext),
            PendingIntentFlags.Immutable);

        builder.AddAction(global::Android.Resource.Drawable.IcMediaPrevious, "Previous", prevIntent);
        // The middle button follows CurrentState, showing Pause only while playing and Play for
        // every other state.
        if (CurrentState == PlayerState.Playing)
            builder.AddAction(global::Android.Resource.Drawable.IcMediaPause, "Pause", pauseIntent);
        else
            builder.AddAction(global::Android.Resource.Drawable.IcMediaPlay, "Play", playIntent);
        builder.AddAction(global::Android.Resource.Drawable.IcMediaNext, "Next", nextIntent);

        CallStartForeground(builder.Build()!);
    }

    private void CallStartForeground(global::Android.App.Notification notification)
    {
        try
        {
            // API 29 and later receive the media-playback type explicitly. Any failure is
            // swallowed, and playback continues without foreground status.
            if (OperatingSystem.IsAndroidVersionAtLeast(29))
                StartForeground(NotificationId, notification, ForegroundService.TypeMediaPlayback);
            else
                StartForeground(NotificationId, notification);
        }
        catch (Exception)
        {
            // Foreground service could not be started — continue without foreground
        }
    }

    // ExoPlayer callback bridge
    private class PlayerEventListener : Java.Lang.Object, IPlayerListener
    {
        private readonly MediaPlaybackService _service;

        public PlayerEventListener(MediaPlaybackService service) => _service = service;

        /// <summary>
        /// Only ended and idle are handled here, and ended drives the automatic advance through
        /// OnTrackEnded.
        /// </summary>
        public void OnPlaybackStateChanged(int playbackState)
        {
            switch (playbackState)
            {
                // Buffering and ready are ignored here, because playing and paused come from
                // OnIsPlayingChanged.
                case Player.StateEnded:
                    _service.OnTrackEnded();
                    break;
                case Player.StateIdle:
                    _service.SetState(PlayerState.Idle);
                    break;
            }
        }

        public void OnIsPlayingChanged(bool isPlaying)
        {
            // Every Playing and Paused state comes from here, including the pauses caused by audio
            // focus loss and by the sleep timer.
            _service.SetState(isPlaying ? PlayerState.Playing : PlayerState.Paused);
        }

        public void OnPlayerError(PlaybackException? error)
        {
            // The error details are not used, and recovery depends only on how the last load was
            // made.
            _service.RetryPlaybackAfterError();
        }

        // All remaining IPlayerListener methods — no-op
        public void OnAudioAttributesChanged(AudioAttributes? e) { }
        /// <summary>
        /// These callbacks are part of the listener interface but have no effect on the service.
        /// </summary>
        public void OnAudioSessionIdChanged(int e) { }
        public void OnAvailableCommandsChanged(PlayerCommands? e) { }
        public void OnCues(CueGroup? e) { }
        public void OnCuesDeprecated(IList<Cue>? e) { }
        public void OnDeviceInfoChanged(DeviceInfo? e) { }
        public void OnDeviceVolumeChanged(int volume, bool muted) { }
        public void OnEvents(IPlayer? p, PlayerEvents? e) { }
        public void OnIsLoadingChanged(bool e) { }
        public void OnLoadingChanged(bool e) { }
        public void OnMaxSeekToPreviousPositionChanged(long e) { }
        public void OnMediaItemTransition(MediaItem? e, int reason) { }
        public void OnMediaMetadataChanged(MediaMetadata? e) { }
        public void OnMetadata(global::AndroidX.Media3.Common.Metadata? e) { }
        public void OnPlayWhenReadyChanged(bool e, int reason) { }
        public void OnPlaybackParametersChanged(PlaybackParameters? e) { }
        public void OnPlaybackSuppressionReasonChanged(int e) { }
        public void OnPlayerErrorChanged(PlaybackException? e) { }
        public void OnPlayerStateChanged(bool e, int playbackState) { }
        public void OnPlaylistMetadataChanged(MediaMetadata? e) { }
        public void OnPositionDiscontinuity(PlayerPositionInfo? a, PlayerPositionInfo? b, int reason) { }
        public void OnRenderedFirstFrame() { }
        public void OnRepeatModeChanged(int repeatMode) { }
        public void OnSeekBackIncrementChanged(long e) { }
        public void OnSeekForwardIncrementChanged(long e) { }
        public void OnShuffleModeEnabledChanged(bool e) { }
        public void OnSkipSilenceEnabledChanged(bool e) { }
        public void OnSurfaceSizeChanged(int w, int h) { }
        public void OnTimelineChanged(Timeline? e, int reason) { }
        public void OnTrackSelectionParametersChanged(TrackSelectionParameters? e) { }
        public void OnTracksChanged(Tracks? e) { }
        public void OnVideoSizeChanged(VideoSize? e) { }
        public void OnVolumeChanged(float e) { }
    }

    // Local service binder
    public class LocalBinder : Binder
    {
        /// <summary>
        /// Bound clients in the same process use this to call the service's members directly.
        /// </summary>
        public MediaPlaybackService Service { get; }
        public LocalBinder(MediaPlaybackService service) => Service = service;
    }
}
