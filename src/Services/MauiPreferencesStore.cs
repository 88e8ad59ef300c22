/*
 * Puts MAUI's default preferences behind an interface, so code taking IPreferencesStore works with
 * any store put in its place.
 */
namespace MegaPlayer.Services;

public interface IPreferencesStore
{
    T Get<T>(string key, T defaultValue);
    void Set<T>(string key, T value);
}

public class MauiPreferencesStore : IPreferencesStore
{
    public T Get<T>(string key, T defaultValue) => Preferences.Default.Get(key, defaultValue);

    public void Set<T>(string key, T value) => Preferences.Default.Set(key, value);
}
