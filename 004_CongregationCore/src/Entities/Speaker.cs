namespace Congregation.Core.Entities;

/// <summary>
/// A public speaker (the speakers directory track). Orthogonal to <see cref="Person"/>: a speaker
/// needs no account and need not be in the congregation (<see cref="CongregationId"/> is null).
/// </summary>
public sealed class Speaker
{
    public required Guid Id { get; init; }
    public required string Name { get; set; }
    /// <summary>
    /// Null marks a speaker from outside this congregation.
    /// </summary>
    public Guid? CongregationId { get; set; }
    public string? Phone { get; set; }
    public string? Mobile { get; set; }
    public string? Email { get; set; }
    /// <summary>
    /// Defaults to None, so a new speaker holds no privilege until one is set.
    /// </summary>
    public CongregationPrivilege Privilege { get; set; } = CongregationPrivilege.None;
    /// <summary>
    /// Kept as free text, not a list of numbers, so its format is not checked here.
    /// </summary>
    public string? TalkNumbers { get; set; }
    /// <summary>
    /// New speakers start active.
    /// </summary>
    public bool IsActive { get; set; } = true;
    public required DateTimeOffset UpdatedAt { get; set; }
    public required Guid UpdatedBy { get; set; }
}
