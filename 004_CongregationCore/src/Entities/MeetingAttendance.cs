/*
 * Records one date's attendance as two nullable counts, in person and online, with last editor and
 * time.
 */
namespace Congregation.Core.Entities;

public sealed class MeetingAttendance
{
    public required DateOnly Date { get; init; }
    public int? InPerson { get; set; }
    public int? Online { get; set; }
    public required DateTimeOffset UpdatedAt { get; set; }
    public required Guid UpdatedBy { get; set; }
}
