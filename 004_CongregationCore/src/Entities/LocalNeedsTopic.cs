/*
 * Stores a titled topic with an optional description, keyed by an init-only Guid, plus last editor
 * and time.
 */
namespace Congregation.Core.Entities;

public sealed class LocalNeedsTopic
{
    public required Guid Id { get; init; }
    public required string Title { get; set; }
    public string? Description { get; set; }
    public required DateTimeOffset UpdatedAt { get; set; }
    public required Guid UpdatedBy { get; set; }
}
