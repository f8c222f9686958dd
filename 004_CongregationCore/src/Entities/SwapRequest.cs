namespace Congregation.Core.Entities;

/// <summary>
/// A request from the assigned person to step aside from an upcoming slot, optionally with a
/// proposed replacement. Status transitions through <see cref="SwapRequestStatus"/>.
/// </summary>
public sealed class SwapRequest
{
    public required Guid Id { get; init; }
    public required Guid AssignmentSlotId { get; set; }
    public required Guid RequestedByPersonId { get; set; }
    public Guid? ProposedReplacementPersonId { get; set; }
    /// <summary>
    /// Every new request starts as Pending.
    /// </summary>
    public SwapRequestStatus Status { get; set; } = SwapRequestStatus.Pending;
    /// <summary>
    /// This and ResolvedAt are both null while the request is unresolved.
    /// </summary>
    public Guid? ResolvedByPersonId { get; set; }
    public DateTimeOffset? ResolvedAt { get; set; }
}
