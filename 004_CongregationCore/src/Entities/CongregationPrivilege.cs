/*
 * Privilege levels declared from None, value 0 and the default, through Elder, value 4.
 */
namespace Congregation.Core.Entities;

public enum CongregationPrivilege
{
    None,
    UnbaptizedPublisher,
    Publisher,
    MinisterialServant,
    Elder,
}
