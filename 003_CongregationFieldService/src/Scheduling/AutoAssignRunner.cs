using System;
using System.Collections.Generic;

namespace Congregation.FieldService.Scheduling;

/// <summary>
/// Runs one pass of the auto-assign algorithm over a set of schedule rows whose
/// meetings all fall within a single calendar month, and writes the result as
/// ordinary current assignments.
/// </summary>
public static class AutoAssignRunner
{
    /// <summary>Summary of one run.</summary>
    public sealed record Result(string MonthLabel, int Assigned, int Skipped);

    /// <summary>
    /// Records one kept assignment so later picks see the person as taken, count one more use and
    /// note this meeting's date as their latest.
    /// </summary>
    private static void Keep(Guid? id, HashSet<Guid> taken, Dictionary<Guid, int> counts, Dictionary<Guid, DateOnly> last, DateOnly date)
    {
        // A null id means the role is empty; nothing is recorded.
        if (id is not { } v)
            return;
        taken.Add(v);
        // Throws if the id has no entry in counts, so every candidate must be seeded before this
        // is called.
        counts[v] += 1;
        last[v] = date;
    }

    /// <summary>
    /// Indexed by month number minus one, so January is index 0.
    /// </summary>
    private static readonly string[] MonthNames = ["January", "February", "March", "April", "May", "June", "July", "August", "September", "October", "November", "December"];
}
