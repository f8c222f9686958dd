/*
 * Defines a weekly meeting slot by day and start time, with an optional location, the groups it
 * serves and who last updated it.
 */
namespace Congregation.Core.Entities;

public sealed class FieldServiceMeetingTime
{
    private readonly Guid _id;
    private DayOfWeek _dayOfWeek;
    private TimeOnly _startTime;
    private string? _location;
    /// <summary>
    /// GroupIds is not required, so it is null until assigned; callers should not assume they get
    /// an empty list.
    /// </summary>
    private List<Guid> _groupIds = null!;
    private DateTimeOffset _updatedAt;
    private Guid _updatedBy;

    public required Guid Id { get => _id; init => _id = value; }
    public required DayOfWeek DayOfWeek { get => _dayOfWeek; set => _dayOfWeek = value; }
    public required TimeOnly StartTime { get => _startTime; set => _startTime = value; }
    public string? Location { get => _location; set => _location = value; }
    public List<Guid> GroupIds { get => _groupIds; set => _groupIds = value; }
    public required DateTimeOffset UpdatedAt { get => _updatedAt; set => _updatedAt = value; }
    public required Guid UpdatedBy { get => _updatedBy; set => _updatedBy = value; }
}
