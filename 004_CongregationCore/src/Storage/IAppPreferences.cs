namespace Congregation.Core.Storage;

/// <summary>Device-local UI preferences (not synced to the shared database).</summary>
public interface IAppPreferences
{
    /// <summary>
    /// Returns the fallback when the key has no stored value.
    /// </summary>
    string Get(string key, string fallback);

    void Set(string key, string value);

    /// <summary>
    /// A typed value stored as text (JSON, strings as they are); default when absent or empty.
    /// </summary>
    T? Get<T>(string key)
    {
        var text = Get(key, "");
        if (string.IsNullOrEmpty(text)) return default;
        if (typeof(T) == typeof(string)) return (T)(object)text;
        return System.Text.Json.JsonSerializer.Deserialize<T>(text);
    }

    /// <summary>Stores a typed value as text; null stores the empty text.</summary>
    void Set<T>(string key, T value) =>
        Set(key, value switch { null => "", string s => s, _ => System.Text.Json.JsonSerializer.Serialize(value) });
}

/// <summary>
/// Preferences kept in a JSON file; <see cref="Shared"/> is the default store of Core code that is
/// given none (an app may replace it with its own).
/// </summary>
public sealed class AppPreferences : IAppPreferences
{
    private readonly string _path;
    private readonly object _gate = new();

    public AppPreferences(string path) => _path = path;

    public static IAppPreferences Shared { get; set; } = new AppPreferences(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Congregation", "preferences.json"));

    public string Get(string key, string fallback)
    {
        lock (_gate) return Load().TryGetValue(key, out var v) ? v : fallback;
    }

    public void Set(string key, string value)
    {
        lock (_gate)
        {
            var all = Load();
            all[key] = value;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            File.WriteAllText(_path, System.Text.Json.JsonSerializer.Serialize(all));
        }
    }

    private Dictionary<string, string> Load() => File.Exists(_path)
        ? System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_path)) ?? []
        : [];
}
