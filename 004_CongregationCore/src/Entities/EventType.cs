/*
 * Three event kinds; MidweekMeeting is value 0 and so the default.
 */
namespace Congregation.Core.Entities;

public enum EventType
{
    MidweekMeeting,
    WeekendMeeting,
    CleaningWeek,
}
