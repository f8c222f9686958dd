/*
 * Holds one congregation event as a mutable record of its type, name, dates and times, overseer
 * and talk details, and nested plans for field service, lunch, outreach and the pioneer and elders
 * meetings. Each property reads and writes its own private backing field with no checks, so
 * nothing here ties EndDate to StartDate or SingleDay, or EndTime to StartTime. Id, Name,
 * StartDate, UpdatedAt and UpdatedBy are required, so an object initializer must set them. Only Id
 * is init-only and cannot change after construction.
 */
namespace Congregation.Core.Entities;

/// <summary>
/// A one-off congregation event — such as a circuit overseer's visit —
/// with its dates, times, talk titles and the field-service, lunch,
/// outreach and meeting plans.
/// </summary>
public sealed class CongregationEvent
{
    /// <summary>
    /// Readonly, so the init accessor of Id is the only place it is ever assigned.
    /// </summary>
    private readonly Guid _id;

    public required Guid Id { get => _id; init => _id = value; }

    private CongregationEventType _type;
    public CongregationEventType Type { get => _type; set => _type = value; }

    /// <summary>
    /// Starts as null! to quiet nullable analysis; because Name is required, the compiler makes
    /// every object initializer assign it.
    /// </summary>
    private string _name = null!;
    public required string Name { get => _name; set => _name = value; }

    private string? _description;
    public string? Description { get => _description; set => _description = value; }

    private string? _link;
    public string? Link { get => _link; set => _link = value; }

    private DateOnly _startDate;
    public required DateOnly StartDate { get => _startDate; set => _startDate = value; }

    private bool _singleDay;

    /// <summary>
    /// True when the event lasts a single day.
    /// </summary>
    public bool SingleDay { get => _singleDay; set => _singleDay = value; }

    private TimeOnly? _startTime;
    public TimeOnly? StartTime { get => _startTime; set => _startTime = value; }

    private DateOnly? _endDate;
    public DateOnly? EndDate { get => _endDate; set => _endDate = value; }

    private TimeOnly? _endTime;
    public TimeOnly? EndTime { get => _endTime; set => _endTime = value; }

    private Guid? _serviceGroupId;

    /// <summary>
    /// The service group involved, if any.
    /// </summary>
    public Guid? ServiceGroupId { get => _serviceGroupId; set => _serviceGroupId = value; }

    private string? _circuitOverseerName;

    /// <summary>
    /// The circuit overseer's displayed name, stored as a plain string.
    /// </summary>
    public string? CircuitOverseerName { get => _circuitOverseerName; set => _circuitOverseerName = value; }

    private string? _circuitOverseerSpouseName;
    public string? CircuitOverseerSpouseName { get => _circuitOverseerSpouseName; set => _circuitOverseerSpouseName = value; }

    private string? _serviceTalkTitle;

    /// <summary>The service talk's title.</summary>
    public string? ServiceTalkTitle { get => _serviceTalkTitle; set => _serviceTalkTitle = value; }

    private string? _publicTalkTitle;
    public string? PublicTalkTitle { get => _publicTalkTitle; set => _publicTalkTitle = value; }

    private string? _concludingTalkTitle;
    public string? ConcludingTalkTitle { get => _concludingTalkTitle; set => _concludingTalkTitle = value; }

    /// <summary>
    /// The plan lists are handed out by reference, so a caller that adds to the returned list
    /// changes this event's plan directly, with no setter involved.
    /// </summary>
    private List<CoFieldServiceSlot>? _fieldServicePlan;
    public List<CoFieldServiceSlot>? FieldServicePlan { get => _fieldServicePlan; set => _fieldServicePlan = value; }

    private List<CoLunchSlot>? _lunchPlan;
    public List<CoLunchSlot>? LunchPlan { get => _lunchPlan; set => _lunchPlan = value; }

    private List<CoOutreachSlot>? _outreachPlan;
    public List<CoOutreachSlot>? OutreachPlan { get => _outreachPlan; set => _outreachPlan = value; }

    private CoPioneerMeetingSlot? _pioneerMeeting;
    public CoPioneerMeetingSlot? PioneerMeeting { get => _pioneerMeeting; set => _pioneerMeeting = value; }

    private CoEldersMeetingSlot? _eldersMeeting;
    public CoEldersMeetingSlot? EldersMeeting { get => _eldersMeeting; set => _eldersMeeting = value; }

    /// <summary>
    /// No setter in this class touches UpdatedAt or UpdatedBy, so code that edits the event must
    /// set both itself.
    /// </summary>
    private DateTimeOffset _updatedAt;
    public required DateTimeOffset UpdatedAt { get => _updatedAt; set => _updatedAt = value; }

    private Guid _updatedBy;
    public required Guid UpdatedBy { get => _updatedBy; set => _updatedBy = value; }
}
