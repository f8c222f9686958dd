/*
 * UI tests for the duty, cleaning, slot-template and public-witnessing screens. Each test starts
 * an onboarded app harness and seeds the repository directly. It then drives the screens with text
 * commands through Send and reads the repository back to check what the UI stored. Every date is
 * relative to the Monday of the current week, so the weeks involved lie ahead of the run day
 * whenever the tests run. Ref turns a visible label into the #N handle that the commands address.
 */
using System.Globalization;
using Congregation.Core.Entities;

namespace Congregation.Tests.App;

public class DutiesTests
{
    /// <summary>
    /// Computed once from the local date. MondayOf maps a date to its week's Monday, so
    /// Monday.AddDays(7) starts next week and AddDays(9) is next week's Wednesday.
    /// </summary>
    static readonly DateOnly Monday = WeekPublishState.MondayOf(DateOnly.FromDateTime(DateTime.Today));

    [Fact]
    public async Task A42_ADatesDutyIsPickedAndPublished()
    {
        using var app = new CongregationApp(onboard: true);
        var repo = await app.Repository();
        // Nine days ahead lands in next week, which is why the publish check below looks at the
        // week starting Monday + 7.
        var date = Monday.AddDays(9);
        await repo.SaveScheduleEventAsync(new ScheduleEvent { Id = Guid.NewGuid(), Date = date, EventType = EventType.MidweekMeeting, UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = Guid.Empty });
        app.Send("go Feladatok");
        // The label is formatted with the invariant culture, so finding the row does not depend on
        // the machine's date settings.
        app.Send($"tap {app.Ref(date.ToString("yyyy.MM.dd.", CultureInfo.InvariantCulture))}");
        app.Send("tap —");
        app.Send($"pick {app.Ref("Mutasd megbízás")} Mindenki");
        app.Send("tap Anna Anna");
        app.Send("tap OK");
        // Ticking the only unchecked box publishes the week. The assertions below expect a
        // TasksAttendant flag for next week.
        app.Send($"toggle {app.Ref("[ ]")}");

        // The Rendező duty type must already exist after onboarding. Single throws if it is
        // missing or duplicated.
        var rendezo = (await repo.GetAllDutyTypesAsync()).Single(d => d.Name == "Rendező");
        var a = Assert.Single(await repo.GetMeetingTaskAssignmentsInRangeAsync(date, date));
        Assert.Equal((rendezo.Id, 1), (a.DutyTypeId, a.Position));
        Assert.Contains((await repo.GetAllWeekPublishStatesAsync()),
            s => s.WeekStart == Monday.AddDays(7) && s.Module == ScheduleModule.TasksAttendant && s.Published);
        Assert.Contains("Anna", app.Screen);
    }

    [Fact]
    public async Task A42_PublishFlagsAreSeededOnceSoAWeekWithDataLeftUnpublishedStaysSo()
    {
        using var app = new CongregationApp(onboard: true);
        // The administrator's start seeds the flags of the weeks that had data then.
        app.Restart();
        // Lets the start-up work finish before the public talk is written, so the talk cannot
        // count as data present at the first start.
        app.Send("wait 3000");
        // Monday + 13 is next week's Sunday, so the week starting Monday + 7 gets data only after
        // the seeding has run.
        await (await app.Repository()).SavePublicTalkMeetingAsync(new PublicTalkMeeting { Date = Monday.AddDays(13), UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = Guid.Empty });
        app.Restart();
        app.Send("wait 3000");
        // Even after a second restart that week has no flag at all. Seeding ran once and is not
        // repeated for data added later.
        Assert.DoesNotContain(await (await app.Repository()).GetAllWeekPublishStatesAsync(), s => s.WeekStart == Monday.AddDays(7));
    }

    [Fact]
    public async Task A43_SlotTemplatesAreSavedInOrderAndUsedByTheGeneration()
    {
        using var app = new CongregationApp(onboard: true);
        var repo = await app.Repository();
        // A Wednesday midweek schedule with a 20-day horizon gives the generation events inside
        // the 30-day window read back below.
        await repo.SaveCongregationMeetingScheduleAsync(new CongregationMeetingSchedule
        {
            EventType = EventType.MidweekMeeting, DayOfWeek = DayOfWeek.Wednesday, IsActive = true, HorizonDays = 20, UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = Guid.Empty,
        });
        app.Send("tap Beosztások…");
        // Adds Rendező first and Mikrofon second, so the list starts in the entered order.
        foreach (var duty in new[] { "Rendező", "Mikrofon" })
        {
            app.Send($"pick {app.Ref("Válassz beosztást")} {duty}");
            app.Send("tap + Hozzáadás");
        }
        // The expected order below is the reverse of the entered one, so this ▼ tap must swap the
        // two entries.
        app.Send("tap ▼");
        app.Send("tap Mentés");
        app.Send("back");

        var names = (await repo.GetAllDutyTypesAsync()).ToDictionary(d => d.Id, d => d.Name);
        // Templates are sorted by OrderIndex, so the check is about the saved order rather than
        // the order the repository returns.
        var templates = (await repo.GetSlotTemplatesForEventTypeAsync(EventType.MidweekMeeting)).OrderBy(t => t.OrderIndex);
        Assert.Equal(["Mikrofon", "Rendező"], templates.Select(t => names[t.DutyTypeId]));
        var events = await repo.GetScheduleEventsInRangeAsync(Monday, Monday.AddDays(30));
        Assert.NotEmpty(events);
        // Each generated event must carry its slots in the template order, which shows that the
        // generation used the saved templates.
        Assert.All(events, e => Assert.Equal(["Mikrofon", "Rendező"], e.Slots.Select(s => names[s.DutyTypeId])));
    }

    [Fact]
    public async Task A62_CleaningGroupsAreSetAndAutoAssignRotatesKeepingAnExistingWeek()
    {
        using var app = new CongregationApp(onboard: true);
        var repo = await app.Repository();
        var groups = new[] { "Alfa", "Béta", "Gamma" }.Select(n => new ServiceGroup { Id = Guid.NewGuid(), Name = n, CreatedAt = DateTimeOffset.UtcNow, UpdatedAt = DateTimeOffset.UtcNow }).ToList();
        foreach (var g in groups) await repo.SaveServiceGroupAsync(g);
        // Builds week i's header label, e.g. Week(1) is next Monday in yyyy.MM.dd. form followed
        // by " hét:".
        string Week(int i) => Monday.AddDays(7 * i).ToString("yyyy.MM.dd.", CultureInfo.InvariantCulture) + " hét:";
        app.Send("go Takaritas");
        app.Send($"tap {app.Ref(Week(1))}");
        // The Gamma toggle is one line above its label, so the handle is the label's number minus
        // one. This sets Gamma for week 1 before auto-assign runs from week 0.
        app.Send($"toggle #{int.Parse(app.Ref("Gamma")[1..]) - 1}");
        app.Send($"tap {app.Ref(Week(0))}");
        app.Send("tap Automatikus beosztás");
        app.Send($"type {app.Ref("Entry: \"12\"")} 4");
        app.Send($"type {app.Ref("Entry: \"2\"")} 1");
        app.Send($"toggle {app.Ref("[ ]")}");
        app.Send("tap Beosztás");

        // A 70-day range covers ten weeks, so any extra stored week would raise the count checked
        // below.
        var byWeek = (await repo.GetCleaningAssignmentsInRangeAsync(Monday, Monday.AddDays(70)))
            .ToDictionary(a => a.WeekStart, a => groups.Single(g => g.Id == a.ServiceGroupId).Name);
        // Week 1 keeps the Gamma set by hand, and the rotation fills the other three weeks around
        // it.
        Assert.Equal(["Alfa", "Gamma", "Alfa", "Béta"], Enumerable.Range(0, 4).Select(i => byWeek[Monday.AddDays(7 * i)]));
        Assert.Equal(4, byWeek.Count);
    }

    [Fact]
    public async Task A63_ALocationAndAShiftWithTwoParticipantsAreSavedAndAnEarlyEndIsRefused()
    {
        using var app = new CongregationApp(onboard: true);
        var repo = await app.Repository();
        await repo.SavePersonAsync(new Person
        {
            Id = Guid.NewGuid(), DisplayName = "Béla", FullName = "Kiss Béla", LastName = "Kiss", FirstName = "Béla", Gender = Gender.Male,
            CreatedAt = DateTimeOffset.UtcNow, UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = Guid.Empty,
        });
        app.Send("go KozteruletiTanuskodas");
        app.Send("tap Új helyszín");
        app.Send($"type {app.Ref("Entry:")} Fő tér");
        app.Send("tap Mentés");
        app.Send("tap Új időpont");
        // Moves the end time, shown as 11:00, to 08:00, earlier than the 9:00 start, so the save
        // must be refused and no shift stored.
        app.Send($"date {app.Ref("Time: 11:00")} 08:00");
        app.Send("answer OK");
        app.Send("tap Mentés");
        Assert.Contains("A befejezés legyen későbbi a kezdésnél.", app.Screen);
        // MinValue through MaxValue covers every date, so any stored shift would fail this check.
        Assert.Empty(await repo.GetPublicWitnessingShiftsInRangeAsync(DateOnly.MinValue, DateOnly.MaxValue));

        // Restores the end to 11:00. The start was never touched, which is why the stored shift is
        // 9:00–11:00.
        app.Send($"date {app.Ref("Time: 08:00")} 11:00");
        foreach (var name in new[] { "Anna Anna", "Kiss Béla" })
        {
            app.Send("tap ➕ Hozzáadás");
            app.Send($"tap {name}");
            app.Send("tap OK");
        }
        app.Send("tap Mentés");

        Assert.Equal("Fő tér", Assert.Single(await repo.GetAllPublicWitnessingLocationsAsync()).Name);
        var shift = Assert.Single(await repo.GetPublicWitnessingShiftsInRangeAsync(DateOnly.MinValue, DateOnly.MaxValue));
        Assert.Equal((new TimeOnly(9, 0), new TimeOnly(11, 0)), (shift.StartTime, shift.EndTime));
        // Both added participants must be stored as signups tied to the new shift's id.
        Assert.Equal(2, (await repo.GetAllPublicWitnessingSignupsAsync()).Count(s => s.ShiftId == shift.Id));
    }
}
