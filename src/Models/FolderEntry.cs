namespace MegaPlayer.Models
{
    /// <summary>
    /// A single row in the folder browser list — either a subfolder or an MP3 track.
    /// </summary>
    public class FolderEntry
    {
        /// <summary>
        /// Both strings default to empty rather than null. Mp3Count 0 shows no label, 1 shows "1
        /// MP3", 3 shows "3 MP3s".
        /// </summary>
        public string Name { get; set; } = string.Empty;
        public string FullPath { get; set; } = string.Empty;

        /// <summary>Number of MP3 files directly inside this folder.</summary>
        public int Mp3Count { get; set; }

        /// <summary>True if this folder contains at least one subfolder.</summary>
        public bool HasSubfolders { get; set; }

        /// <summary>Label shown in the subcount column (›), or empty if no subfolders.</summary>
        public string SubfolderCount => HasSubfolders ? "›" : "";

        /// <summary>Display label for the Mp3 count column.</summary>
        public string Mp3Label => Mp3Count > 0 ? $"{Mp3Count} MP3{(Mp3Count == 1 ? "" : "s")}" : "";
    }
}
