/*
 * Keyed by PersonId, when that person was last seen and on which platform, plus a last-change
 * stamp.
 */
namespace Congregation.Core.Entities;

public sealed class UserActivity
{
    public required Guid PersonId { get; init; }

    public DateTimeOffset LastSeenUtc { get; set; }

    public string? Platform { get; set; }

    public required DateTimeOffset UpdatedAt { get; set; }

    public required Guid UpdatedBy { get; set; }
}
