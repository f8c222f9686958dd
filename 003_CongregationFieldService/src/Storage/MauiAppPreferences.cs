/*
 * Passes string preference reads and writes straight to the MAUI default preferences store.
 */
using Congregation.Core.Storage;

namespace Congregation.FieldService.Storage;

/// <summary>
/// Thin pass-through over `Microsoft.Maui.Storage.Preferences` implementing
/// `IAppPreferences`.
/// </summary>
public sealed class MauiAppPreferences : IAppPreferences
{
    public string Get(string key, string fallback)
        => Microsoft.Maui.Storage.Preferences.Default.Get(key, fallback);

    /// <summary>
    /// Set refuses an empty key and a null value, while Get passes its arguments on unchecked.
    /// </summary>
    public void Set(string key, string value)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        ArgumentNullException.ThrowIfNull(value);
        Microsoft.Maui.Storage.Preferences.Default.Set(key, value);
    }
}
