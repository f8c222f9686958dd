using Congregation.Core.Entities;
using Congregation.Core.Storage;

namespace Congregation.App;

/// <summary>
/// Bootstrap: existing data that was created before the per-week published flag
/// shipped. Runs once per installation; afterwards the rule is "trust the stored
/// row" and no more inference happens.
///
/// Seed semantics: for each (week, module) that already has any data (LMM
/// assignments, public talks, cleaning), create a Published row. For task
/// areas, inference is per-task — a week is only published for the task areas
/// whose duties actually appear in existing rounds (Audio/Video duties ⇒ AV
/// published, Mic/Attendant/RovingMic duties ⇒ RoomMics published, etc.).
/// A single round with only Mic+AudioVideo duties therefore seeds AV and
/// RoomMics, not Zoom.
/// </summary>
internal static class WeekPublishSeeder
{
    private const string SeededKey = "week-publish-seeded-v2";

    public static async Task SeedExistingAsync(ICongregationRepository repo, Guid by)
    {
        if (Microsoft.Maui.Storage.Preferences.Default.Get(SeededKey, false)) return;
        // Only data from three years back to one year ahead is scanned; weeks outside this window
        // get no row.
        var min = DateOnly.FromDateTime(DateTime.Today.AddYears(-3));
        var max = DateOnly.FromDateTime(DateTime.Today.AddYears(1));

        // A set, so several meetings, talks or duties in one week and module yield a single row.
        var weeksWithData = new HashSet<(DateOnly, ScheduleModule)>();

        foreach (var meeting in await repo.GetLifeAndMinistryMeetingsInRangeAsync(min, max))
            weeksWithData.Add((WeekPublishState.MondayOf(meeting.WeekStart), ScheduleModule.Midweek));

        foreach (var talk in await repo.GetPublicTalkMeetingsInRangeAsync(min, max))
            weeksWithData.Add((WeekPublishState.MondayOf(talk.Date), ScheduleModule.Weekend));

        var dutyTypes = await repo.GetAllDutyTypesAsync();
        var dutyNameById = dutyTypes.ToDictionary(d => d.Id, d => d.Name);

        foreach (var assignment in await repo.GetMeetingTaskAssignmentsInRangeAsync(min, max))
        {
            // A duty type id with no matching type maps to an empty name; only duties that resolve
            // to a task area mark a week, so the others are skipped.
            var area = WeekPublishState.TaskAreaForDuty(
                dutyNameById.TryGetValue(assignment.DutyTypeId, out var dutyName) ? dutyName : "");
            if (area.HasValue)
                weeksWithData.Add((WeekPublishState.MondayOf(assignment.Date), area.Value));
        }

        foreach (var cleaning in await repo.GetCleaningAssignmentsInRangeAsync(min, max))
            weeksWithData.Add((WeekPublishState.MondayOf(cleaning.WeekStart), ScheduleModule.Cleaning));

        // One timestamp is shared by every row this run creates.
        var now = DateTimeOffset.UtcNow;
        // Rows already stored for any week and module are never overwritten, so a flag set before
        // this runs keeps its value, including Published = false.
        var states = await repo.GetAllWeekPublishStatesAsync();
        var existing = states.Select(s => (s.WeekStart, s.Module)).ToHashSet();

        foreach (var (weekStart, module) in weeksWithData)
        {
            if (existing.Contains((weekStart, module)))
                continue;

            await repo.SaveWeekPublishStateAsync(new WeekPublishState
            {
                Id = WeekPublishState.MakeId(weekStart, module),
                WeekStart = weekStart, Module = module, Published = true,
                UpdatedAt = now, UpdatedBy = by,
            });
        }
        // The flag is written only after every row is saved; if a save throws, it stays unset.
        Microsoft.Maui.Storage.Preferences.Default.Set(SeededKey, true);
    }
}
