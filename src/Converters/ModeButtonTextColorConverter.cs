namespace MegaPlayer.Converters;

/// <summary>The same choice as the background, with a muted grey for the other mode's text.</summary>
public class ModeButtonTextColorConverter : ModeButtonColorConverter
{
    protected override Color UnselectedColor => Color.FromArgb("#888888");
}
