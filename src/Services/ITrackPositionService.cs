/*
 * Keeps one position per file path; a path never saved reads 0.
 */
namespace MegaPlayer.Services;

public interface ITrackPositionService
{
    Task SavePositionAsync(string filePath, long positionMs);
    Task<long> GetPositionAsync(string filePath);
}
