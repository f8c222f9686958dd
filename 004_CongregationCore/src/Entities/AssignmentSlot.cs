namespace Congregation.Core.Entities;

/// <summary>
/// One row in the normalized assignments table: a duty slot of a
/// scheduled event and the person placed into it.
/// </summary>
public sealed class AssignmentSlot
{
    /// <summary>
    /// Id is fixed at construction through init; the other keys stay settable so a slot can be
    /// moved to another event or duty.
    /// </summary>
    private readonly Guid _id;

    public required Guid Id { get => _id; init => _id = value; }

    private Guid _scheduleEventId;
    public required Guid ScheduleEventId { get => _scheduleEventId; set => _scheduleEventId = value; }

    private Guid _dutyTypeId;
    public required Guid DutyTypeId { get => _dutyTypeId; set => _dutyTypeId = value; }

    /// <summary>
    /// Null means vacant; callers should not treat a vacant slot as an error.
    /// </summary>
    private Guid? _assignedPersonId;

    /// <summary>
    /// The person placed into this slot, or null for vacant slots.
    /// </summary>
    public Guid? AssignedPersonId { get => _assignedPersonId; set => _assignedPersonId = value; }

    /// <summary>
    /// Defaults to the enum's zero value when not set explicitly.
    /// </summary>
    private AssignmentSlotStatus _assignmentStatus;

    /// <summary>
    /// Lifecycle state.
    /// </summary>
    public AssignmentSlotStatus Status { get => _assignmentStatus; set => _assignmentStatus = value; }

    private string? _notes;
    public string? Notes { get => _notes; set => _notes = value; }

    /// <summary>
    /// The slot template this row was projected out of, or null.
    /// </summary>
    public Guid? SlotTemplateId { get; set; }
}
