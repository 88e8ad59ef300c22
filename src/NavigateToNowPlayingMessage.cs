/*
 * Signal message for now-playing navigation; its carried value is always true.
 */
namespace MegaPlayer;

// ── Shell messages ──────────────────────────────────────────────
public class NavigateToNowPlayingMessage : CommunityToolkit.Mvvm.Messaging.Messages.ValueChangedMessage<bool>
{
	public NavigateToNowPlayingMessage() : base(true) { }
}
