/*
 * Indexes meeting-task assignments by person, so the same assignment-history lookups can run over
 * the tasks schedule. Build fills the per-person lists once, and afterwards the instance only
 * reads them through AssignmentLists.
 */
using Congregation.Core.LifeAndMinistry;
using Congregation.Core.Storage;

namespace Congregation.Core.MeetingTasks;

/// <summary>
/// Builds an <see cref="IPersonAssignmentHistory"/> from the Feladatok tasks schedule.
/// </summary>
public sealed class FeladatokHistory : IPersonAssignmentHistory
{
    private readonly Dictionary<Guid, List<LamAssignment>> _byPerson;

    private FeladatokHistory(Dictionary<Guid, List<LamAssignment>> byPerson) =>
        _byPerson = byPerson;

    /// <summary>Every meeting-task assignment, under its duty's name (unknown duties are skipped).</summary>
    public static FeladatokHistory Build(IEnumerable<Congregation.Core.Entities.MeetingTaskAssignment> assignments, IReadOnlyDictionary<Guid, string> dutyNames)
    {
        var byPerson = new Dictionary<Guid, List<LamAssignment>>();
        // An assignment whose DutyTypeId has no entry in dutyNames is dropped; for the rest, the
        // duty name serves as both DutyName and Label.
        foreach (var a in assignments)
            if (dutyNames.TryGetValue(a.DutyTypeId, out var name))
                AssignmentLists.Add(byPerson, a.PersonId, a.Date, name, name);
        return new FeladatokHistory(byPerson);
    }

    public IReadOnlyList<LamAssignment> ForPerson(Guid personId) => AssignmentLists.ForPerson(_byPerson, personId);

    public DateOnly? LastDate(Guid personId, string dutyName, DateOnly before) =>
        AssignmentLists.LastDate(_byPerson, personId, dutyName, before);
}
