/*
 * Describes a field service meeting scheduled for a date and start time, with an optional
 * conductor, host, technician and group, a note, and the HostIsKingdomHall, Combined and Published
 * flags.
 */
namespace Congregation.Core.Entities;

public sealed class FieldServiceAssignment
{
    /// <summary>
    /// The class has no Id field; date and start time are readonly and init-only, so unlike the
    /// other members they cannot change after the object is built.
    /// </summary>
    private readonly DateOnly _date;
    private readonly TimeOnly _startTime;
    private Guid? _conductorId;
    private Guid? _hostId;
    /// <summary>
    /// Kept separately from HostId, and nothing here clears one when the other is set.
    /// </summary>
    private bool _hostIsKingdomHall;
    private Guid? _technicianId;
    private string? _note;
    private Guid? _groupId;
    private bool _combined;
    private bool _published;
    private DateTimeOffset _updatedAt;
    private Guid _updatedBy;

    public required DateOnly Date { get => _date; init => _date = value; }
    public required TimeOnly StartTime { get => _startTime; init => _startTime = value; }
    public Guid? ConductorId { get => _conductorId; set => _conductorId = value; }
    public Guid? HostId { get => _hostId; set => _hostId = value; }
    public bool HostIsKingdomHall { get => _hostIsKingdomHall; set => _hostIsKingdomHall = value; }
    public Guid? TechnicianId { get => _technicianId; set => _technicianId = value; }
    public string? Note { get => _note; set => _note = value; }
    public Guid? GroupId { get => _groupId; set => _groupId = value; }
    public bool Combined { get => _combined; set => _combined = value; }
    public bool Published { get => _published; set => _published = value; }
    public required DateTimeOffset UpdatedAt { get => _updatedAt; set => _updatedAt = value; }
    public required Guid UpdatedBy { get => _updatedBy; set => _updatedBy = value; }
}
