/*
 * Saves and restores one PlaybackState, which outlives a restart of the app.
 */
namespace MegaPlayer.Services;

using MegaPlayer.Models;

public interface IStateService
{
    Task SaveStateAsync(PlaybackState state);
    Task<PlaybackState> LoadStateAsync();
}
