/*
 * Schedule modules; values follow declaration order, so inserting a member renumbers those after
 * it.
 */
namespace Congregation.Core.Entities;

public enum ScheduleModule
{
    Midweek,
    Weekend,
    TasksAttendant,
    TasksAudioVideo,
    Cleaning,
    Field,
    Chairman,
    AudioVideo,
    FieldService,
    Counselors,
    Maintenance,
    Service,
    PublicTalk,
}
