/*
 * Messages announcing playlist changes: creation carries the whole playlist, deletion only its id,
 * and rename the id with the new name.
 */
namespace MegaPlayer;

using CommunityToolkit.Mvvm.Messaging.Messages;
using MegaPlayer.Models;
public class PlaylistCreatedMessage : ValueChangedMessage<Playlist>
{
    public PlaylistCreatedMessage(Playlist playlist) : base(playlist) { }
}

public class PlaylistDeletedMessage : ValueChangedMessage<string>
{
    public PlaylistDeletedMessage(string playlistId) : base(playlistId) { }
}

public class PlaylistRenamedMessage : ValueChangedMessage<(string Id, string Name)>
{
    public PlaylistRenamedMessage(string id, string name) : base((id, name)) { }
}
