namespace Congregation.Core.LifeAndMinistry;

/// <summary>
/// Past duty assignments, used to look up when a person last did a duty.
/// </summary>
public interface IPersonAssignmentHistory
{
    IReadOnlyList<LamAssignment> ForPerson(Guid personId);

    /// <summary>
    /// Latest date strictly or loosely before the given date per implementation; null when none.
    /// </summary>
    DateOnly? LastDate(Guid personId, string dutyName, DateOnly before);
}
