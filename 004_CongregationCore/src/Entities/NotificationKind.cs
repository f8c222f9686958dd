/*
 * Kinds of notification; Message is value 0 and so the default.
 */
namespace Congregation.Core.Entities;

public enum NotificationKind
{
    Message,
    Assignment,
    TerritoryOverdue,
    AppUpdate,
    SpeakerInvite,
}
