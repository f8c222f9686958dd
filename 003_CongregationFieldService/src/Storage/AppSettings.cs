using Congregation.Core.Storage;
using System;

namespace Congregation.FieldService.Storage;

/// <summary>
/// Manages application settings, including Circuit Overseer report preferences.
/// </summary>
public sealed class AppSettings
{
    private readonly IAppPreferences _preferences;

    // Preference keys
    private const string FullCircuitOverseerProgramKey = "kof-full-program";

    public bool FullCircuitOverseerProgram
    {
        set => _preferences.Set(FullCircuitOverseerProgramKey, value.ToString());
    }

    public AppSettings(IAppPreferences preferences)
    {
        // Null is rejected at construction, so later preference writes cannot fail on a missing
        // store.
        _preferences = preferences ?? throw new ArgumentNullException(nameof(preferences));
    }
}
