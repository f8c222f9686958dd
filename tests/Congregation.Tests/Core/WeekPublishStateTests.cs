/*
 * Checks WeekPublishState's static helpers: MondayOf moves a date back to its week's Monday,
 * MakeId gives one stable id per week and schedule area, and TaskAreaForDuty maps a duty name to
 * its task area or null.
 */
using Congregation.Core.Entities;

namespace Congregation.Tests.Core;

public class WeekPublishStateTests
{
    [Fact]
    public void Publish_ids_are_stable_per_week_and_area_and_task_duties_map_to_their_area()
    {
        // A Thursday maps back three days to the Monday of the same week.
        var monday = WeekPublishState.MondayOf(new DateOnly(2025, 5, 15));
        Assert.Equal(new DateOnly(2025, 5, 12), monday);
        Assert.Equal(WeekPublishState.MakeId(monday, ScheduleModule.Weekend), WeekPublishState.MakeId(monday, ScheduleModule.Weekend));
        Assert.NotEqual(WeekPublishState.MakeId(monday, ScheduleModule.Weekend), WeekPublishState.MakeId(monday, ScheduleModule.Midweek));
        // Shifting the Monday by seven days must change the id, so the id depends on the week as
        // well as the area.
        Assert.NotEqual(WeekPublishState.MakeId(monday, ScheduleModule.Weekend), WeekPublishState.MakeId(monday.AddDays(7), ScheduleModule.Weekend));

        Assert.Equal(ScheduleModule.TasksAudioVideo, WeekPublishState.TaskAreaForDuty("Hangtechnikus"));
        Assert.Equal(ScheduleModule.TasksAudioVideo, WeekPublishState.TaskAreaForDuty("Képtechnikus"));
        Assert.Equal(ScheduleModule.TasksAttendant, WeekPublishState.TaskAreaForDuty("Rendező"));
        Assert.Equal(ScheduleModule.TasksAttendant, WeekPublishState.TaskAreaForDuty("Mikrofon"));
        Assert.Equal(ScheduleModule.TasksAttendant, WeekPublishState.TaskAreaForDuty("Kapuügyelet"));
        // A duty outside both task areas maps to null rather than to a default area.
        Assert.Null(WeekPublishState.TaskAreaForDuty("Heti terem takarítás"));
    }
}
