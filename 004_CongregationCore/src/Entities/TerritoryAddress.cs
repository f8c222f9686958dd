/*
 * Holds one address inside a territory: its text, a status, optional notes, an integer OrderIndex,
 * and who last changed it and when.
 */
namespace Congregation.Core.Entities;

public sealed class TerritoryAddress
{
    public required Guid Id { get; init; }

    public required Guid TerritoryId { get; set; }

    public required string Address { get; set; }

    public TerritoryAddressStatus Status { get; set; }

    public string? Notes { get; set; }

    public int OrderIndex { get; set; }

    public required DateTimeOffset UpdatedAt { get; set; }

    public required Guid UpdatedBy { get; set; }
}
