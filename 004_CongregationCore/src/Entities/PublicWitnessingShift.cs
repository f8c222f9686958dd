namespace Congregation.Core.Entities;

/// <summary>
/// One mutable public-witnessing shift for one concrete field-service location. Sign-ups attach
/// to the shift.
/// </summary>
public sealed class PublicWitnessingShift
{
    public required Guid Id { get; init; }
    public required Guid LocationId { get; set; }
    public required DateOnly Date { get; set; }
    public required TimeOnly StartTime { get; set; }
    /// <summary>
    /// Null means the shift has no set end time; nothing here checks that it falls after StartTime.
    /// </summary>
    public TimeOnly? EndTime { get; set; }
    public string? Notes { get; set; }
    public required DateTimeOffset UpdatedAt { get; set; }
    public required Guid UpdatedBy { get; set; }
}

/// <summary>
/// One public-witnessing sign-up for one person at one shift.
/// </summary>
public sealed class PublicWitnessingSignup
{
    /// <summary>
    /// Sign-up carries no Id of its own, so the shift and person pair is what identifies it, and
    /// both are fixed once created.
    /// </summary>
    public required Guid ShiftId { get; init; }
    public required Guid PersonId { get; init; }
    public required DateTimeOffset UpdatedAt { get; set; }
    public required Guid UpdatedBy { get; set; }
}
