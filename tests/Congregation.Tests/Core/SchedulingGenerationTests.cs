/*
 * Checks that ScheduleGenerationService creates one event per active meeting schedule day within
 * its horizon. Each event gets slots from the active templates whose cadence matches. Rerunning
 * the service adds nothing, and a template added later is applied to the events already generated.
 */
using Congregation.Core.Entities;
using Congregation.Core.Scheduling;

namespace Congregation.Tests.Core;

public class SchedulingGenerationTests : RepositoryFixture
{
    [Fact]
    public async Task Generate_OverHorizon_NoDuplicates()
    {
        DateTimeOffset now = Now;
        DateOnly from = new(2026, 6, 1);
        // From Monday 1 June 2026, a 28-day horizon covers the Wednesdays 3, 10, 17 and 24 June; 1
        // July lies past it. The weekend schedule is inactive, so no Sundays appear.
        await Repo.SaveCongregationMeetingScheduleAsync(new CongregationMeetingSchedule
        {
            EventType = EventType.MidweekMeeting, DayOfWeek = DayOfWeek.Wednesday, IsActive = true, HorizonDays = 28, UpdatedAt = now, UpdatedBy = Guid.Empty,
        });
        await Repo.SaveCongregationMeetingScheduleAsync(new CongregationMeetingSchedule
        {
            EventType = EventType.WeekendMeeting, DayOfWeek = DayOfWeek.Sunday, IsActive = false, HorizonDays = 28, UpdatedAt = now, UpdatedBy = Guid.Empty,
        });
        async Task<Guid> DutyAsync()
        {
            DutyType d = new() { Id = Guid.NewGuid(), Name = "D", Category = DutyCategory.Meeting, EligibilityRule = new() { AllowedRoles = [], AllowedGenders = [] } };
            await Repo.SaveDutyTypeAsync(d);
            return d.Id;
        }
        Guid every = await DutyAsync(), first = await DutyAsync(), lastOfMonth = await DutyAsync();
        async Task<Guid> TemplateAsync(Guid duty, CadenceKind kind, int? week, bool active = true, int order = 0)
        {
            Guid id = Guid.NewGuid();
            await Repo.SaveSlotTemplateAsync(new SlotTemplate
            {
                Id = id, EventType = EventType.MidweekMeeting, DutyTypeId = duty, OrderIndex = order, IsActive = active,
                Cadence = new Cadence { Kind = kind, WeekOfMonth = week }, UpdatedAt = now, UpdatedBy = Guid.Empty,
            });
            return id;
        }
        await TemplateAsync(every, CadenceKind.EveryOccurrence, null);
        await TemplateAsync(first, CadenceKind.NthWeekOfMonth, 1, order: 1);
        // Week -1 selects the last matching weekday of the month, so this slot lands on 24 June,
        // while week 1 lands on 3 June.
        await TemplateAsync(lastOfMonth, CadenceKind.NthWeekOfMonth, -1, order: 2);
        // An inactive template never yields slots; its duty would show as ? in Shape.
        await TemplateAsync(await DutyAsync(), CadenceKind.EveryOccurrence, null, active: false);

        ScheduleGenerationService service = new(Repo);
        await service.GenerateAsync(from, Guid.Empty, now);
        // The second run must duplicate neither events nor slots.
        await service.GenerateAsync(from, Guid.Empty, now);
        string Shape(IEnumerable<ScheduleEvent> events) => string.Join(" ", events.OrderBy(e => e.Date).Select(e =>
            $"{e.Date:MM-dd}:" + string.Join(",", e.Slots.Select(s => s.DutyTypeId == every ? "E" : s.DutyTypeId == first ? "F" : s.DutyTypeId == lastOfMonth ? "L" : "?").Order())));
        Assert.Equal("06-03:E,F 06-10:E 06-17:E 06-24:E,L", Shape(await Repo.GetScheduleEventsInRangeAsync(from, from.AddDays(60))));

        // A template added later reaches the existing events without new events.
        Guid second = await DutyAsync();
        await TemplateAsync(second, CadenceKind.NthWeekOfMonth, 2);
        await service.GenerateAsync(from, Guid.Empty, now);
        IReadOnlyList<ScheduleEvent> events = await Repo.GetScheduleEventsInRangeAsync(from, from.AddDays(60));
        Assert.Equal(4, events.Count);
        // There are seven slots: four every-occurrence ones, the first-week and last-week ones,
        // and the new second-week slot on 10 June.
        Assert.Equal(7, events.Sum(e => e.Slots.Count));
        Assert.Contains(events.Single(e => e.Date == new DateOnly(2026, 6, 10)).Slots, s => s.DutyTypeId == second);
    }
}
