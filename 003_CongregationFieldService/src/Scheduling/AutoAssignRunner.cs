using System;
using System.Collections.Generic;
using Congregation.Core.Entities;
using Congregation.Core.Scheduling;
using Congregation.FieldService.Pages;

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

    public static string MonthLabel(DateOnly month) => $"{MonthNames[month.Month - 1]} {month.Year}";

    /// <summary>
    /// Fills the chosen roles of the month's meetings in rotation (fewest uses, then longest since the
    /// last one) from the people eligible for each role, skipping those away that day or already
    /// serving that day. Assignments that stay (keep-existing, or roles not chosen) count as uses
    /// first. Assigned counts the meetings changed, Skipped the places nobody could fill.
    /// </summary>
    public static async Task<Result> RunAsync(FieldServiceSchedule schedule, AutoAssignOptions options)
    {
        var rows = schedule.Rows
            .Where(r => !r.IsCoVisitNotice && r.Date.Year == options.Month.Year && r.Date.Month == options.Month.Month)
            .OrderBy(r => r.Date).ThenBy(r => r.StartTime).ToList();
        var roles = new[]
        {
            new Role(options.Conductor, schedule.Conductors, o => o.ConductorId, (o, id) => o with { ConductorId = id }),
            new Role(options.Host, schedule.Hosts, o => o.HostIsKingdomHall ? Guid.Empty : o.HostId, (o, id) => o with { HostId = id }),
            new Role(options.Technician, schedule.Technicians, o => o.TechnicianId, (o, id) => o with { TechnicianId = id }),
        };
        var monthStart = new DateOnly(options.Month.Year, options.Month.Month, 1);
        FieldServiceAutoAssign.SeedLast(schedule.Assignments.Values.Where(a => a.Date < monthStart), roles[0].Last, roles[1].Last, roles[2].Last);
        var seen = schedule.People.Select(p => p.Id).Append(Guid.Empty)
            .Concat(rows.SelectMany(r => roles.Select(role => role.Of(schedule.OccurrenceOf(r) ?? default) ?? Guid.Empty)));
        foreach (var role in roles)
            foreach (var id in seen)
                role.Counts[id] = 0;

        // Conductor and technician are taken per day together; hosts are homes, taken on their own.
        var takenByDay = new Dictionary<(DateOnly, bool), HashSet<Guid>>();
        HashSet<Guid> Taken(DateOnly date, Role role) =>
            takenByDay.TryGetValue((date, ReferenceEquals(role, roles[1])), out var set) ? set : takenByDay[(date, ReferenceEquals(role, roles[1]))] = [];
        bool Replaced(Role role, Occurrence o) => role.Chosen && !(options.KeepExisting && role.Of(o) != null);

        foreach (var row in rows)
        {
            var o = schedule.OccurrenceOf(row) ?? default;
            foreach (var role in roles.Where(role => !Replaced(role, o)))
                Keep(role.Of(o), Taken(row.Date, role), role.Counts, role.Last, row.Date);
        }

        int assigned = 0, skipped = 0;
        foreach (var row in rows)
        {
            var before = schedule.OccurrenceOf(row) ?? default;
            var o = before;
            foreach (var role in roles.Where(role => Replaced(role, before)))
            {
                var pick = FieldServiceAutoAssign.Pick(role.Pool.Select(p => p.Id), row.Date, schedule.Unavailability,
                    role.Counts, role.Last, Taken(row.Date, role));
                if (pick is null)
                {
                    skipped++;
                    continue;
                }
                Keep(pick, Taken(row.Date, role), role.Counts, role.Last, row.Date);
                o = role.With(o, pick);
                if (ReferenceEquals(role, roles[1]))
                    o = o with { HostIsKingdomHall = false };
            }
            if (o == before)
                continue;
            await schedule.SetOccurrence(row, o);
            assigned++;
        }
        return new Result(MonthLabel(options.Month), assigned, skipped);
    }

    private sealed record Role(bool Chosen, List<Person> Pool, Func<Occurrence, Guid?> Of, Func<Occurrence, Guid?, Occurrence> With)
    {
        public Dictionary<Guid, int> Counts { get; } = [];
        public Dictionary<Guid, DateOnly> Last { get; } = [];
    }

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
