/*
 * Stores two user settings as strings through the injected IAppPreferences. Missing or malformed
 * values turn into fixed defaults instead of errors.
 */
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
    private const string ScheduleWeeksKey = "schedule-weeks";

    public bool FullCircuitOverseerProgram
    {
        // Anything other than a parsable true, including the empty fallback, reads as false.
        get => bool.TryParse(_preferences.Get(FullCircuitOverseerProgramKey, ""), out var full) && full;
        set => _preferences.Set(FullCircuitOverseerProgramKey, value.ToString());
    }

    /// <summary>How many weeks the printed schedule covers (1–8, 4 when unset).</summary>
    public int ScheduleWeeks
    {
        // Clamping happens on read, not on write: a saved 12 reads as 8, a saved 0 reads as 1, and
        // unparsable text reads as 4.
        get => int.TryParse(_preferences.Get(ScheduleWeeksKey, ""), out var weeks) ? Math.Clamp(weeks, 1, 8) : 4;
        set => _preferences.Set(ScheduleWeeksKey, value.ToString());
    }

    public AppSettings(IAppPreferences preferences)
    {
        // A null preferences object fails here, not on first use.
        _preferences = preferences ?? throw new ArgumentNullException(nameof(preferences));
    }
}
