/*
 * Holds one territory card: a required Number, optional descriptive, link and note text, and an
 * assignment type and visibility that have defaults.
 */
namespace Congregation.Core.Entities;

/// <summary>
/// One field-service territory card.
/// </summary>
public sealed class Territory
{
    public required Guid Id { get; init; }
    public required string Number { get; set; }
    public string? Name { get; set; }
    public string? CityArea { get; set; }
    public string? Category { get; set; }
    /// <summary>
    /// A newly created card starts with an Unknown assignment type and Committee visibility until a
    /// caller sets either one.
    /// </summary>
    public TerritoryAssignmentType AssignmentType { get; set; } = TerritoryAssignmentType.Unknown;
    public TerritoryVisibility Visibility { get; set; } = TerritoryVisibility.Committee;
    public string? Link1 { get; set; }
    public string? Link2 { get; set; }
    public string? Notes { get; set; }
    public string? DoNotCalls { get; set; }
    public string? PublisherNotes { get; set; }
    public string? PointsText { get; set; }
    public required DateTimeOffset UpdatedAt { get; set; }
    public required Guid UpdatedBy { get; set; }
}
