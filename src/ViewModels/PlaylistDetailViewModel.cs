/*
 * Backs a playlist detail screen by loading a playlist by id, listing its tracks in the order the
 * queue builder returns, and starting playback either from a tapped track or from the start. The
 * constructor subscribes to the playback service's TrackChanged event, and each change marks the
 * playing track by file path on the main thread. Dispose removes that subscription. Both play
 * commands apply the selected mode before loading the playlist, then send a navigation message.
 * Load and play errors go to StatusMessage instead of being thrown.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using MegaPlayer.Models;
using MegaPlayer.Services;
using System.Collections.ObjectModel;

namespace MegaPlayer.ViewModels;

public partial class PlaylistDetailViewModel : ObservableObject, IDisposable
{
    private readonly IPlaylistService _playlistService;
    private readonly IPlaybackService _playback;
    private readonly ITrackPositionService _positions;

    [ObservableProperty]
    private Playlist? _playlist;

    [ObservableProperty]
    private ObservableCollection<Track> _tracks = new();

    [ObservableProperty]
    private PlaybackMode _selectedMode;

    [ObservableProperty]
    private string? _currentlyPlayingPath;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    public PlaylistDetailViewModel(IPlaylistService playlistService, IPlaybackService playback, ITrackPositionService positions)
    {
        _playlistService = playlistService;
        _playback = playback;
        _positions = positions;
        // Seeds the path from whatever is already playing, so the list can mark it before any
        // TrackChanged event arrives.
        _currentlyPlayingPath = playback.CurrentTrack?.FilePath;
        _playback.TrackChanged += OnTrackChanged;
    }

    private void OnTrackChanged(object? sender, Track? track)
    {
        // The event may be raised off the UI thread, so bound properties are set on the main
        // thread.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            CurrentlyPlayingPath = track?.FilePath;
            RefreshCurrentTrackHighlight();
        });
    }

    public async Task LoadAsync(string playlistId)
    {
        try
        {
            Playlist = await _playlistService.GetPlaylistAsync(playlistId);
            // A missing playlist leaves Tracks and StatusMessage unchanged.
            if (Playlist is null) return;
            var ordered = PlaybackQueueBuilder.BuildOrderedQueue(Playlist);
            Tracks = new ObservableCollection<Track>(ordered);
            StatusMessage = string.Empty;
            RefreshCurrentTrackHighlight();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Failed to load playlist: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task PlayTrackAsync(Track track)
    {
        if (Playlist is null) return;
        var queue = PlaybackQueueBuilder.BuildOrderedQueue(Playlist);
        // Matches by path ignoring case, so "A.mp3" finds "a.mp3". With no match, nothing plays.
        var index = queue.FindIndex(t => string.Equals(t.FilePath, track.FilePath, StringComparison.OrdinalIgnoreCase));
        if (index < 0) return;
        try
        {
            // Look up saved playback position by file path.
            var savedPositionMs = await _positions.GetPositionAsync(track.FilePath);

            // The saved offset is passed through Clamp with the track before it is used as the
            // start position.
            var resumeFromMs = PlaybackStartPosition.Clamp(savedPositionMs, track);

            // The mode is set before loading, so the new queue starts under it.
            _playback.SetMode(SelectedMode);
            await _playback.LoadPlaylistAsync(Playlist, index, resumeFromMs);
            WeakReferenceMessenger.Default.Send(new NavigateToNowPlayingMessage());
        }
        catch (Exception ex)
        {
            StatusMessage = $"Playback error: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task PlayAllAsync()
    {
        if (Playlist is null || Tracks.Count == 0) return;
        try
        {
            _playback.SetMode(SelectedMode);
            // Always starts at queue index 0 and position 0, without looking up saved positions.
            await _playback.LoadPlaylistAsync(Playlist, 0, 0L);
            WeakReferenceMessenger.Default.Send(new NavigateToNowPlayingMessage());
        }
        catch (Exception ex)
        {
            StatusMessage = $"Playback error: {ex.Message}";
        }
    }

    [RelayCommand]
    private void SetMode(PlaybackMode mode)
    {
        // Stored for later play commands and also applied to the playback service at once.
        SelectedMode = mode;
        _playback.SetMode(mode);
    }

    [RelayCommand]
    private async Task AddTracksAsync()
    {
        if (Playlist is null) return;
        // The id is escaped, so characters such as & or ? cannot split the query string.
        await Shell.Current.GoToAsync($"folderbrowser?context=addtracks&playlistId={Uri.EscapeDataString(Playlist.Id)}");
    }

    private void RefreshCurrentTrackHighlight()
    {
        foreach (var track in Tracks)
            track.IsCurrentlyPlaying = track.FilePath == CurrentlyPlayingPath;
        // Reassigning Tracks to a new collection of the same items raises a property change, so
        // bound views re-read every track. This is skipped when the list is empty.
        if (Tracks.Count > 0)
            Tracks = new ObservableCollection<Track>(Tracks);
    }

    public void Dispose()
    {
        // Without this, the playback service keeps a reference to this instance through the
        // handler.
        _playback.TrackChanged -= OnTrackChanged;
        WeakReferenceMessenger.Default.UnregisterAll(this);
    }
}
