using CommunityToolkit.Mvvm.ComponentModel;

namespace MegaPlayer.Models;

public partial class Playlist : ObservableObject
{
    public string Id { get; set; } = Guid.NewGuid().ToString();

    /// <summary>
    /// Notifies, because LibraryViewModel renames a listed playlist in place.
    /// </summary>
    [ObservableProperty]
    private string _name = string.Empty;

    public PlaylistType Type { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public List<Track> Tracks { get; set; } = new();
}
