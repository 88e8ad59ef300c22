namespace MegaPlayer.Models;

public enum PlaylistType
{
    Playlist,
    Audiobook
}

/// <summary>
/// Stored as int, and PlaylistDetailPage passes 0 and 1 as converter parameters.
/// </summary>
public enum PlaybackMode
{
    Sequential = 0,
    SmartShuffle = 1
}

public enum PlayerState
{
    Stopped,
    Playing,
    Paused,
    Idle
}
