/*
 * Confirmation states; NotNotified is value 0 and so the default.
 */
using Congregation.Core.Entities;

namespace Congregation.Core.Scheduling;

public enum ConfirmState
{
    NotNotified,
    Pending,
    Accepted,
    Declined,
}
