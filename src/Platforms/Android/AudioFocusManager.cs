/*
 * Keeps an ExoPlayer's audio focus and reacts to losing it according to a do-not-interrupt flag.
 * RequestFocus registers this object as the focus listener, and the system then calls
 * OnAudioFocusChange. On Android O and later it uses a stored focus request; earlier versions use
 * the legacy stream call. With the flag on, ducking and non-call losses are answered by restoring
 * full volume and requesting focus again. A loss during a ringing or off-hook call pauses the
 * player and marks the pause, and the next gain clears the mark and runs the supplied call-ended
 * callback.
 */
using Android.Content;
using Android.Media;
using Android.OS;
using AndroidX.Media3.ExoPlayer;
using Java.Lang;

namespace MegaPlayer.Platforms.Android;

public class AudioFocusManager : Java.Lang.Object, AudioManager.IOnAudioFocusChangeListener
{
    private readonly Context _context;
    private readonly IExoPlayer _player;
    private readonly AudioManager _audioManager;
    private readonly Action _onPhoneCallEnded;
    /// <summary>
    /// Set only by RequestFocus on Android O and later. While it is null, AbandonFocus uses the
    /// legacy abandon call.
    /// </summary>
    private AudioFocusRequestClass _focusRequest;
    /// <summary>
    /// True only between a call-caused pause and the next Gain, so the callback runs once per such
    /// pause.
    /// </summary>
    private bool _pausedForCall;

    /// <summary>
    /// Defaults to on and is read on every focus change, so a new value applies from the next
    /// event.
    /// </summary>
    public bool DontInterruptEnabled { get; set; } = true;

    public AudioFocusManager(Context context, IExoPlayer player, Action onPhoneCallEnded)
    {
        _context = context;
        _player = player;
        _onPhoneCallEnded = onPhoneCallEnded;
        _audioManager = (AudioManager)context.GetSystemService(Context.AudioService)!;
    }

    public void RequestFocus()
    {
        if (global::Android.OS.Build.VERSION.SdkInt >= global::Android.OS.BuildVersionCodes.O)
        {
            var audioAttributes = new AudioAttributes.Builder()
                .SetUsage(AudioUsageKind.Media)
                .SetContentType(AudioContentType.Music)
                .Build();

            // Delayed gain is accepted, so focus may arrive later through a Gain callback instead
            // of at request time.
            _focusRequest = new AudioFocusRequestClass.Builder(AudioFocus.Gain)
                .SetAudioAttributes(audioAttributes)
                .SetWillPauseWhenDucked(false)
                .SetAcceptsDelayedFocusGain(true)
                .SetOnAudioFocusChangeListener(this)
                .Build();

            _audioManager.RequestAudioFocus(_focusRequest);
        }
        else
        {
            _audioManager.RequestAudioFocus(this, global::Android.Media.Stream.Music, AudioFocus.Gain);
        }
    }

    public void AbandonFocus()
    {
        if (_focusRequest != null && global::Android.OS.Build.VERSION.SdkInt >= global::Android.OS.BuildVersionCodes.O)
        {
            _audioManager.AbandonAudioFocusRequest(_focusRequest);
        }
        else
        {
            _audioManager.AbandonAudioFocus(this);
        }
    }

    public void OnAudioFocusChange(AudioFocus focusChange)
    {
        switch (focusChange)
        {
            case AudioFocus.LossTransientCanDuck:
                // Notification sound arrived — D&D mode says DON'T DUCK, keep playing
                if (DontInterruptEnabled)
                {
                    // Don't lower volume, immediately reclaim focus
                    ReclaimFocusForDontInterrupt();
                }
                else
                {
                    // Lowers the volume to 0.2 of full; the next Gain sets it back to 1.0.
                    _player.Volume = 0.2f;
                }
                break;

            case AudioFocus.LossTransient:
            case AudioFocus.Loss:
                if (DontInterruptEnabled)
                {
                    // Check if it's a phone call
                    if (IsPhoneCallActive())
                    {
                        _pausedForCall = true;
                        _player.Pause();
                    }
                    else
                    {
                        // Some other audio (system sounds, taps, calculator)
                        // D&D: Don't pause. Reclaim focus.
                        ReclaimFocusForDontInterrupt();
                    }
                }
                else
                {
                    _player.Pause();
                }
                break;

            case AudioFocus.Gain:
                // A Gain without a prior call pause skips the callback but still restores volume,
                // which undoes any earlier ducking.
                if (_pausedForCall)
                {
                    _pausedForCall = false;
                    _onPhoneCallEnded.Invoke();
                }
                RestoreFullVolume();
                break;
        }
    }

    private void ReclaimFocusForDontInterrupt()
    {
        // Immediately re-request and restore volume
        RestoreFullVolume();
        // Each reclaim builds and sends a fresh request; on O and later it replaces the stored
        // request object.
        RequestFocus();
    }

    private void RestoreFullVolume()
    {
        _player.Volume = 1.0f;
    }

    /// <summary>
    /// Any exception while reading call state counts as no call, so a Loss then reclaims focus
    /// instead of pausing.
    /// </summary>
    private bool IsPhoneCallActive()
    {
        try
        {
            var telephonyManager = (global::Android.Telephony.TelephonyManager)_context
                .GetSystemService(Context.TelephonyService)!;
            return telephonyManager != null && 
                   (telephonyManager.CallState == global::Android.Telephony.CallState.Offhook ||
                    telephonyManager.CallState == global::Android.Telephony.CallState.Ringing);
        }
        catch
        {
            return false;
        }
    }
}
