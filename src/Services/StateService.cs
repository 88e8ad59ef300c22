/*
 * Saves and restores the player's playback state as individual key-value preferences, one key per
 * field. SaveStateAsync writes every field, and LoadStateAsync reads each one back with a default
 * for keys that were never written. The two shuffle lists are stored as JSON arrays of ints. Both
 * methods finish synchronously and return completed tasks.
 */
namespace MegaPlayer.Services;

using MegaPlayer.Models;
using System.Text.Json;

public class StateService : IStateService
{
    private readonly IPreferencesStore _prefs;

    private const string KeyPlaylistId = "current_playlist_id";
    private const string KeyTrackIndex = "current_track_index";
    private const string KeyPositionMs = "current_position_ms";
    private const string KeyMode = "playback_mode";
    private const string KeyShuffleQueue = "shuffle_queue";
    private const string KeyShufflePlayed = "shuffle_played";
    private const string KeyDontInterrupt = "dont_interrupt_enabled";
    private const string KeySleepTimer = "sleep_timer_minutes";

    public StateService(IPreferencesStore prefs)
    {
        _prefs = prefs;
    }

    public Task SaveStateAsync(PlaybackState state)
    {
        // A null playlist id is stored as an empty string, and LoadStateAsync turns an empty
        // string back into null.
        _prefs.Set(KeyPlaylistId, state.CurrentPlaylistId ?? string.Empty);
        _prefs.Set(KeyTrackIndex, state.CurrentTrackIndex);
        // The position is stored as text and parsed back with TryParse, so a missing or unreadable
        // value loads as 0.
        _prefs.Set(KeyPositionMs, state.CurrentPositionMs.ToString());
        // The mode is stored as its integer value and cast back to PlaybackMode on load.
        _prefs.Set(KeyMode, (int)state.Mode);
        _prefs.Set(KeyShuffleQueue, JsonSerializer.Serialize(state.ShuffleQueue));
        _prefs.Set(KeyShufflePlayed, JsonSerializer.Serialize(state.ShufflePlayed));
        _prefs.Set(KeyDontInterrupt, state.DontInterruptEnabled);
        _prefs.Set(KeySleepTimer, state.SleepTimerMinutes);
        return Task.CompletedTask;
    }

    public Task<PlaybackState> LoadStateAsync()
    {
        var state = new PlaybackState
        {
            CurrentPlaylistId = _prefs.Get(KeyPlaylistId, string.Empty) is { Length: > 0 } id ? id : null,
            CurrentTrackIndex = _prefs.Get(KeyTrackIndex, 0),
            CurrentPositionMs = long.TryParse(_prefs.Get(KeyPositionMs, "0"), out var ms) ? ms : 0L,
            Mode = (PlaybackMode)_prefs.Get(KeyMode, 0),
            DontInterruptEnabled = _prefs.Get(KeyDontInterrupt, true),
            SleepTimerMinutes = _prefs.Get(KeySleepTimer, 0)
        };

        var shuffleQueueJson = _prefs.Get(KeyShuffleQueue, "[]");
        var shufflePlayedJson = _prefs.Get(KeyShufflePlayed, "[]");

        // The default "[]" gives an empty list, and a stored JSON "null" also ends up as an empty
        // list through the ?? fallback.
        state.ShuffleQueue = JsonSerializer.Deserialize<List<int>>(shuffleQueueJson) ?? new List<int>();
        state.ShufflePlayed = JsonSerializer.Deserialize<List<int>>(shufflePlayedJson) ?? new List<int>();

        return Task.FromResult(state);
    }
}
