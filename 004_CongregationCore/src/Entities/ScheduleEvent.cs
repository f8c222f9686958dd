namespace Congregation.Core.Entities;

/// <summary>
/// One scheduled event on a date. Each event holds its own <see cref="AssignmentSlot"/>s.
/// </summary>
public sealed class ScheduleEvent
{
    public required Guid Id { get; init; }
    public required DateOnly Date { get; set; }
    public required EventType EventType { get; set; }
    /// <summary>
    /// Starts as an empty list, never null, so callers can add slots without a check.
    /// </summary>
    public List<AssignmentSlot> Slots { get; set; } = [];
    public required DateTimeOffset UpdatedAt { get; set; }
    public required Guid UpdatedBy { get; set; }
}
