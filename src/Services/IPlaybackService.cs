/*
 * The player contract. LoadPlaylistAsync hands it a playlist with a starting index and position in
 * milliseconds, and the transport methods then act on that playlist. The four events report state,
 * position, the current track and a fired sleep timer.
 */
namespace MegaPlayer.Services;

using MegaPlayer.Models;

public interface IPlaybackService
{
    event EventHandler<PlayerState>? StateChanged;
    event EventHandler<long>? PositionChanged;
    event EventHandler<Track?>? TrackChanged;
    event EventHandler? SleepTimerFired;

    PlayerState CurrentState { get; }
    Track? CurrentTrack { get; }
    long DurationMs { get; }
    float PlaybackSpeed { get; set; }
    bool DontInterruptEnabled { get; set; }
    PlaybackMode Mode { get; }

    Task LoadPlaylistAsync(Playlist playlist, int startIndex = 0, long startPositionMs = 0);
    void Play();
    void Pause();
    void Next();
    void Previous();
    void SeekTo(long positionMs);
    void SetMode(PlaybackMode mode);
    void StartSleepTimer(int minutes);
    void CancelSleepTimer();
}
