/*
 * Shell host that loads its XAML layout, then maps route names to pages reached by pushed
 * navigation.
 */
namespace MegaPlayer;

public partial class AppShell : Shell
{
	public AppShell()
	{
		InitializeComponent();
		
		// Register detail/settings routes
		Routing.RegisterRoute("playlistdetail", typeof(Views.PlaylistDetailPage));
		Routing.RegisterRoute("nowplaying", typeof(Views.NowPlayingPage));
		Routing.RegisterRoute("folderbrowser", typeof(Views.FolderBrowserPage));
		Routing.RegisterRoute("settings", typeof(Views.SettingsPage));
	}
}
