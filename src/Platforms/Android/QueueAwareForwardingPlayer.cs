/*
 * Wraps an inner player so that queue navigation is answered and carried out by
 * MediaPlaybackService rather than by the wrapped player. Every availability check for skipping,
 * whether IsCommandAvailable, AvailableCommands or HasNext/HasPreviousMediaItem, asks the
 * service's CanSkipToNext or CanSkipToPrevious at call time. The four seek methods call the
 * service's Next or Previous. All other player behaviour passes through the base ForwardingPlayer.
 */
using Android.Runtime;
using AndroidX.Media3.Common;

namespace MegaPlayer.Platforms.Android;

/// <summary>
/// Android media notifications call Player methods directly, so queue navigation is overridden here
/// so the system queue buttons advance our MediaItems through MediaPlaybackService.
/// </summary>
internal sealed class QueueAwareForwardingPlayer : ForwardingPlayer
{
    /// <summary>
    /// The item-level and generic skip commands are handled as a pair for each direction, so both
    /// report and act alike.
    /// </summary>
    const int CommandSeekToPreviousMediaItem = 6;
    const int CommandSeekToPrevious          = 7;  // COMMAND_SEEK_TO_PREVIOUS
    const int CommandSeekToNextMediaItem     = 8;
    const int CommandSeekToNext              = 9;  // COMMAND_SEEK_TO_NEXT

    readonly MediaPlaybackService _service;

    public QueueAwareForwardingPlayer(IPlayer player, MediaPlaybackService service) : base(player)
        => _service = service;

    public override bool IsCommandAvailable(int command)
    {
        if (command is CommandSeekToNextMediaItem or CommandSeekToNext)
            return _service.CanSkipToNext();
        if (command is CommandSeekToPreviousMediaItem or CommandSeekToPrevious)
            return _service.CanSkipToPrevious();
        return base.IsCommandAvailable(command);
    }

    public override PlayerCommands AvailableCommands
    {
        get
        {
            // Starts from the wrapped player's set and adds both skip commands for each direction
            // the service allows.
            var b = base.AvailableCommands.BuildUpon();
            if (_service.CanSkipToNext())
            {
                b.Add(CommandSeekToNextMediaItem);
                b.Add(CommandSeekToNext);
            }
            if (_service.CanSkipToPrevious())
            {
                b.Add(CommandSeekToPreviousMediaItem);
                b.Add(CommandSeekToPrevious);
            }
            return b.Build();
        }
    }

    public override bool HasNextMediaItem     => _service.CanSkipToNext();
    public override bool HasPreviousMediaItem => _service.CanSkipToPrevious();

    public override void SeekToNextMediaItem() => _service.Next();
    public override void SeekToPreviousMediaItem() => _service.Previous();
    /// <summary>
    /// Like SeekToNextMediaItem, this moves to the service's next item and never seeks within the
    /// current one.
    /// </summary>
    public override void SeekToNext() => _service.Next();
    public override void SeekToPrevious() => _service.Previous();
}
