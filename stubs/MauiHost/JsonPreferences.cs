// Stand-in for the platform's preferences (SharedPreferences, ApplicationData): values kept as
// invariant text in a JSON file under LocalApplicationData.
using System.Globalization;
using System.Text.Json;

namespace MauiHost;

internal sealed class JsonPreferences : IPreferences
{
    private readonly string _path = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "preferences.json");
    private readonly Dictionary<string, string> _values;

    public JsonPreferences()
    {
        _values = File.Exists(_path)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_path)) ?? new()
            : new();
    }

    public bool ContainsKey(string key, string? sharedName = null)
    {
        lock (_values)
            return _values.ContainsKey(Key(key, sharedName));
    }

    public void Remove(string key, string? sharedName = null) => Change(v => v.Remove(Key(key, sharedName)));

    public void Clear(string? sharedName = null) =>
        Change(v => v.Keys.Where(k => k.StartsWith(Key("", sharedName))).ToList().ForEach(k => v.Remove(k)));

    /// <summary>
    /// A null value is stored here as empty text, where MAUI's preferences remove the key. Types
    /// MAUI rejects with NotSupportedException are accepted here.
    /// </summary>
    public void Set<T>(string key, T value, string? sharedName = null) =>
        Change(v => v[Key(key, sharedName)] = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty);

    public T Get<T>(string key, T defaultValue, string? sharedName = null)
    {
        lock (_values)
        {
            return _values.TryGetValue(Key(key, sharedName), out var text)
                ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)
                : defaultValue;
        }
    }

    private static string Key(string key, string? sharedName) => $"{sharedName}/{key}";

    private void Change(Action<Dictionary<string, string>> change)
    {
        lock (_values)
        {
            change(_values);
            File.WriteAllText(_path, JsonSerializer.Serialize(_values));
        }
    }
}
