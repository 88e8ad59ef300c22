/*
 * Handles media-button intents for a Media3 session by forwarding next and previous key presses to
 * the playback service, but only when the service reports that a skip is possible. Returning true
 * marks the event as consumed by this callback.
 */
using System.Runtime.Versioning;
using Android.Content;
using Android.Views;
using AndroidX.Media3.Session;

namespace MegaPlayer.Platforms.Android;

internal sealed class MegaPlayerSessionCallback : Java.Lang.Object, MediaSession.ICallback
{
    // https://developer.android.com/guide/topics/media/exoplayer/hello-world#media-session
    private readonly MediaPlaybackService _service;

    public MegaPlayerSessionCallback(MediaPlaybackService service)
    {
        _service = service;
    }

    public bool OnMediaButtonEvent(MediaSession session, MediaSession.ControllerInfo controller, Intent? intent)
    {
        if (intent is null || intent.Action != Intent.ActionMediaButton)
            return false;

        // Only key-down events are acted on, so one press (a down followed by an up) triggers one
        // skip, not two.
        if (intent.GetParcelableExtra(Intent.ExtraKeyEvent) is not KeyEvent keyEvent || keyEvent.Action != KeyEventActions.Down)
            return false;

        switch (keyEvent.KeyCode)
        {
            case Keycode.MediaNext:
                if (_service.CanSkipToNext())
                {
                    _service.Next();
                    return true;
                }
                // When no skip is possible, the break leads to false and the event is reported as
                // unhandled.
                break;
            case Keycode.MediaPrevious:
                if (_service.CanSkipToPrevious())
                {
                    _service.Previous();
                    return true;
                }
                break;
            default:
                return false;
        }

        return false;
    }
}
