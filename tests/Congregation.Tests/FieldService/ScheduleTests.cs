/*
 * Exercises the field service schedule screen: dated meeting rows with the next one marked,
 * editing one occurrence, and auto-assigning a month. Each test seeds the repository and then
 * calls Restart so the shell loads that data. It drives the app with text commands and checks both
 * the rendered screen and the stored assignments.
 */
using Congregation.Core.Entities;

namespace Congregation.Tests.FieldService;

public class ScheduleTests
{
    /// <summary>
    /// Read once for the whole class, so every test measures from the same day.
    /// </summary>
    static readonly DateOnly Today = DateOnly.FromDateTime(DateTime.Today);

    [Fact]
    public async Task F3_MeetingsShowAsDatedRowsWithTheNextMarked()
    {
        using var app = new FieldServiceApp();
        var repo = await app.Repository();
        var anna = FieldServiceApp.Person("Anna");
        var tomorrow = Today.AddDays(1);
        // The weekly meeting falls on tomorrow's weekday, so tomorrow is the first upcoming
        // occurrence and must carry the next marker.
        await FieldServiceApp.SeedAsync(repo, tomorrow.DayOfWeek, new TimeOnly(9, 30), [anna], [anna], []);
        await repo.SaveFieldServiceAssignmentAsync(new FieldServiceAssignment
        {
            Date = tomorrow, StartTime = new TimeOnly(9, 30), ConductorId = anna.Id, HostIsKingdomHall = true, UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = Guid.Empty,
        });
        // Three weeks later on the same weekday. The visit runs from the day before to two days
        // after, so it covers one meeting day.
        var visitDay = tomorrow.AddDays(21);
        await repo.SaveCongregationEventAsync(new CongregationEvent
        {
            Id = Guid.NewGuid(), Type = CongregationEventType.CircuitOverseerVisit, Name = "Látogatás", StartDate = visitDay.AddDays(-1), EndDate = visitDay.AddDays(2),
            CircuitOverseerName = "Kovács Péter", UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = Guid.Empty,
        });
        app.Restart();

        var lines = app.Screen.Split('\n');
        // Keeps tomorrow's row header plus the seven lines after it, enough to hold that row's
        // details.
        var next = string.Join("\n", lines.SkipWhile(l => !l.Contains($"{tomorrow:yyyy-MM-dd} {tomorrow.DayOfWeek}")).Take(8));
        foreach (var shown in new[] { "9:30", "1. csoport", "Levezető: Anna", "Helyszín: Kingdom Hall", "Technikus: —", "◀ következő" })
            Assert.Contains(shown, next);
        Assert.Single(lines, l => l.Contains("◀ következő"));
        // One row per weekly meeting in the range; the visit's day gives its place to one notice row.
        var count = Enumerable.Range(-FieldServiceScheduleDaysBack, FieldServiceScheduleDaysBack + 121).Count(d => Today.AddDays(d).DayOfWeek == tomorrow.DayOfWeek);
        // The range runs from DaysBack days ago to 120 days ahead inclusive: DaysBack+121 days.
        // The meeting weekday occurs in it once a week, and the visit's swap leaves the total
        // unchanged.
        Assert.Contains($"CollectionView: {count} rows", app.Screen);
        Assert.DoesNotContain($"{visitDay:yyyy-MM-dd}", app.Screen);
        // The notice row is dated by the event's start day, not by the meeting day it replaces.
        Assert.Contains($"{visitDay.AddDays(-1):yyyy-MM-dd} {visitDay.AddDays(-1).DayOfWeek}", app.Screen);
        Assert.Contains("Körzetfelvigyázói látogatás (Kovács Péter)", app.Screen);
    }

    [Fact]
    public async Task F4_PickConductorHostAndTechnicianSaveAndRevert()
    {
        using var app = new FieldServiceApp();
        var repo = await app.Repository();
        var (anna, bela, csaba) = (FieldServiceApp.Person("Anna"), FieldServiceApp.Person("Béla"), FieldServiceApp.Person("Csaba", canHost: true));
        var tomorrow = Today.AddDays(1);
        await FieldServiceApp.SeedAsync(repo, tomorrow.DayOfWeek, new TimeOnly(9, 30), [anna, bela, csaba], [anna], [bela]);
        app.Restart();

        app.Send($"tap {tomorrow:yyyy-MM-dd}");
        Assert.Contains("== Edit occurrence (modal) ==", app.Send("tap Edit"));
        var picker = app.Send("tap Change conductor");
        Assert.Contains("Conductor pick", picker);
        // Anna is the only listed conductor, so every tappable entry must name her.
        Assert.DoesNotContain(picker.Split('\n'), l => l.Contains("[tap]") && !l.Contains("Anna"));
        app.Send("tap Anna");
        app.Send("tap Change technician");
        app.Send("tap Béla");
        // Host choice stays disabled until the switch is turned on.
        Assert.Contains("button is disabled", app.Send("tap Change host"));
        app.Send($"toggle {app.Ref("Switch:")}");
        app.Send("tap Change host");
        var edited = app.Send("tap Kingdom Hall");
        Assert.Contains("Kingdom Hall", edited);
        var saved = app.Send("tap Save");
        Assert.Contains("Levezető: Anna", saved);
        Assert.Contains("Technikus: Béla", saved);
        var stored = Assert.Single(await repo.GetFieldServiceAssignmentsInRangeAsync(tomorrow, tomorrow));
        // Choosing Kingdom Hall sets the flag and leaves HostId empty.
        Assert.Equal((anna.Id, bela.Id, true, (Guid?)null), (stored.ConductorId, stored.TechnicianId, stored.HostIsKingdomHall, stored.HostId));

        app.Send($"tap {tomorrow:yyyy-MM-dd}");
        app.Send("tap Edit");
        app.Send("tap Change host");
        app.Send("tap Csaba");
        Assert.Contains("Helyszín: Csaba", app.Send("tap Save"));
        // Picking a person who can host stores that person's id in place of the hall.
        Assert.Equal(csaba.Id, (await repo.GetFieldServiceAssignmentsInRangeAsync(tomorrow, tomorrow))[0].HostId);

        app.Send($"tap {tomorrow:yyyy-MM-dd}");
        app.Send("tap Edit");
        Assert.Contains("Levezető: —", app.Send("tap Revert to rotation"));
        // Reverting removes the stored assignment, so the row falls back to an unfilled conductor.
        Assert.Empty(await repo.GetFieldServiceAssignmentsInRangeAsync(tomorrow, tomorrow));
    }

    [Fact]
    public async Task F5_AutoAssignAMonth()
    {
        using var app = new FieldServiceApp();
        var repo = await app.Repository();
        var (anna, dora, bela, csaba, emil) = (FieldServiceApp.Person("Anna"), FieldServiceApp.Person("Dóra"), FieldServiceApp.Person("Béla"),
            FieldServiceApp.Person("Csaba", canHost: true), FieldServiceApp.Person("Emil"));
        await FieldServiceApp.SeedAsync(repo, DayOfWeek.Saturday, new TimeOnly(9, 30), [anna, dora, bela, csaba, emil], [anna, dora], [bela]);
        // The first day of next month, so every Saturday in it is still ahead.
        var month = new DateOnly(Today.Year, Today.Month, 1).AddMonths(1);
        var saturdays = Enumerable.Range(0, DateTime.DaysInMonth(month.Year, month.Month)).Select(month.AddDays)
            .Where(d => d.DayOfWeek == DayOfWeek.Saturday).ToList();
        // Dóra is unavailable on the first Saturday, and Anna is set by hand on the second. Both
        // must shape the result.
        await repo.SaveUnavailabilityEntryAsync(new UnavailabilityEntry { Id = Guid.NewGuid(), PersonId = dora.Id, DateRangeStart = saturdays[0], DateRangeEnd = saturdays[0] });
        await repo.SaveFieldServiceAssignmentAsync(new FieldServiceAssignment
        {
            Date = saturdays[1], StartTime = new TimeOnly(9, 30), ConductorId = anna.Id, UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = Guid.Empty,
        });
        app.Restart();

        app.Send("tap Auto Assign");
        // MonthLabel builds the same text the picker offers.
        app.Send($"pick {app.Ref("Picker")} {Congregation.FieldService.Scheduling.AutoAssignRunner.MonthLabel(month)}");
        app.Send($"toggle {app.Ref("[ ]")}");
        Assert.Contains($"{saturdays.Count} alkalom beosztva, 0 hely üresen maradt", app.Send("tap Auto-assign"));

        var stored = (await repo.GetFieldServiceAssignmentsInRangeAsync(saturdays[0], saturdays[^1])).OrderBy(a => a.Date).ToList();
        Assert.Equal(saturdays, stored.Select(a => a.Date));
        // Béla is the only technician and Csaba the only possible host, so every Saturday gets
        // them.
        Assert.All(stored, a => Assert.Equal((bela.Id, csaba.Id), (a.TechnicianId, a.HostId)));
        Assert.Equal(anna.Id, stored[0].ConductorId);
        Assert.Equal(anna.Id, stored[1].ConductorId);
        var annas = stored.Count(a => a.ConductorId == anna.Id);
        // The two conductors share the month evenly, with Anna ahead by at most one.
        Assert.InRange(annas - stored.Count(a => a.ConductorId == dora.Id), 0, 1);
        // Emil is not a conductor, and no Saturday may be left without one.
        Assert.DoesNotContain(stored, a => a.ConductorId == emil.Id || a.ConductorId == null);
    }

    /// <summary>
    /// Lets F3 rebuild the schedule's range start from the same constant the schedule uses.
    /// </summary>
    const int FieldServiceScheduleDaysBack = Congregation.FieldService.Scheduling.FieldServiceSchedule.DaysBack;
}
