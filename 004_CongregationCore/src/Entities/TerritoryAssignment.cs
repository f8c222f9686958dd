/*
 * Records one hand-out of a territory to a person. It holds the date it went out, an optional
 * return date, notes, and who last changed it and when.
 */
namespace Congregation.Core.Entities;

public sealed class TerritoryAssignment
{
    public required Guid Id { get; init; }

    public required Guid TerritoryId { get; set; }

    public required Guid PersonId { get; set; }

    public required DateOnly DateOut { get; set; }

    public DateOnly? DateReturned { get; set; }

    public string? Notes { get; set; }

    public required DateTimeOffset UpdatedAt { get; set; }

    public required Guid UpdatedBy { get; set; }
}
