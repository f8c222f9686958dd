/*
 * One person's unavailable span, DateRangeStart to DateRangeEnd, with an optional reason and no
 * change stamp.
 */
namespace Congregation.Core.Entities;

public sealed class UnavailabilityEntry
{
    public required Guid Id { get; init; }

    public required Guid PersonId { get; set; }

    public required DateOnly DateRangeStart { get; set; }

    public required DateOnly DateRangeEnd { get; set; }

    public string? Reason { get; set; }
}
