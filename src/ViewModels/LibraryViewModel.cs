/*
 * Keeps a bindable list of playlists for a library screen, loads it from the playlist service, and
 * exposes commands to create, delete, rename and open playlists or go to settings. Each change
 * command calls the service first, then broadcasts a message through the weak-reference messenger.
 * The constructor's handlers for those messages apply the change to the list on the main thread,
 * so the list changes only after the service call returns without throwing. Failures are written
 * to ScanStatus instead of propagating. Dispose drops the message registrations.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using MegaPlayer.Models;
using MegaPlayer.Services;

namespace MegaPlayer.ViewModels;

public partial class LibraryViewModel : ObservableObject, IDisposable
{
    [ObservableProperty]
    private ObservableCollection<Playlist> _playlists = new();

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string _scanStatus = string.Empty;

    private readonly IPlaylistService _playlistService;

    public LibraryViewModel(IPlaylistService playlistService)
    {
        _playlistService = playlistService;

        // Register for messaging
        WeakReferenceMessenger.Default.Register<PlaylistCreatedMessage>(this, (r, m) =>
        {
            // This instance also receives the messages it sends, so a playlist it creates is added
            // to the list here rather than in CreatePlaylistAsync.
            MainThread.BeginInvokeOnMainThread(() => Playlists.Add(m.Value));
        });

        WeakReferenceMessenger.Default.Register<PlaylistDeletedMessage>(this, (r, m) =>
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                // If no entry matches the Id, for example when the list was never loaded, the
                // message is ignored.
                var playlist = Playlists.FirstOrDefault(p => p.Id == m.Value);
                if (playlist != null) Playlists.Remove(playlist);
            });
        });

        WeakReferenceMessenger.Default.Register<PlaylistRenamedMessage>(this, (r, m) =>
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                // The existing entry is updated in place.
                var playlist = Playlists.FirstOrDefault(p => p.Id == m.Value.Id);
                // The collection raises no change event for this assignment, so the displayed name
                // updates only through Playlist's own notifications.
                if (playlist != null) playlist.Name = m.Value.Name;
            });
        });
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        IsBusy = true;
        // Clearing here stops an error from an earlier load or command from staying visible after
        // a new load.
        ScanStatus = string.Empty;
        
        try
        {
            var playlists = await _playlistService.GetAllPlaylistsAsync();
            // The whole collection is replaced rather than cleared and refilled, so the generated
            // property raises a single change and bindings switch to the new instance.
            Playlists = new ObservableCollection<Playlist>(playlists);
        }
        catch (Exception ex)
        {
            ScanStatus = $"Failed to load playlists: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task CreatePlaylistAsync(string name)
    {
        // Blank names return silently without calling the service or setting ScanStatus.
        if (string.IsNullOrWhiteSpace(name))
            return;

        try
        {
            var playlist = await _playlistService.CreatePlaylistAsync(name, PlaylistType.Playlist, Array.Empty<Track>());
            WeakReferenceMessenger.Default.Send(new PlaylistCreatedMessage(playlist));
            // Escaping the Id keeps characters such as & or = from breaking the query string.
            await Shell.Current.GoToAsync($"playlistdetail?id={Uri.EscapeDataString(playlist.Id)}");
        }
        catch (Exception ex)
        {
            ScanStatus = $"Error creating playlist: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task DeletePlaylistAsync(Playlist playlist)
    {
        bool confirmed = await Shell.Current.DisplayAlert(
            "Delete Playlist",
            $"Delete \"{playlist.Name}\"? This cannot be undone.",
            "Delete",
            "Cancel");

        // Cancelling the alert leaves both the service and the list untouched.
        if (!confirmed)
            return;

        try
        {
            await _playlistService.DeletePlaylistAsync(playlist.Id);
            WeakReferenceMessenger.Default.Send(new PlaylistDeletedMessage(playlist.Id));
        }
        catch (Exception ex)
        {
            ScanStatus = $"Error deleting playlist: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task RenamePlaylistAsync((string playlistId, string newName) args)
    {
        try
        {
            // Nothing is validated here; ShowRenameDialogAsync filters out blank and unchanged
            // names before calling this.
            await _playlistService.RenamePlaylistAsync(args.playlistId, args.newName);
            WeakReferenceMessenger.Default.Send(new PlaylistRenamedMessage(args.playlistId, args.newName));
        }
        catch (Exception ex)
        {
            ScanStatus = $"Error renaming playlist: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task OpenPlaylistAsync(Playlist playlist)
    {
        await Shell.Current.GoToAsync($"playlistdetail?id={Uri.EscapeDataString(playlist.Id)}");
    }

    [RelayCommand]
    private async Task ShowCreateDialogAsync()
    {
        string? name = await Shell.Current.DisplayPromptAsync(
            "New Playlist",
            "Enter playlist name:",
            placeholder: "My Playlist");

        if (string.IsNullOrWhiteSpace(name))
            return;

        await CreatePlaylistAsync(name);
    }

    [RelayCommand]
    private async Task ShowRenameDialogAsync(Playlist playlist)
    {
        string? name = await Shell.Current.DisplayPromptAsync(
            "Rename",
            "New name:",
            initialValue: playlist.Name);

        // An unchanged name is skipped, so no service call or rename message is sent.
        if (string.IsNullOrWhiteSpace(name) || name == playlist.Name)
            return;

        await RenamePlaylistAsync((playlist.Id, name));
    }

    [RelayCommand]
    private async Task GoToSettingsAsync()
    {
        await Shell.Current.GoToAsync("settings");
    }

    public void Dispose()
    {
        // Once unregistered, this instance stops receiving any of the three playlist messages,
        // even before it is garbage collected.
        WeakReferenceMessenger.Default.UnregisterAll(this);
    }
}
