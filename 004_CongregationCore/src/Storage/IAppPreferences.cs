namespace Congregation.Core.Storage;

/// <summary>Device-local UI preferences (not synced to the shared database).</summary>
public interface IAppPreferences
{
    /// <summary>
    /// Returns the fallback when the key has no stored value.
    /// </summary>
    string Get(string key, string fallback);

    void Set(string key, string value);
}
