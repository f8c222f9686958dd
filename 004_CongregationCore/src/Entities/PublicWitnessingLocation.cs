namespace Congregation.Core.Entities;

/// <summary>
/// A place used for public witnessing; its Id is derived from Name rather than assigned freely.
/// </summary>
public sealed class PublicWitnessingLocation
{
    /// <summary>
    /// Deterministic from <see cref="Name"/> alone — a rename creates a new row and orphans
    /// references, a limitation carried forward deliberately.
    /// </summary>
    public required Guid Id { get; init; }

    public required string Name { get; set; }
    public string? Address { get; set; }
    public string? Notes { get; set; }
    /// <summary>
    /// Inactive locations are kept as rows so references to them stay resolvable.
    /// </summary>
    public bool IsActive { get; set; }
    public required DateTimeOffset UpdatedAt { get; set; }
    public required Guid UpdatedBy { get; set; }
}
