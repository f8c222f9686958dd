namespace Congregation.App;

/// <summary>
/// Result record for cleaning auto-assign actions.
/// </summary>
public sealed record CleaningAutoAssignResult(int Weeks, int PerWeek, bool KeepExisting);
