/*
 * Lists the states of an assignment slot; Draft is value 0 and so the default.
 */
namespace Congregation.Core.Entities;

public enum AssignmentSlotStatus
{
    Draft,
    Published,
    Confirmed,
    SwapRequested,
    Cancelled,
}
