/*
 * Passes each preference read and write straight to MAUI's default Preferences store.
 */
using Congregation.Core.Storage;

namespace Congregation.App.Storage;

public sealed class MauiAppPreferences : IAppPreferences
{
    /// <summary>
    /// Returns fallback when nothing is stored under key.
    /// </summary>
    public string Get(string key, string fallback)
        => Preferences.Default.Get(key, fallback);

    public void Set(string key, string value)
        => Preferences.Default.Set(key, value);
}
