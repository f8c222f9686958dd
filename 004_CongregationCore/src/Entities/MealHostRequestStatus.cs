/*
 * MealHostRequest states; None is value 0 and so the default.
 */
namespace Congregation.Core.Entities;

public enum MealHostRequestStatus
{
    None,
    Pending,
    UnderReview,
    Rejected,
    Withdrawn,
}
