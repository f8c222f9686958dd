using Congregation.Core.Entities;
using Congregation.Core.Storage;

namespace Congregation.Core.Scheduling;

public sealed class ScheduleGenerationService
{
    private ICongregationRepository _repository;

    /// <summary>
    /// Rejecting null here means every instance holds a repository from construction on.
    /// </summary>
    public ScheduleGenerationService(ICongregationRepository repository)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
    }

    /// <summary>
    /// Creates the schedule events of every active meeting schedule from <paramref name="from"/> over
    /// its <see cref="CongregationMeetingSchedule.HorizonDays"/>, each with one slot per active slot
    /// template whose cadence falls on the date. Existing events are kept and only get the slots of
    /// templates they lack, so a second run adds nothing.
    /// </summary>
    public async Task GenerateAsync(DateOnly from, Guid by, DateTimeOffset now)
    {
        foreach (CongregationMeetingSchedule schedule in await _repository.GetAllCongregationMeetingSchedulesAsync())
        {
            if (!schedule.IsActive)
            {
                continue;
            }
            DateOnly end = from.AddDays(schedule.HorizonDays);
            List<SlotTemplate> templates = (await _repository.GetSlotTemplatesForEventTypeAsync(schedule.EventType))
                .Where(t => t.IsActive).OrderBy(t => t.OrderIndex).ToList();
            Dictionary<DateOnly, ScheduleEvent> existing = (await _repository.GetScheduleEventsInRangeAsync(from, end))
                .Where(e => e.EventType == schedule.EventType).GroupBy(e => e.Date).ToDictionary(g => g.Key, g => g.First());
            for (DateOnly date = from; date <= end; date = date.AddDays(1))
            {
                if (date.DayOfWeek != schedule.DayOfWeek)
                {
                    continue;
                }
                ScheduleEvent? ev = existing.GetValueOrDefault(date);
                bool isNew = ev is null;
                ev ??= new ScheduleEvent { Id = Guid.NewGuid(), Date = date, EventType = schedule.EventType, UpdatedAt = now, UpdatedBy = by };
                int added = 0;
                foreach (SlotTemplate t in templates)
                {
                    if (Falls(t.Cadence, date) && !ev.Slots.Any(s => s.SlotTemplateId == t.Id))
                    {
                        ev.Slots.Add(new AssignmentSlot
                        {
                            Id = Guid.NewGuid(), ScheduleEventId = ev.Id, DutyTypeId = t.DutyTypeId,
                            Status = AssignmentSlotStatus.Draft, SlotTemplateId = t.Id,
                        });
                        added++;
                    }
                }
                if (isNew || added > 0)
                {
                    ev.UpdatedAt = now;
                    ev.UpdatedBy = by;
                    await _repository.SaveScheduleEventAsync(ev);
                }
            }
        }
    }

    /// <summary>Every occurrence, or the Nth weekday of the month (-1 = the last).</summary>
    static bool Falls(Cadence cadence, DateOnly date) => cadence.Kind != CadenceKind.NthWeekOfMonth
        || (cadence.WeekOfMonth == -1 ? date.AddDays(7).Month != date.Month : (date.Day - 1) / 7 + 1 == cadence.WeekOfMonth);
}
