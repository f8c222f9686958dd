/*
 * Congregation roles; Elder is value 0 and therefore the default value.
 */
namespace Congregation.Core.Entities;

public enum CongregationRole
{
    Elder,
    MinisterialServant,
    RegularPioneer,
    Publisher,
}
