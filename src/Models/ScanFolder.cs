/*
 * Mirrors ScanFolderRow: an integer id and a folder path.
 */
namespace MegaPlayer.Models;

public class ScanFolder
{
    public int Id { get; set; }
    public string Path { get; set; } = string.Empty;
}
