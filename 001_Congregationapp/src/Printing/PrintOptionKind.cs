namespace Congregation.App.Printing;

/// <summary>
/// A nyomtatható nézetek fajtái.
/// </summary>
public enum PrintOptionKind
{
    /// <summary>
    /// None stands for no printable view being chosen.
    /// </summary>
    None,
    Weekly,
    Monthly,
    People,
    WeeklyOverview,
    FieldGroups,
    MonthRange,
    Attendance,
    AnalysisYear,
    FieldSchedule
}
