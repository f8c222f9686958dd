/*
 * UI tests for the field-service screens: weekly meeting times, conductor auto-assignment, edits
 * to a single occurrence, monthly reports, statistics, meeting attendance and the S1 totals.
 * Shared helpers seed people, reports and a weekly schedule through FieldServiceApp. Each test
 * drives the app with text commands, then checks the repository or the HTML written to the cache
 * folder. Today and Tomorrow are read once from the local clock, so every date check is relative
 * to the run day.
 */
using Congregation.Core.Entities;
using Congregation.Core.Printing;
using Congregation.Tests.FieldService;

namespace Congregation.Tests.App;

public class FieldServiceTests
{
    static readonly DateOnly Today = DateOnly.FromDateTime(DateTime.Today);
    static readonly DateOnly Tomorrow = Today.AddDays(1);
    static readonly TimeOnly NineThirty = new(9, 30);

    /// <summary>The app with Béla and Csaba (conductors) in one group meeting on tomorrow's weekday at 9:30.</summary>
    static async Task<(CongregationApp App, Person Bela, Person Csaba)> ScheduleAsync()
    {
        var app = new CongregationApp(onboard: true);
        var (bela, csaba) = (FieldServiceApp.Person("Béla"), FieldServiceApp.Person("Csaba"));
        // If seeding throws, the app is disposed here. The caller only owns the app once the tuple
        // has been returned.
        try
        {
            await FieldServiceApp.SeedAsync(await app.Repository(), Tomorrow.DayOfWeek, NineThirty, [bela, csaba], [bela, csaba], []);
        }
        catch
        {
            app.Dispose();
            throw;
        }
        return (app, bela, csaba);
    }

    /// <summary>
    /// Builds a report marked as participated for the given month's year and month. Hours and
    /// studies stay null unless given, e.g. Report(p, Today, studies: 1) has Hours null and
    /// BibleStudies 1.
    /// </summary>
    static FieldServiceReport Report(Person p, DateOnly month, int? hours = null, int? studies = null) => new()
    {
        Id = Guid.NewGuid(), PersonId = p.Id, Year = month.Year, Month = month.Month, Participated = true, Hours = hours,
        BibleStudies = studies, UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = Guid.Empty,
    };

    /// <summary>The #N of the first line after the line holding TEXT, plus OFFSET.</summary>
    static string After(CongregationApp app, string text, int offset = 1) => $"#{int.Parse(app.Ref(text)[1..]) + offset}";

    [Fact]
    public async Task A39_WeeklyTimeIsSavedWithItsGroupsAndAnUnreadableTimeIsRefused()
    {
        using var app = new CongregationApp(onboard: true);
        var repo = await app.Repository();
        var group = new ServiceGroup { Id = Guid.NewGuid(), Name = "1. csoport", CreatedAt = DateTimeOffset.UtcNow, UpdatedAt = DateTimeOffset.UtcNow };
        await repo.SaveServiceGroupAsync(group);
        app.Send("go Szantofoldi");
        app.Send("tap Időpontok");
        app.Send("tap + Időpont hozzáadása");
        app.Send($"pick {app.Ref("Picker:")} Csütörtök");
        // A dot instead of a colon makes the time unreadable. The save answers with "Hibás
        // időpont: 9.30" and stores nothing.
        app.Send($"type {app.Ref("Entry: \"9:00\"")} 9.30");
        Assert.Contains("Hibás időpont: 9.30", app.Send("tap Mentés"));
        Assert.Empty(await repo.GetAllFieldServiceMeetingTimesAsync());

        // The entry now displays 9.30, so it is found by that text and corrected to 9:30.
        app.Send($"type {app.Ref("Entry: \"9.30\"")} 9:30");
        app.Send("tap Csoportok…");
        // Ticks the only group, the one saved above, which the stored time must then list as its
        // single GroupId.
        app.Send($"toggle {app.Ref("[ ]")}");
        app.Send("tap Kész");
        Assert.Contains("Csütörtök 9:30", app.Send("tap Mentés"));
        var time = Assert.Single(await repo.GetAllFieldServiceMeetingTimesAsync());
        Assert.Equal((DayOfWeek.Thursday, NineThirty, group.Id), (time.DayOfWeek, time.StartTime, Assert.Single(time.GroupIds)));
    }

    [Fact]
    public async Task A39_AutoAssignFillsAMonthAndPassesOverSomeoneAway()
    {
        var (app, bela, csaba) = await ScheduleAsync();
        // ScheduleAsync hands back an undisposed app, and this discard using makes the test
        // dispose it.
        using var _ = app;
        var repo = await app.Repository();
        // csaba is away from today through Today + 20, so the auto-assignment must pass over him
        // for those dates.
        await repo.SaveUnavailabilityEntryAsync(new UnavailabilityEntry
        {
            Id = Guid.NewGuid(), PersonId = csaba.Id, DateRangeStart = Today, DateRangeEnd = Today.AddDays(20),
        });
        app.Send("go Szantofoldi");
        app.Send("tap Automatikus beosztás");
        Assert.Contains("Helyszín beosztása (nincs bejelölt gazda", app.Screen);
        app.Send("tap Beosztás");

        var stored = await repo.GetFieldServiceAssignmentsInRangeAsync(Today, Tomorrow.AddMonths(1).AddDays(-1));
        // Expects one assignment per week in the month from tomorrow: it counts d in 0..30 that
        // are multiples of 7 and still fall before Tomorrow.AddMonths(1). A 30-day month gives d =
        // 0, 7, 14, 21, 28, so five; a 28-day month drops 28, so four.
        Assert.Equal(Enumerable.Range(0, 31).Count(d => Tomorrow.AddDays(d) < Tomorrow.AddMonths(1) && d % 7 == 0), stored.Count);
        // On or before Today + 20 the conductor must be bela. Later dates compare ConductorId with
        // itself, so any conductor passes there.
        Assert.All(stored, a => Assert.Equal(a.Date <= Today.AddDays(20) ? bela.Id : a.ConductorId, a.ConductorId));
        // At least one later week must go to csaba, so the rotation uses him again once the
        // absence ends.
        Assert.Contains(stored, a => a.ConductorId == csaba.Id);
    }

    [Fact]
    public async Task A39_A17_ABrotherGivenTheDutiesTheAppMadeAtStartIsAutoAssignedAsConductorAndTechnician()
    {
        using var app = new CongregationApp(onboard: true);
        var repo = await app.Repository();
        var bela = FieldServiceApp.Person("Béla");
        await repo.SavePersonAsync(bela);
        // GroupIds is empty, so this meeting time belongs to no service group.
        await repo.SaveFieldServiceMeetingTimeAsync(new FieldServiceMeetingTime { Id = Guid.NewGuid(), DayOfWeek = Tomorrow.DayOfWeek, StartTime = NineThirty, GroupIds = [], UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = Guid.Empty });
        // The duty types are made at the administrator's start, and ticked in the person editor.
        app.Restart();
        app.Send("wait 3000");
        app.Send("go MainPage");
        app.Send("tap Béla");
        app.Send("tap Gyülekezeti");
        // Each duty's checkbox is on the line before its label, hence the -1 offset.
        app.Send($"toggle {After(app, "Szántóföldi összejövetelek vezetése", -1)}");
        app.Send($"toggle {After(app, "Technikus", -1)}");
        app.Send("wait 1500");

        app.Send("go Szantofoldi");
        app.Send("tap Automatikus beosztás");
        app.Send("tap Beosztás");
        var first = (await repo.GetFieldServiceAssignmentsInRangeAsync(Tomorrow, Tomorrow)).Single();
        // Ticking both duties must make bela the only candidate for conductor and for technician
        // on the first occurrence.
        Assert.Equal((bela.Id, bela.Id), (first.ConductorId, first.TechnicianId));
    }

    [Fact]
    public async Task A39_ConductorPickedInTheOccurrenceThenCombinedAndPublishedAreSaved()
    {
        var (app, bela, _) = await ScheduleAsync();
        using var __ = app;
        var repo = await app.Repository();
        app.Send("go Szantofoldi");
        app.Send("tap Beosztás…");
        // The empty conductor button shows "[—]". Tapping it must open the person-selection modal
        // checked next.
        app.Send($"tap {app.Ref("[—]")}");
        Assert.Contains("== Személy kiválasztása (modal) ==", app.Screen);
        app.Send("tap Béla");
        app.Send("tap OK");
        Assert.Contains("[Béla]", app.Screen);
        // The pick is stored at once, before the editor is closed with Kész.
        Assert.Equal(bela.Id, Assert.Single(await repo.GetFieldServiceAssignmentsInRangeAsync(Tomorrow, Tomorrow)).ConductorId);

        app.Send("tap Kész");
        app.Send($"toggle {app.Ref("Switch:")}");
        // Finds tomorrow's row by its formatted date and its "[tap]" marker, then takes the #N at
        // the start of the line.
        var row = app.Screen.Split('\n').First(l => l.Contains($"{Tomorrow:yyyy. MM. dd.}") && l.Contains("[tap]")).Trim().Split(' ')[0];
        // The checkbox sits one line above the row. After the tap the returned screen must show ☑.
        Assert.Contains("☑", app.Send($"tap #{int.Parse(row[1..]) - 1}"));
        var saved = Assert.Single(await repo.GetFieldServiceAssignmentsInRangeAsync(Tomorrow, Tomorrow));
        // The conductor, the switch and the row checkbox must all be stored on the single
        // assignment.
        Assert.Equal((bela.Id, true, true), (saved.ConductorId, saved.Combined, saved.Published));
    }

    [Fact]
    public async Task A40_TypedReportIsSavedAndDeletedWhenEmptied()
    {
        using var app = new CongregationApp(onboard: true);
        var repo = await app.Repository();
        var bela = FieldServiceApp.Person("Béla");
        await repo.SavePersonAsync(bela);
        app.Send("go SzantofoldiJelentes");
        // The line right after the name is the participation toggle; an offset of 2 reaches the
        // entry for the study count.
        app.Send($"toggle {After(app, "Béla")}");
        app.Send($"type {After(app, "Béla", 2)} 2");
        // The pause lets the save finish before the repository is read.
        app.Send("wait 900");
        var report = Assert.Single(await repo.GetFieldServiceReportsForMonthAsync(Today.Year, Today.Month));
        Assert.Equal((bela.Id, true, (int?)2), (report.PersonId, report.Participated, report.BibleStudies));
        // Typed and the filter changed at once: the edit is saved, not dropped with the old rows.
        app.Send($"type {After(app, "Béla", 2)} 3");
        app.Send($"toggle {app.Ref("Switch:")}");
        app.Send("wait 900");
        Assert.Equal(3, Assert.Single(await repo.GetFieldServiceReportsForMonthAsync(Today.Year, Today.Month)).BibleStudies);

        // Unticking participation empties the row, and an emptied report is deleted rather than
        // kept.
        app.Send($"toggle {After(app, "Béla")}");
        app.Send("wait 900");
        Assert.Empty(await repo.GetFieldServiceReportsForMonthAsync(Today.Year, Today.Month));
    }

    [Fact]
    public async Task A41_StatisticsCountTheMonthsReportsAndPrintWritesTheHtml()
    {
        using var app = new CongregationApp(onboard: true);
        var repo = await app.Repository();
        var (bela, csaba) = (FieldServiceApp.Person("Béla"), FieldServiceApp.Person("Csaba"));
        foreach (var p in new[] { bela, csaba }) await repo.SavePersonAsync(p);
        await repo.SaveFieldServiceReportAsync(Report(bela, Today, studies: 1));
        await repo.SaveFieldServiceReportAsync(Report(csaba, Today, studies: 2));
        app.Send("go SzantofoldiStatisztika");
        // Takes the four lines starting with the one that ends in "Összesen" and drops each line's
        // #N. That gives two reports and 3 as the sum of the 1 and 2 studies; neither report has
        // hours.
        Assert.Equal(["Összesen", "2", "0", "3"], app.Screen.Split('\n').SkipWhile(l => !l.EndsWith("Összesen")).Take(4).Select(l => l.Split(' ', 2)[1]));

        Assert.Contains("[launcher] open file", app.Send("tap Megnyitás / nyomtatás"));
        // The HTML is written to the cache folder under a name carrying the year and month.
        var html = File.ReadAllText(Path.Combine(app.Dir, "cache", $"szantofoldi-kimutatas-{Today:yyyy-MM}.html"));
        Assert.Contains("Jelentések száma", html);
    }

    [Fact]
    public async Task A59_AttendanceIsSavedAndReadBack()
    {
        using var app = new CongregationApp(onboard: true);
        app.Send("go MeetingAttendance");
        // 80 and 12 go into the two entries after the midweek label; the printed midweek figure
        // below is their sum, 92.
        app.Send($"type {After(app, "(hét közbeni)")} 80");
        app.Send($"type {After(app, "(hét közbeni)", 2)} 12");
        Assert.Contains("Mentve: 1 alkalom.", app.Send("tap Mentés"));
        app.Restart();
        // After a restart the stored 80 must be shown again, so the value comes from storage and
        // not from page state.
        Assert.Contains("Entry: \"80\"", app.Send("go MeetingAttendance"));
        // From September the year passed is the next calendar year, e.g. a run in October of year
        // Y passes Y + 1.
        var html = await AttendancePrinter.BuildHtmlAsync(await app.Repository(), Today.Month >= 9 ? Today.Year + 1 : Today.Year, AttendancePrinter.Mode.Midweek);
        Assert.Contains("<td>92</td>", html);
    }

    [Fact]
    public async Task A60_S1TotalsMatchTheReports()
    {
        using var app = new CongregationApp(onboard: true);
        var repo = await app.Repository();
        var (bela, csaba) = (FieldServiceApp.Person("Béla"), FieldServiceApp.Person("Csaba"));
        // Only csaba is a regular pioneer, so his report alone feeds the pioneer row.
        csaba.PioneerStatus = PioneerStatus.Regular;
        foreach (var p in new[] { bela, csaba }) await repo.SavePersonAsync(p);
        // Reports are for the previous month, the month the S1 page shows.
        var month = Today.AddMonths(-1);
        await repo.SaveFieldServiceReportAsync(Report(bela, month, studies: 1));
        await repo.SaveFieldServiceReportAsync(Report(csaba, month, hours: 50, studies: 2));
        app.Send("go SzantofoldiOsszesito");
        // Returns the three values on the lines after the heading that ends in NAME, each with its
        // #N stripped.
        string[] Row(string name) => app.Screen.Split('\n').SkipWhile(l => !l.EndsWith(name)).Skip(1).Take(3).Select(l => l.Split(' ', 2)[1]).ToArray();
        // The pioneer row counts 1 report, 50 hours and 2 studies, all from csaba's report.
        Assert.Equal(["1", "50", "2"], Row("Általános úttörők"));
        // The totals add bela's report: 2 reports, still 50 hours, and 1 + 2 = 3 studies.
        Assert.Equal(["2", "50", "3"], Row("Összesen"));
    }
}
