using CommunityToolkit.Mvvm.Messaging;
using MegaPlayer.Models;
using MegaPlayer.ViewModels;

namespace MegaPlayer.Views;

[QueryProperty(nameof(PlaylistId), "id")]
public partial class PlaylistDetailPage : ContentPage, IQueryAttributable
{
    private readonly PlaylistDetailViewModel _vm;
    private string _playlistId;
    // Set to true after the first OnAppearing so we do not double-load
    private bool _initialLoadDone;

    /// <summary>Set from the Shell query parameter "id".</summary>
    public string PlaylistId
    {
        get => _playlistId;
        set
        {
            _playlistId = value;
            // Cleared so the first OnAppearing after a new id skips its reload, because the load
            // already starts here.
            _initialLoadDone = false;
            if (!string.IsNullOrWhiteSpace(value))
                _vm.LoadAsync(value);
        }
    }

    public PlaylistDetailPage(PlaylistDetailViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        BindingContext = vm;
    }

    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        // Only a string id is used; a missing key or any other value type leaves the page as it
        // is.
        if (query.TryGetValue("playlistId", out object? id) && id is string playlistId)
            PlaylistId = playlistId;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        if (_initialLoadDone && !string.IsNullOrWhiteSpace(_playlistId))
        {
            // Page returned to stack — reload in case tracks were added/removed
            _ = _vm.LoadAsync(_playlistId);
        }
        // Set after the check, so only later appearances reload.
        _initialLoadDone = true;

        // Handle navigation to Now Playing
        WeakReferenceMessenger.Default.Register<NavigateToNowPlayingMessage>(this, async (r, m) =>
        {
            // The handler runs as async void, so no caller would see an escaping exception;
            // failures are only logged.
            try
            {
                await Shell.Current.GoToAsync("nowplaying");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[PlaylistDetailPage] GoToAsync(nowplaying) failed: {ex.Message}");
            }
        });
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Register throws if this page is still registered, so each appearance needs this removal.
        WeakReferenceMessenger.Default.Unregister<NavigateToNowPlayingMessage>(this);
    }

    protected override void OnNavigatedFrom(NavigatedFromEventArgs args)
    {
        base.OnNavigatedFrom(args);
        // If the page is no longer on the navigation stack, release the view model
        if (!Navigation.NavigationStack.Contains(this))
            _vm.Dispose();
    }
}
