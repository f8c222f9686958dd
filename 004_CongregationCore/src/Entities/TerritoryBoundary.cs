/*
 * Stores a boundary of some TerritoryKind as optional name and PointsText, with its last-change
 * stamp; MainId is one fixed id shared as a constant.
 */
namespace Congregation.Core.Entities;

public sealed class TerritoryBoundary
{
    public static readonly Guid MainId = Guid.Parse("00000000-0000-0000-0000-000000000001");

    public required Guid Id { get; init; }

    public TerritoryKind Kind { get; set; }

    public string? Name { get; set; }

    public string? PointsText { get; set; }

    public required DateTimeOffset UpdatedAt { get; set; }

    public required Guid UpdatedBy { get; set; }
}
