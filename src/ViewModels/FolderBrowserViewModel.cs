/*
 * Lets the user browse folders, starting at the music folder or else the user profile, and tick
 * MP3 files so that the ticks stay in step with one playlist. ApplyQueryAttributes reads the
 * context and playlist id, and InitializeAsync loads that playlist's file paths into a set before
 * the first folder load, so the initial ticks come from it. NavigateToPath sets the path and
 * starts LoadEntriesAsync, which reads folders and MP3s on a background thread and then fills
 * Entries and Mp3Items. A tick change, or the SelectAll box, adds or removes tracks through the
 * playlist service and updates the set. Two fields coordinate this: _suppressCheckChanged marks
 * check changes made by code, and _loadVersion discards results from outdated loads.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MegaPlayer.Models;
using MegaPlayer.Services;

namespace MegaPlayer.ViewModels;

public partial class FolderBrowserViewModel : ObservableObject, IQueryAttributable
{
    private readonly IPlaylistService _playlistService;
    private readonly IMediaScanService _scanner;

    [ObservableProperty] private bool   _isBusy;
    [ObservableProperty] private bool   _canGoUp;
    [ObservableProperty] private bool   _hasMp3Items;
    [ObservableProperty] private bool   _selectAll;
    /// <summary>
    /// True while code itself sets IsChecked or SelectAll, so the change handlers skip those
    /// changes instead of treating them as user edits that call the playlist service.
    /// </summary>
    private bool _suppressCheckChanged;
    /// <summary>
    /// Raised by each load; a load fills the lists and clears IsBusy only if no newer load has
    /// started since. For example, if A is opened (version 1) and then B (version 2) before A is
    /// read, A's results are dropped.
    /// </summary>
    private int _loadVersion;

    public ObservableCollection<FolderEntry>  Entries  { get; } = new();
    public ObservableCollection<Mp3TrackItem> Mp3Items { get; } = new();

    [ObservableProperty] private string _currentPath = string.Empty;
    [ObservableProperty] private string _context     = "settings";
    [ObservableProperty] private string _statusMessage = string.Empty;

    /// <summary>
    /// When empty, ticks change only the screen and nothing is written to a playlist.
    /// </summary>
    private string _playlistId = string.Empty;

    // Paths of MP3s already in the playlist — used to seed checkbox state
    private HashSet<string> _playlistTrackPaths = new();

    public FolderBrowserViewModel(IPlaylistService playlistService, IMediaScanService scanner)
    {
        _playlistService = playlistService;
        _scanner         = scanner;
    }

    private static string StorageRoot =>
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    private static string MusicRoot
    {
        get
        {
            var p = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
            // Falls back to the user profile when the music folder does not exist.
            return Directory.Exists(p) ? p : StorageRoot;
        }
    }

    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        if (query.TryGetValue("context", out var ctx))
            Context = ctx?.ToString() ?? "settings";

        if (query.TryGetValue("playlistId", out var pid))
            _playlistId = pid?.ToString() ?? string.Empty;

        var start = Directory.Exists(MusicRoot) ? MusicRoot : StorageRoot;
        _ = InitializeAsync(start);
    }

    private async Task InitializeAsync(string startPath)
    {
        // Seed playlist paths before loading so check-state is correct
        if (!string.IsNullOrEmpty(_playlistId))
        {
            try
            {
                var playlist = await _playlistService.GetPlaylistAsync(_playlistId);
                // Paths are compared ignoring case, so two paths differing only in letter case
                // count as one track. A null playlist gives an empty set.
                _playlistTrackPaths = playlist?.Tracks
                    .Select(t => t.FilePath)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase)
                    ?? new();
            }
            catch { _playlistTrackPaths = new(); }
        }

        NavigateToPath(startPath);
    }

    private void NavigateToPath(string path)
    {
        CurrentPath = path;
        // Up is disabled at the user profile and at a drive root, where GetDirectoryName returns
        // null or empty.
        CanGoUp     = path != StorageRoot
                   && !string.IsNullOrEmpty(Path.GetDirectoryName(path));
        _ = LoadEntriesAsync();
    }

    private async Task LoadEntriesAsync()
    {
        var version   = ++_loadVersion;
        IsBusy        = true;
        StatusMessage = string.Empty;

        // Handlers are detached before clearing, so items from the old folder stop calling into
        // this view model.
        UnsubscribeMp3Items();
        Entries.Clear();
        Mp3Items.Clear();
        HasMp3Items = false;

        try
        {
            // The lambda reads CurrentPath when the background work runs. The version check below
            // drops the results if a newer load has started in the meantime.
            var (folders, mp3s) = await Task.Run(() =>
            {
                var foldersList = new List<FolderEntry>();
                var tracksList  = new List<Track>();

                try
                {
                    foreach (var dir in Directory.GetDirectories(CurrentPath)
                                                 .OrderBy(d => Path.GetFileName(d))
                                                 .ToArray())
                    {
                        int mp3Count = 0;
                        bool hasSub  = false;
                        try
                        {
                            mp3Count = Directory.EnumerateFiles(dir, "*.mp3").Count();
                            hasSub   = Directory.EnumerateDirectories(dir).Any();
                        }
                        catch { }

                        foldersList.Add(new FolderEntry
                        {
                            Name          = Path.GetFileName(dir),
                            FullPath      = dir,
                            Mp3Count      = mp3Count,
                            HasSubfolders = hasSub,
                        });
                    }
                }
                catch (UnauthorizedAccessException) { }

                try
                {
                    foreach (var file in Directory.EnumerateFiles(CurrentPath, "*.mp3",
                                                     SearchOption.TopDirectoryOnly)
                                                 .OrderBy(f => Path.GetFileName(f))
                                                 .ToArray())
                    {
                        // When the scanner returns null, a bare track holding only the file path
                        // stands in for it.
                        tracksList.Add(_scanner.ReadTrack(file) ?? new Track { FilePath = file });
                    }
                }
                catch (UnauthorizedAccessException) { }

                return (foldersList, tracksList);
            });

            // A folder opened while this one was read has cleared the lists for its own entries.
            if (version != _loadVersion) return;
            foreach (var f in folders) Entries.Add(f);

            _suppressCheckChanged = true;
            foreach (var track in mp3s)
            {
                var item = new Mp3TrackItem
                {
                    Track     = track,
                    IsChecked = _playlistTrackPaths.Contains(track.FilePath),
                };
                // The handler is attached after IsChecked is set from the set, so seeding the tick
                // does not add the track again.
                item.PropertyChanged += OnMp3ItemPropertyChanged;
                Mp3Items.Add(item);
            }
            _suppressCheckChanged = false;

            HasMp3Items = Mp3Items.Count > 0;
            UpdateSelectAll();

            if (Entries.Count == 0 && Mp3Items.Count == 0)
                StatusMessage = "No subfolders or MP3 files found here.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Error: {ex.Message}";
        }
        finally
        {
            // Only the latest load clears IsBusy, so an older load that finishes late cannot hide
            // the busy state of a newer one.
            if (version == _loadVersion) IsBusy = false;
        }
    }

    private void OnMp3ItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_suppressCheckChanged) return;
        if (e.PropertyName != nameof(Mp3TrackItem.IsChecked)) return;
        // Only real user changes to IsChecked reach the playlist; other property changes and
        // changes made by code are ignored.
        if (sender is Mp3TrackItem item)
            _ = ApplyTrackCheckAsync(item);
    }

    private async Task ApplyTrackCheckAsync(Mp3TrackItem item)
    {
        if (string.IsNullOrEmpty(_playlistId)) return;
        try
        {
            if (item.IsChecked)
            {
                // Checking the set first avoids adding a track twice or removing a track that is
                // absent. The set is updated only after the service call returns, so a failed call
                // leaves it unchanged.
                if (!_playlistTrackPaths.Contains(item.Track.FilePath))
                {
                    await _playlistService.AddTracksAsync(_playlistId, new[] { item.Track });
                    _playlistTrackPaths.Add(item.Track.FilePath);
                }
            }
            else
            {
                if (_playlistTrackPaths.Contains(item.Track.FilePath))
                {
                    await _playlistService.RemoveTrackAsync(_playlistId, item.Track.FilePath);
                    _playlistTrackPaths.Remove(item.Track.FilePath);
                }
            }
            // Keeps the SelectAll box in line, for example ticking it once the last file is
            // ticked.
            UpdateSelectAll();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Error: {ex.Message}";
        }
    }

    private void UpdateSelectAll()
    {
        // With no files, SelectAll keeps its current value.
        if (Mp3Items.Count == 0) return;
        // Suppression stops this assignment from reaching OnSelectAllChanged and re-ticking or
        // un-ticking every item.
        _suppressCheckChanged = true;
        SelectAll = Mp3Items.All(i => i.IsChecked);
        _suppressCheckChanged = false;
    }

    partial void OnSelectAllChanged(bool value)
    {
        if (_suppressCheckChanged) return;
        _ = SetAllCheckedAsync(value);
    }

    private async Task SetAllCheckedAsync(bool isChecked)
    {
        // Item changes are suppressed, so the playlist is updated by the batch code below rather
        // than by one handler call per item.
        _suppressCheckChanged = true;
        foreach (var item in Mp3Items)
            item.IsChecked = isChecked;
        _suppressCheckChanged = false;

        if (string.IsNullOrEmpty(_playlistId)) return;
        try
        {
            if (isChecked)
            {
                // For example, with 5 files of which 2 are already in the playlist, the other 3
                // are added in a single call.
                var toAdd = Mp3Items
                    .Where(i => !_playlistTrackPaths.Contains(i.Track.FilePath))
                    .Select(i => i.Track).ToList();
                if (toAdd.Count > 0)
                {
                    await _playlistService.AddTracksAsync(_playlistId, toAdd);
                    foreach (var t in toAdd)
                        _playlistTrackPaths.Add(t.FilePath);
                }
            }
            else
            {
                // Tracks are removed one call at a time. If one call fails, the loop stops, and
                // the set still holds exactly the tracks not yet removed. They are listed first,
                // since opening another folder meanwhile clears Mp3Items.
                foreach (var item in Mp3Items.Where(i => _playlistTrackPaths.Contains(i.Track.FilePath)).ToList())
                {
                    await _playlistService.RemoveTrackAsync(_playlistId, item.Track.FilePath);
                    _playlistTrackPaths.Remove(item.Track.FilePath);
                }
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"Error: {ex.Message}";
        }
    }

    private void UnsubscribeMp3Items()
    {
        // Detaches the handler from every current item; this must run before the collection is
        // cleared.
        foreach (var item in Mp3Items)
            item.PropertyChanged -= OnMp3ItemPropertyChanged;
    }

    [RelayCommand]
    private void NavigateInto(FolderEntry entry) => NavigateToPath(entry.FullPath);

    [RelayCommand]
    private void GoUp()
    {
        var parent = Path.GetDirectoryName(CurrentPath);
        // Does nothing at a root, where there is no parent.
        if (!string.IsNullOrEmpty(parent))
            NavigateToPath(parent);
    }

    [RelayCommand]
    private async Task Cancel() => await Shell.Current.GoToAsync("..");
}
