/*
 * Checks that each printable sheet on the print page carries the seeded data and that its options
 * change the output. The test seeds an elder conductor, a second person assigned to the
 * public-witnessing duty, a manual Saturday assignment and a circuit overseer visit. Each sheet is
 * printed through the launcher, and the written HTML file is read back.
 */
using System.Net;
using System.Text.RegularExpressions;
using Congregation.Core.Entities;
using Congregation.FieldService.Storage;

namespace Congregation.Tests.FieldService;

public class PrintTests
{
    [Fact]
    public async Task F12_EachSheetHoldsTheDataAndItsOptionsChangeIt()
    {
        using var app = new FieldServiceApp();
        var repo = await app.Repository();
        var (conductor, witness) = (FieldServiceApp.Person("Vezető Viktor"), FieldServiceApp.Person("Tanúskodó Tamás"));
        conductor.Privilege = CongregationPrivilege.Elder;
        // The fourth list holds the people offered as conductors, so only the elder can lead the
        // Saturday 9:30 meeting.
        await FieldServiceApp.SeedAsync(repo, DayOfWeek.Saturday, new TimeOnly(9, 30), [conductor, witness], [conductor], []);
        var duty = new DutyType { Id = Guid.NewGuid(), Name = FieldServiceEligibility.PublicWitnessingDutyName, Category = DutyCategory.FieldService, EligibilityRule = new() { AllowedRoles = [], AllowedGenders = [] } };
        await repo.SaveDutyTypeAsync(duty);
        await repo.SavePersonDutyTypeAssignmentAsync(new PersonDutyTypeAssignment { PersonId = witness.Id, DutyTypeId = duty.Id });
        var today = DateOnly.FromDateTime(DateTime.Today);
        // Shifts today back to this week's Monday, then forward five days. On a Wednesday this
        // gives -2+5 = +3. On a Sunday it gives -6+5 = -1, the Saturday just past.
        var saturday = today.AddDays(-(((int)today.DayOfWeek + 6) % 7) + 5);
        await repo.SaveFieldServiceAssignmentAsync(new FieldServiceAssignment { Date = saturday, StartTime = new TimeOnly(9, 30), ConductorId = conductor.Id, UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = Guid.Empty });
        await repo.SaveCongregationEventAsync(new CongregationEvent
        {
            Id = Guid.NewGuid(), Type = CongregationEventType.CircuitOverseerVisit, Name = "Látogatás", StartDate = saturday.AddDays(-4), EndDate = saturday.AddDays(1),
            CircuitOverseerName = "Kovács Péter", FieldServicePlan = [new(DayOfWeek.Thursday, new TimeOnly(10, 0), witness.Id)],
            LunchPlan = [new(DayOfWeek.Friday, conductor.Id)], UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = Guid.Empty,
        });
        // Turns a label's reference such as "#7" into a neighbouring control's reference, "#8" by
        // default. With by -1 it gives "#6", used for switches placed just before their label.
        string After(string label, int by = 1) => "#" + (int.Parse(app.Ref(label)[1..]) + by);
        // Takes the path of the .html file the launcher reports opening and reads that file.
        // Entities are decoded so accented names compare as plain text.
        string Html(string command) =>
            WebUtility.HtmlDecode(File.ReadAllText(Regex.Match(app.Send(command), @"\[launcher\] open file (.+\.html)").Groups[1].Value));

        app.Send("go print");
        app.Send("tap Szolgálati beosztás");
        var schedule = Html("tap Print");
        Assert.Contains("Vezető Viktor", schedule);
        // By default the schedule sheet has four week headings.
        Assert.Equal(4, Regex.Matches(schedule, "Kezdődő Hét \\(").Count);
        Assert.Contains("A4 portrait", schedule);
        app.Send($"pick {After("Hetek száma")} 2");
        app.Send($"toggle {After("Fekvő tájolás", -1)}");
        schedule = Html("tap Preview");
        Assert.Equal(2, Regex.Matches(schedule, "Kezdődő Hét \\(").Count);
        Assert.Contains("A4 landscape", schedule);
        // The week count is kept in AppSettings as well as changing the sheet.
        Assert.Equal(2, ((AppSettings)app.Host.Services.GetService(typeof(AppSettings))!).ScheduleWeeks);

        app.Send("tap Szolgálati csoportok");
        var groups = Html("tap Print");
        Assert.Contains("1. csoport", groups);
        Assert.Contains("Összesítés", groups);
        // Privileges are left out by default and the summary is included. The two toggles below
        // flip both.
        Assert.DoesNotContain("Vének", groups);
        app.Send($"toggle {After("Kiváltságokkal", -1)}");
        app.Send($"toggle {After("Összesítéssel", -1)}");
        groups = Html("tap Print");
        Assert.Contains("Vének", groups);
        Assert.DoesNotContain("Összesítés", groups);

        app.Send("tap Körzetfelvigyázói látogatás");
        var visit = Html("tap Print");
        Assert.Contains("Kovács Péter", visit);
        // The visit's field service plan row shows its time and leader. The lunch plan row shows
        // the conductor.
        Assert.Contains("<td>10:00</td><td>Tanúskodó Tamás</td>", visit);
        Assert.Contains("<td>Vezető Viktor</td>", visit);

        app.Send("tap Közterületi tanúskodás");
        var witnessing = Html("tap Print");
        Assert.Contains("Tanúskodó Tamás", witnessing);
        // Only people assigned to the public-witnessing duty type are listed, so the conductor is
        // absent.
        Assert.DoesNotContain("Vezető Viktor", witnessing);
        Assert.Contains("Saturday 9:30", witnessing);
        app.Send($"toggle {After("összejövetel-időpontjaival", -1)}");
        Assert.DoesNotContain("Saturday", Html("tap Print"));
    }
}
