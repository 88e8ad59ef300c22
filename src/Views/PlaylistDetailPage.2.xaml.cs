using MegaPlayer.ViewModels;

namespace MegaPlayer.Views;

public partial class PlaylistDetailPage : ContentPage, IQueryAttributable
{
    private readonly PlaylistDetailViewModel _viewModel;

    public PlaylistDetailPage(PlaylistDetailViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        BindingContext = viewModel;
    }

    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        // Only a string id is used; a missing key or any other value type leaves the page as it
        // is.
        if (query.TryGetValue("playlistId", out object? id) && id is string playlistId)
            _ = _viewModel.LoadAsync(playlistId);
    }

    protected override void OnAppearing()
    {
        try
        {
            base.OnAppearing();
            // Reloads the current playlist each time the page shows, so the list picks up any
            // changes.
            _ = _viewModel.LoadAsync(_viewModel.Playlist?.Id ?? string.Empty);
        }
        catch
        {
        }
    }
}
