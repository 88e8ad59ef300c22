using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MegaPlayer.Services;

namespace MegaPlayer.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    // The key and default App.ApplySavedTheme reads at start.
    private const string AccentColorKey = "theme_accent_color";
    private const string DefaultAccentColor = "#4169E1";

    private readonly IPreferencesStore _prefs;

    public IReadOnlyList<ThemeOption> Themes { get; } = new[]
    {
        new ThemeOption("Royal Blue", DefaultAccentColor),
        new ThemeOption("Crimson", "#DC143C"),
        new ThemeOption("Emerald", "#2E8B57"),
        new ThemeOption("Amber", "#FFB300"),
        new ThemeOption("Violet", "#8A2BE2"),
    };

    /// <summary>The saved accent colour, which the page marks in the list.</summary>
    [ObservableProperty]
    private string _selectedHexColor;

    public SettingsViewModel(IPreferencesStore prefs)
    {
        _prefs = prefs;
        _selectedHexColor = prefs.Get(AccentColorKey, DefaultAccentColor);
    }

    [RelayCommand]
    private void SelectTheme(ThemeOption theme)
    {
        SelectedHexColor = theme.HexColor;
        _prefs.Set(AccentColorKey, theme.HexColor);
        // Applied at once: every page takes AccentColor as a dynamic resource.
        App.ApplyAccentColor(theme.HexColor);
    }
}
