/*
 * Notification responses; None is value 0 and so the default.
 */
namespace Congregation.Core.Entities;

public enum NotificationResponse
{
    None,
    Accepted,
    Declined
}
