/*
 * Runs the library page end to end: listing, creating, renaming, deleting and opening playlists,
 * and choosing a theme in settings. Dialogs are answered ahead of time with app.Host.Answer, so
 * each command runs its prompt and gets that reply. Library reads the view model again on each
 * call because Restart and navigation can replace the page. The checks compare the in-memory list
 * with IPlaylistService, so a change must show up in both.
 */
using CommunityToolkit.Mvvm.Messaging;
using MegaPlayer.Models;
using MegaPlayer.Services;
using MegaPlayer.ViewModels;
using MegaPlayer.Views;

namespace MegaPlayer.Tests;

public class LibraryTests
{
    /// <summary>
    /// This only works while the library page is current, which is why the tests that navigate away
    /// read the new page from app.Page instead.
    /// </summary>
    private static LibraryViewModel Library(TestApp app) => (LibraryViewModel)app.Page!.BindingContext;

    private static Task<Playlist> Create(TestApp app, string name, params Track[] tracks) =>
        app.Get<IPlaylistService>().CreatePlaylistAsync(name, PlaylistType.Playlist, tracks);

    [Fact]
    public async Task List_ShowsThePlaylistsInTheDatabaseWhenThePageAppears()
    {
        using var app = new TestApp();
        await Create(app, "Morning");
        await Create(app, "Evening", new Track { FilePath = app.Mp3("a.mp3") });
        // After Restart the library must load from the database when it appears, because the
        // objects created above are not shared with the new page.
        app.Restart();

        await TestApp.Until(() => Library(app).Playlists.Count == 2);
        var evening = Library(app).Playlists.Single(p => p.Name == "Evening");
        Assert.Single(evening.Tracks);
    }

    [Fact]
    public async Task Create_MakesTheAnsweredPlaylistAndOpensIt_ABlankAnswerMakesNothing()
    {
        using var app = new TestApp();
        var library = Library(app);

        // An answer of only spaces is treated as blank, so no playlist is created.
        app.Host.Answer("   ");
        await library.ShowCreateDialogCommand.ExecuteAsync(null);
        Assert.Empty(await app.Get<IPlaylistService>().GetAllPlaylistsAsync());

        app.Host.Answer("Road trip");
        await library.ShowCreateDialogCommand.ExecuteAsync(null);
        var stored = Assert.Single(await app.Get<IPlaylistService>().GetAllPlaylistsAsync());
        Assert.Equal("Road trip", stored.Name);
        // The new playlist is added to the visible list with the stored Id, and the detail page
        // for it is opened.
        Assert.Equal(stored.Id, Assert.Single(library.Playlists).Id);
        var detail = Assert.IsType<PlaylistDetailPage>(app.Page);
        await TestApp.Until(() => ((PlaylistDetailViewModel)detail.BindingContext).Playlist?.Id == stored.Id);
    }

    [Fact]
    public async Task Rename_RenamesInTheDatabaseAndInPlace_TheSameNameChangesNothing()
    {
        using var app = new TestApp();
        await Create(app, "Old");
        await LoadLibrary(app);
        var listed = Library(app).Playlists.Single();
        int renames = 0;
        var recipient = new object();
        // The messenger holds only a weak reference to recipient, so the local variable keeps the
        // counting handler registered for the whole test.
        WeakReferenceMessenger.Default.Register<PlaylistRenamedMessage>(recipient, (_, _) => renames++);

        app.Host.Answer("Old");
        await Library(app).ShowRenameDialogCommand.ExecuteAsync(listed);
        // Giving the same name sends no rename message.
        Assert.Equal(0, renames);

        app.Host.Answer("New");
        await Library(app).ShowRenameDialogCommand.ExecuteAsync(listed);
        Assert.Equal(1, renames);
        // The renamed playlist is updated in place: it is the same object, so the list is not
        // rebuilt.
        Assert.Same(listed, Library(app).Playlists.Single());
        Assert.Equal("New", listed.Name);
        Assert.Equal("New", (await app.Get<IPlaylistService>().GetPlaylistAsync(listed.Id))!.Name);
    }

    [Fact]
    public async Task Delete_RemovesOnDelete_KeepsOnCancel()
    {
        using var app = new TestApp();
        await Create(app, "Doomed");
        await LoadLibrary(app);
        var listed = Library(app).Playlists.Single();

        // Any answer other than "Delete" leaves the playlist both on the page and in the database.
        app.Host.Answer("Cancel");
        await Library(app).DeletePlaylistCommand.ExecuteAsync(listed);
        Assert.Single(Library(app).Playlists);
        Assert.NotNull(await app.Get<IPlaylistService>().GetPlaylistAsync(listed.Id));

        app.Host.Answer("Delete");
        await Library(app).DeletePlaylistCommand.ExecuteAsync(listed);
        Assert.Empty(Library(app).Playlists);
        Assert.Null(await app.Get<IPlaylistService>().GetPlaylistAsync(listed.Id));
    }

    [Fact]
    public async Task Open_ShowsTheDetailPageWithItsTracks()
    {
        using var app = new TestApp();
        var playlist = await Create(app, "Mix", new Track { FilePath = app.Mp3("one.mp3", "One") });
        await LoadLibrary(app);

        await Library(app).OpenPlaylistCommand.ExecuteAsync(Library(app).Playlists.Single());

        var detail = Assert.IsType<PlaylistDetailPage>(app.Page);
        var vm = (PlaylistDetailViewModel)detail.BindingContext;
        await TestApp.Until(() => vm.Tracks.Count == 1);
        Assert.Equal("One", vm.Tracks[0].DisplayTitle);
        // The detail page takes its title from the playlist's name.
        Assert.Equal("Mix", detail.Title);
    }

    [Fact]
    public async Task Settings_ChoosingAColourSavesAndAppliesIt_AndTheNextStartKeepsIt()
    {
        using var app = new TestApp();
        await Library(app).GoToSettingsCommand.ExecuteAsync(null);
        var settings = Assert.IsType<SettingsPage>(app.Page);
        var vm = (SettingsViewModel)settings.BindingContext;
        var crimson = vm.Themes.Single(t => t.Name == "Crimson");

        vm.SelectThemeCommand.Execute(crimson);

        Assert.Equal(Color.FromArgb(crimson.HexColor), Application.Current!.Resources["AccentColor"]);
        var marks = settings.GetVisualTreeDescendants().OfType<Label>().Where(l => l.Text == "✓").ToList();
        // There is one check mark for each theme, and only the chosen theme's mark is visible, so
        // its index must match Crimson's position in Themes.
        Assert.Equal(vm.Themes.Count, marks.Count);
        Assert.Equal(vm.Themes.ToList().IndexOf(crimson), marks.FindIndex(l => l.IsVisible));
        app.Restart();
        // After a restart the saved colour is applied to AccentColor again before any page asks
        // for it.
        Assert.Equal(Color.FromArgb(crimson.HexColor), Application.Current!.Resources["AccentColor"]);
    }

    private static Task LoadLibrary(TestApp app) => Library(app).LoadCommand.ExecuteAsync(null);
}
