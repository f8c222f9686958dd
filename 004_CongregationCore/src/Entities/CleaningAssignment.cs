namespace Congregation.Core.Entities;

/// <summary>
/// A cleaning-team assignment for one calendar week, anchored to
/// <see cref="WeekStart"/>.
/// </summary>
public sealed class CleaningAssignment
{
    /// <summary>
    /// The week, duty and group are init-only, so they identify the assignment and cannot change
    /// after creation; only the audit fields are mutable.
    /// </summary>
    private readonly DateOnly _weekStart;
    private readonly Guid _dutyTypeId;
    private readonly Guid _serviceGroupId;

    /// <summary>
    /// The first day of the calendar week this cleaning assignment covers.
    /// </summary>
    public required DateOnly WeekStart { get => _weekStart; init => _weekStart = value; }

    /// <summary>The cleaning duty.</summary>
    public required Guid DutyTypeId { get => _dutyTypeId; init => _dutyTypeId = value; }

    /// <summary>The service group that owns the duty.</summary>
    public required Guid ServiceGroupId { get => _serviceGroupId; init => _serviceGroupId = value; }

    /// <summary>
    /// Both audit fields are required and are expected to be updated together on every change.
    /// </summary>
    private DateTimeOffset _updatedAt;
    private Guid _updatedBy;

    /// <summary>When the assignment was last changed.</summary>
    public required DateTimeOffset UpdatedAt { get => _updatedAt; set => _updatedAt = value; }

    /// <summary>The person who last changed the assignment.</summary>
    public required Guid UpdatedBy { get => _updatedBy; set => _updatedBy = value; }
}
