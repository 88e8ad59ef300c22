/*
 * Messenger payloads: a bare folders-changed signal, and a picked folder path paired with a
 * context string.
 */
namespace MegaPlayer;

using CommunityToolkit.Mvvm.Messaging.Messages;

public class ScanFoldersChangedMessage : ValueChangedMessage<bool>
{
    public ScanFoldersChangedMessage() : base(true) { }
}

public class FolderSelectedMessage : ValueChangedMessage<(string Path, string Context)>
{
    public FolderSelectedMessage(string path, string context) : base((path, context)) { }
}
