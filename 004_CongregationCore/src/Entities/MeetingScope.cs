/*
 * Meeting scope values; All is value 0 and so the default.
 */
namespace Congregation.Core.Entities;

public enum MeetingScope
{
    All,
    Midweek,
    Weekend,
}
