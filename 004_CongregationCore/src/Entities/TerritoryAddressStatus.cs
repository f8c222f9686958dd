/*
 * Territory address states, Available by default, and assignment types, Unknown by default.
 */
namespace Congregation.Core.Entities;

public enum TerritoryAddressStatus
{
    Available,
    Done,
    DoNotCall
}

public enum TerritoryAssignmentType
{
    Unknown,
    InPerson,
    Letter,
    Phone,
}
