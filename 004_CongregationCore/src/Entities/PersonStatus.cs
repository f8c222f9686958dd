/*
 * A person's status; Active is value 0 and so the default.
 */
namespace Congregation.Core.Entities;

public enum PersonStatus
{
    Active,
    Inactive,
    Moved,
}
