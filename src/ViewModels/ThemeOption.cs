/*
 * Pairs a theme's display name with its color as hex text.
 */
namespace MegaPlayer.ViewModels;

public record ThemeOption(string Name, string HexColor);
