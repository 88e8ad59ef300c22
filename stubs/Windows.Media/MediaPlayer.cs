// Stand-in for Windows.Media.Playback.MediaPlayer and the types PlaybackService uses with it: a
// Windows device this machine lacks. It plays no sound; it keeps the position on the clock so
// that the app's transport, seek, speed and end-of-track logic runs as it would on Windows.
using System.Diagnostics;
using Windows.Foundation;
using Windows.Media.Core;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Media.Core
{
    public sealed class MediaSource
    {
        private MediaSource(Uri uri) => Uri = uri;

        public Uri Uri { get; }

        public static MediaSource CreateFromUri(Uri uri) => new(uri);
    }
}

namespace Windows.Media.Playback
{
    public enum MediaPlayerState
    {
        Closed,
        Opening,
        Buffering,
        Playing,
        Paused,
        Stopped
    }

    /// <summary>
    /// The position advances with the clock times PlaybackRate while playing, up to NaturalDuration.
    /// </summary>
    public sealed class MediaPlaybackSession
    {
        private readonly object _gate = new();
        private TimeSpan _anchor;
        private long _anchorTicks;
        private double _rate = 1.0;
        private bool _running;

        public TimeSpan NaturalDuration { get; internal set; }

        public TimeSpan Position
        {
            get { lock (_gate) return Current(); }
            set { lock (_gate) Reanchor(value); }
        }

        public double PlaybackRate
        {
            get => _rate;
            set { lock (_gate) { Reanchor(Current()); _rate = value; } }
        }

        internal bool Running
        {
            set { lock (_gate) { Reanchor(Current()); _running = value; } }
        }

        private TimeSpan Current()
        {
            if (!_running)
                return _anchor;
            var played = _anchor + Stopwatch.GetElapsedTime(_anchorTicks) * _rate;
            return NaturalDuration > TimeSpan.Zero && played > NaturalDuration ? NaturalDuration : played;
        }

        private void Reanchor(TimeSpan position)
        {
            _anchor = position < TimeSpan.Zero ? TimeSpan.Zero : position;
            _anchorTicks = Stopwatch.GetTimestamp();
        }
    }

    public sealed class MediaPlayer : IDisposable
    {
        private readonly Timer _endWatch;
        private MediaSource? _source;
        private bool _endRaised;

        public event TypedEventHandler<MediaPlayer, object>? MediaEnded;
        public event TypedEventHandler<MediaPlayer, object>? CurrentStateChanged;

        public MediaPlayer()
        {
            // Polls for the end of the track, which the real player reports from its own thread.
            _endWatch = new Timer(_ => RaiseEndIfReached(), null, 50, 50);
        }

        public bool AutoPlay { get; set; } = true;
        public MediaPlaybackSession PlaybackSession { get; } = new();
        public MediaPlayerState CurrentState { get; private set; } = MediaPlayerState.Closed;

        /// <summary>
        /// Opening a source reads its length from the file's tags; zero where it can't be read.
        /// </summary>
        public MediaSource? Source
        {
            get => _source;
            set
            {
                _source = value;
                // Clearing the source closes the player, which stops the clock.
                if (value is null)
                    SetState(MediaPlayerState.Closed);
                PlaybackSession.NaturalDuration = ReadDuration(value);
                PlaybackSession.Position = TimeSpan.Zero;
                _endRaised = false;
                if (AutoPlay)
                    Play();
            }
        }

        public void Play() => SetState(MediaPlayerState.Playing);

        public void Pause() => SetState(MediaPlayerState.Paused);

        public void Dispose() => _endWatch.Dispose();

        private void SetState(MediaPlayerState state)
        {
            PlaybackSession.Running = state == MediaPlayerState.Playing;
            CurrentState = state;
            CurrentStateChanged?.Invoke(this, EventArgs.Empty);
        }

        private void RaiseEndIfReached()
        {
            // Ticks can overlap; one at a time keeps the end from being raised twice.
            lock (_endWatch)
                RaiseEndOnce();
        }

        private void RaiseEndOnce()
        {
            var duration = PlaybackSession.NaturalDuration;
            if (CurrentState != MediaPlayerState.Playing || duration <= TimeSpan.Zero)
                return;
            if (PlaybackSession.Position < duration)
            {
                // Seeking back from the end lets the track end again.
                _endRaised = false;
                return;
            }
            if (_endRaised)
                return;
            _endRaised = true;
            MediaEnded?.Invoke(this, EventArgs.Empty);
        }

        private static TimeSpan ReadDuration(MediaSource? source)
        {
            if (source is null)
                return TimeSpan.Zero;
            try
            {
                using var file = TagLib.File.Create(source.Uri.LocalPath);
                return file.Properties?.Duration ?? TimeSpan.Zero;
            }
            catch (Exception)
            {
                return TimeSpan.Zero;
            }
        }
    }
}
