using CommunityToolkit.Mvvm.ComponentModel;

namespace MegaPlayer.Models
{
    /// <summary>
    /// Wraps a Track for display in the track selection list.
    /// <see cref="IsChecked"/> notifies on change.
    /// </summary>
    public partial class Mp3TrackItem : ObservableObject
    {
        public Track Track { get; set; } = new();

        /// <summary>
        /// Generates the public IsChecked property with change notification.
        /// </summary>
        [ObservableProperty]
        private bool _isChecked;

        /// <summary>
        /// These do not notify when Track is replaced.
        /// </summary>
        public string DisplayTitle => Track.DisplayTitle;
        public string Artist => Track.Artist;
    }
}
