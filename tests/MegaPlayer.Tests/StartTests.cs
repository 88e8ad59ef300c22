/*
 * Checks that a first start creates the database tables and opens the library page, and that a
 * saved accent colour is applied after restarting.
 */
using MegaPlayer.Services;
using MegaPlayer.Views;

namespace MegaPlayer.Tests;

public class StartTests
{
    [Fact]
    public async Task Start_CreatesTables_ShowsLibrary_AndAppliesSavedAccent()
    {
        using var app = new TestApp();
        Assert.IsType<LibraryPage>(app.Page);
        var tables = await app.Get<IDatabaseService>().Connection
            .QueryScalarsAsync<string>("SELECT name FROM sqlite_master WHERE type = 'table'");
        // Superset lets the database hold other tables besides these four.
        Assert.Superset(new HashSet<string> { "PlaylistRow", "PlaylistTrackRow", "ScanFolderRow", "TrackPositionRow" },
            tables.ToHashSet());

        app.Get<IPreferencesStore>().Set("theme_accent_color", "#DC143C");
        // The restarted host reads the same home, so it sees the saved preference.
        app.Restart();
        Assert.Equal(Color.FromArgb("#DC143C"), Application.Current!.Resources["AccentColor"]);
    }
}
