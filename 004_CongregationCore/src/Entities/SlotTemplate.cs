namespace Congregation.Core.Entities;

/// <summary>
/// A recurring duty slot for one event type, placed by <see cref="OrderIndex"/> and repeated
/// according to its <see cref="Cadence"/>.
/// </summary>
public sealed class SlotTemplate
{
    public required Guid Id { get; init; }
    public required EventType EventType { get; set; }
    public required Guid DutyTypeId { get; set; }
    /// <summary>
    /// Gives this slot's position among the templates for the same event type.
    /// </summary>
    public required int OrderIndex { get; set; }
    public required Cadence Cadence { get; set; }
    /// <summary>
    /// Defaults to false, so a template built without setting this stays inactive.
    /// </summary>
    public bool IsActive { get; set; }
    public required DateTimeOffset UpdatedAt { get; set; }
    public required Guid UpdatedBy { get; set; }
}

/// <summary>
/// Weekly cadence for a slot: every week, or a week-of-month position (1 = first occurring
/// weekday of the month, -1 = last).
/// </summary>
public sealed class Cadence
{
    public required CadenceKind Kind { get; set; }
    /// <summary>
    /// Nullable, and its use depends on Kind: 1 picks the first matching weekday of the month, -1
    /// the last.
    /// </summary>
    public int? WeekOfMonth { get; set; }
}
