/*
 * Mirrors a playback service into bindable properties for a now-playing screen and sends user
 * commands back to it. The constructor subscribes to four service events, then seeds the view from
 * the track and state already playing. Each handler posts its updates to the main thread. A seek
 * flag, set by StartSeek and cleared by Seek, keeps position ticks from moving the seek slider
 * while it is held. The speed slider snaps to five steps, drives the player and is saved to
 * preferences; Dispose removes the event handlers.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Threading.Tasks;
using MegaPlayer.Models;
using MegaPlayer.Services;

namespace MegaPlayer.ViewModels;

public partial class NowPlayingViewModel : ObservableObject, IDisposable
{
    private readonly IPlaybackService _playback;
    private readonly IStateService _stateService;
    private readonly IPreferencesStore _prefs;

    [ObservableProperty]
    private Track?           _currentTrack;

    [ObservableProperty]
    private byte[]?          _albumArtThumbnail;

    [ObservableProperty]
    private PlayerState      _playerState;

    [ObservableProperty]
    private double           _positionMs;

    /// <summary>
    /// Starts at 1 so PositionFraction and the seek math never divide by zero before a track loads.
    /// </summary>
    [ObservableProperty]
    private double           _durationMs = 1;

    [ObservableProperty]
    private bool             _dontInterruptEnabled = true;

    [ObservableProperty]
    private string           _sleepTimerLabel = "Sleep";

    [ObservableProperty]
    private PlaybackMode     _currentMode;

    [ObservableProperty]
    private double           _speedSliderValue;

    [ObservableProperty]
    private double           _seekPositionFraction;

    /// <summary>
    /// True between StartSeek and Seek; while set, position ticks leave SeekPositionFraction alone
    /// so a drag is not pulled back.
    /// </summary>
    private bool _isSeeking;
    /// <summary>
    /// Guards against re-entry, since the speed handler assigns SpeedSliderValue itself and so
    /// raises its own change again.
    /// </summary>
    private bool _speedUpdateInProgress;

    public double PositionFraction =>
        DurationMs > 0 ? PositionMs / DurationMs : 0;

    public string PositionDisplay => FormatMs((long)PositionMs);
    public string DurationDisplay => FormatMs((long)DurationMs);
    public bool   IsPlaying       => PlayerState == PlayerState.Playing;

    private static readonly float[] SpeedSteps = new float[] { 1.0f, 1.25f, 1.5f, 1.75f, 2.0f };

    public string SpeedDisplay
    {
        get
        {
            // Math.Round rounds halves to even, so 2.5 gives 2; e.g. 2.6 rounds to 3, which shows
            // "1.75x".
            int idx = (int)System.Math.Clamp(System.Math.Round(SpeedSliderValue), 0, 4);
            return $"{SpeedSteps[idx]:0.00}x";
        }
    }

    public NowPlayingViewModel(
        IPlaybackService playback,
        IStateService    stateService,
        IPreferencesStore prefs)
    {
        _playback     = playback;
        _stateService = stateService;
        _prefs        = prefs;

        _playback.StateChanged    += OnStateChanged;
        _playback.PositionChanged += OnPositionChanged;
        _playback.TrackChanged    += OnTrackChanged;
        _playback.SleepTimerFired += OnSleepTimerFired;

        // Setting the property runs OnDontInterruptEnabledChanged, which passes the value back to
        // playback.
        DontInterruptEnabled = playback.DontInterruptEnabled;
        // Playback can start before this singleton is first asked for, as when the last session
        // is restored at start, so it begins from what is already playing.
        OnTrackChanged(this, playback.CurrentTrack);
        OnStateChanged(this, playback.CurrentState);

        // Restore saved speed (snapped to nearest 0.25 step)
        float savedSpeed  = System.Math.Clamp(_prefs.Get<float>("playback_speed", 1.0f), 1.0f, 2.0f);
        // Example: a saved 1.6 gives (1.6 - 1.0) / 0.25 = 2.4, which rounds to index 2, i.e. 1.5x.
        int   savedIndex  = (int)System.Math.Round((savedSpeed - 1.0f) / 0.25f);
        // Writes the field, not the property, so the change handler does not run and preferences
        // are not rewritten; the speed is applied to playback directly below.
        _speedSliderValue = System.Math.Clamp(savedIndex, 0, 4);
        _playback.PlaybackSpeed = SpeedSteps[(int)_speedSliderValue];
    }

    private void OnStateChanged(object? sender, PlayerState state)
        => MainThread.BeginInvokeOnMainThread(() =>
        {
            PlayerState = state;
            // IsPlaying is computed from PlayerState, so it needs its own notification.
            OnPropertyChanged(nameof(IsPlaying));
        });

    private void OnPositionChanged(object? sender, long ms)
        => MainThread.BeginInvokeOnMainThread(() =>
        {
            PositionMs       = ms;
            // Duration is re-read from the service on each tick and floored at 1; a reported 0
            // becomes 1.
            DurationMs       = System.Math.Max(1, _playback.DurationMs);
            if (!_isSeeking)
                SeekPositionFraction = DurationMs > 0 ? PositionMs / DurationMs : 0;
            OnPropertyChanged(nameof(PositionFraction));
            OnPropertyChanged(nameof(PositionDisplay));
            OnPropertyChanged(nameof(DurationDisplay));
        });

    private void OnTrackChanged(object? sender, Track? track)
    {
        // The art is checked on the calling thread before posting, and an empty array becomes null
        // so the view shows no image.
        var thumb = ArtOrNull(track?.AlbumArtBytes);
        MainThread.BeginInvokeOnMainThread(() =>
        {
            CurrentTrack = track;
            AlbumArtThumbnail = thumb;
            PositionMs = 0;
            // Track metadata gives the duration until the next position tick replaces it with the
            // service's value; no track gives 1.
            DurationMs = track?.Duration.TotalMilliseconds ?? 1;
            SeekPositionFraction = 0;
            OnPropertyChanged(nameof(PositionFraction));
            OnPropertyChanged(nameof(PositionDisplay));
            OnPropertyChanged(nameof(DurationDisplay));
        });
    }

    private static byte[]? ArtOrNull(byte[]? bytes)
        => bytes is { Length: > 0 } ? bytes : null;

    private void OnSleepTimerFired(object? sender, EventArgs e)
        => MainThread.BeginInvokeOnMainThread(() => SleepTimerLabel = "Sleep");

    [RelayCommand]
    private void PlayPause()
    {
        // Decides from the last state posted to the main thread.
        if (IsPlaying) _playback.Pause();
        else           _playback.Play();
    }

    [RelayCommand]
    private void Next()     => _playback.Next();

    [RelayCommand]
    private void Previous() => _playback.Previous();

    [RelayCommand]
    private void StartSeek() => _isSeeking = true;

    [RelayCommand]
    private void Seek()
    {
        _isSeeking = false;
        // Example: a fraction of 0.5 on a 180000 ms track seeks to 90000 ms.
        var ms = (long)(SeekPositionFraction * DurationMs);
        _playback.SeekTo(ms);
    }

    [RelayCommand]
    private async Task ToggleDontInterrupt()
    {
        DontInterruptEnabled = !DontInterruptEnabled;
        _playback.DontInterruptEnabled = DontInterruptEnabled;
        // The mode is also set on the playlist's page and by the restore at start, so it is taken
        // from playback here.
        CurrentMode = _playback.Mode;
        // Loads the saved state and overwrites only these three fields, so the rest is kept as
        // saved.
        var state = await _stateService.LoadStateAsync();
        state.DontInterruptEnabled = DontInterruptEnabled;
        state.Mode = CurrentMode;
        state.CurrentPositionMs = (long)PositionMs;
        await _stateService.SaveStateAsync(state);
    }

    [RelayCommand]
    private void SetSleepTimer(int minutes)
    {
        // Zero or less cancels; ShowSleepTimerAsync sends 0 for "Off".
        if (minutes <= 0)
        {
            _playback.CancelSleepTimer();
            SleepTimerLabel = "Sleep";
        }
        else
        {
            _playback.StartSleepTimer(minutes);
            SleepTimerLabel = $"{minutes}m";
        }
    }

    [RelayCommand]
    private void SetMode(PlaybackMode mode)
    {
        CurrentMode = mode;
        _playback.SetMode(mode);
    }

    // The CheckBox sets this two-way on its own, so every change goes on to the player.
    partial void OnDontInterruptEnabledChanged(bool value) => _playback.DontInterruptEnabled = value;

    partial void OnSpeedSliderValueChanged(double value)
    {
        if (_speedUpdateInProgress) return;
        _speedUpdateInProgress = true;
        try
        {
            // Example: 1.4 snaps to 1, i.e. 1.25x; assigning the snapped value raises this handler
            // again, which returns early on the flag.
            int snapped = (int)System.Math.Clamp(System.Math.Round(value), 0, 4);
            SpeedSliderValue        = snapped;
            float speed             = SpeedSteps[snapped];
            _playback.PlaybackSpeed = speed;
            _prefs.Set("playback_speed", speed);
            OnPropertyChanged(nameof(SpeedDisplay));
        }
        finally
        {
            _speedUpdateInProgress = false;
        }
    }

    [RelayCommand]
    private async Task ShowSleepTimerAsync()
    {
        const string Cancel = "Cancel";
        var result = await Shell.Current.DisplayActionSheet(
            "Sleep timer", Cancel, "Off", "15 minutes", "30 minutes", "45 minutes", "60 minutes");

        // Cancel or any other result maps to -1, which leaves the timer as it is.
        var minutes = result switch
        {
            "15 minutes" => 15,
            "30 minutes" => 30,
            "45 minutes" => 45,
            "60 minutes" => 60,
            "Off"        => 0,
            _            => -1
        };

        if (minutes >= 0)
            SetSleepTimer(minutes);
    }

    public static string FormatMs(long ms)
    {
        var ts = TimeSpan.FromMilliseconds(ms);
        // Example: 3725000 ms shows as "1:02:05" and 125000 ms as "2:05".
        return ts.TotalHours >= 1
            ? ts.ToString(@"h\:mm\:ss")
            : ts.ToString(@"m\:ss");
    }

    [RelayCommand]
    private async Task NavigateToNowPlaying()
    {
        await Shell.Current.GoToAsync("nowplaying");
    }

    public void Dispose()
    {
        // Removes the handlers so the service's events no longer reach this instance.
        _playback.StateChanged    -= OnStateChanged;
        _playback.PositionChanged -= OnPositionChanged;
        _playback.TrackChanged    -= OnTrackChanged;
        _playback.SleepTimerFired -= OnSleepTimerFired;
    }
}
