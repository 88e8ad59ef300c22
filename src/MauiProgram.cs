/*
 * Builds the MAUI app by registering the toolkit and fonts, then wiring services, view models and
 * pages into dependency injection so the container supplies constructor arguments. Services are
 * single shared instances. Pages and all view models but one are created anew on each resolution.
 */
using CommunityToolkit.Maui;
using CommunityToolkit.Maui.Core;
using MegaPlayer.Services;
using MegaPlayer.ViewModels;
using MegaPlayer.Views;

namespace MegaPlayer;

public static class MauiProgram
{
	public static MauiApp CreateMauiApp()
	{
		var builder = MauiApp.CreateBuilder();
		builder
			.UseMauiApp<App>()
			.UseMauiCommunityToolkit()
			.ConfigureFonts(fonts =>
			{
				// The second argument is the alias XAML uses as FontFamily.
				fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
				fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
			});

		// ── Register services (singletons) ──
		builder.Services.AddSingleton<IDatabaseService, DatabaseService>();
		builder.Services.AddSingleton<IMediaScanService, MediaScanService>();
		builder.Services.AddSingleton<IPlaylistService, PlaylistService>();
		builder.Services.AddSingleton<ITrackPositionService, TrackPositionService>();
		builder.Services.AddSingleton<IStateService, StateService>();
		builder.Services.AddSingleton<IPreferencesStore, MauiPreferencesStore>();
		
		// Registered by concrete type first so the interface registration below can forward to it,
		// making both names resolve one shared instance instead of two.
		builder.Services.AddSingleton<PlaybackService>();
		builder.Services.AddSingleton<IPlaybackService>(sp => sp.GetRequiredService<PlaybackService>());

		// ── Register ViewModels as singletons so they persist across tab switches ──
		builder.Services.AddSingleton<NowPlayingViewModel>();

		// ── Register ViewModels ──
		builder.Services.AddTransient<LibraryViewModel>();
		// Transient, so each resolve gets a fresh view model and no state carries over.
		builder.Services.AddTransient<PlaylistDetailViewModel>();
		builder.Services.AddTransient<SettingsViewModel>();
		builder.Services.AddTransient<FolderBrowserViewModel>();

		// ── Register Pages ──
		builder.Services.AddTransient<LibraryPage>();
		builder.Services.AddTransient<PlaylistDetailPage>();
		builder.Services.AddTransient<NowPlayingPage>();
		builder.Services.AddTransient<SettingsPage>();
		builder.Services.AddTransient<FolderBrowserPage>();

		return builder.Build();
	}
}
