/*
 * Swap request outcomes; Pending is value 0 and so the default.
 */
namespace Congregation.Core.Entities;

public enum SwapRequestStatus
{
    Pending,
    Approved,
    Rejected,
}
