using MegaPlayer.Services;

namespace MegaPlayer;

public partial class App : Application
{
    private readonly IDatabaseService _db;
    private readonly IStateService _stateService;
    private readonly IPlaylistService _playlistService;
    private readonly PlaybackService _playbackService;
    private readonly IPreferencesStore _prefs;

    public App(
        IDatabaseService db,
        IStateService stateService,
        IPlaylistService playlistService,
        PlaybackService playbackService,
        IPreferencesStore prefs)
    {
        _db = db;
        _stateService = stateService;
        _playlistService = playlistService;
        _playbackService = playbackService;
        _prefs = prefs;

        // Blocks until the database is ready so that no page or service created afterwards queries
        // it before initialization finishes.
        _db.InitializeAsync().GetAwaiter().GetResult();

        InitializeComponent();
    }

    protected override Window CreateWindow(IActivationState? activationState)
    {
        return new Window(new AppShell());
    }

    /// <summary>
    /// This is async void, so the catch below stops any startup failure from crashing the app.
    /// </summary>
    protected override async void OnStart()
    {
        base.OnStart();
        try
        {
            ApplySavedTheme();
#if ANDROID || IOS || MACCATALYST || WINDOWS
            await RequestPermissionsAsync();
#endif

            _playbackService.BindService();
            // A connection that does not complete within 5 seconds, or that faults, becomes false
            // instead of throwing, so restoring is skipped and startup carries on.
            bool connected = await _playbackService.WaitForConnectionAsync()
                .WaitAsync(TimeSpan.FromSeconds(5))
                .ContinueWith(t => t.IsCompletedSuccessfully);

            if (connected)
            {
                await RestorePlaybackStateAsync();
            }
        }
        catch (Exception)
        {
        }
    }

    protected override void OnSleep()
    {
        base.OnSleep();
        try
        {
            _playbackService.PersistState();
        }
        catch (Exception)
        {
        }
    }

    protected override void OnResume()
    {
        base.OnResume();
        // Binds again on resume because the connection may not have survived the app being in the
        // background.
        _playbackService.BindService();
    }

    internal void ApplySavedTheme()
    {
        string accent = _prefs.Get("theme_accent_color", "#4169E1");
        ApplyAccentColor(accent);
    }

    internal static void ApplyAccentColor(string hexColor)
    {
        if (Current?.Resources is not ResourceDictionary resources)
        {
            return;
        }

        try
        {
            // If parsing the hex string throws, the current accent colour stays in place.
            resources["AccentColor"] = Color.FromArgb(hexColor);
        }
        catch
        {
        }
    }

    private async Task RequestPermissionsAsync()
    {
        await Permissions.RequestAsync<Permissions.StorageRead>();
    }

    private async Task RestorePlaybackStateAsync()
    {
        Models.PlaybackState state = await _stateService.LoadStateAsync();
        if (string.IsNullOrEmpty(state.CurrentPlaylistId))
        {
            return;
        }

        Models.Playlist? playlist = await _playlistService.GetPlaylistAsync(state.CurrentPlaylistId);
        var resume = PlaybackSessionResume.Resolve(playlist, state);
        if (resume is null)
        {
            return;
        }

        _playbackService.SetMode(state.Mode);
        _playbackService.DontInterruptEnabled = state.DontInterruptEnabled;

        await _playbackService.LoadPlaylistAsync(playlist, resume.Value.QueueIndex, resume.Value.PositionMs);

        try
        {
            // Navigation runs on the main thread, and only when a Shell exists.
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                if (Shell.Current is not null)
                {
                    await Shell.Current.GoToAsync("nowplaying");
                }
            });
        }
        catch (Exception)
        {
        }
    }
}
