/*
 * Pairs one person identifier with one duty type identifier; both are set only at creation.
 */
namespace Congregation.Core.Entities;

public sealed class PersonDutyTypeAssignment
{
    public required Guid PersonId { get; init; }
    public required Guid DutyTypeId { get; init; }
}
