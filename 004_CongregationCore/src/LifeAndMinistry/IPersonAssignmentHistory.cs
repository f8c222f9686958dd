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

/// <summary>The per-person lists behind every history: filling and the two queries.</summary>
internal static class AssignmentLists
{
    /// <summary>A null person (vacant duty) is skipped; duplicates stay as separate entries.</summary>
    public static void Add(Dictionary<Guid, List<LamAssignment>> byPerson, Guid? personId, DateOnly date, string dutyName, string label)
    {
        if (personId is not { } id) return;
        if (!byPerson.TryGetValue(id, out var list)) byPerson[id] = list = [];
        list.Add(new LamAssignment(date, dutyName, label));
    }

    public static IReadOnlyList<LamAssignment> ForPerson(Dictionary<Guid, List<LamAssignment>> byPerson, Guid personId) =>
        byPerson.TryGetValue(personId, out var list) ? list : Array.Empty<LamAssignment>();

    /// <summary>The latest date of the duty strictly before <paramref name="before"/>.</summary>
    public static DateOnly? LastDate(Dictionary<Guid, List<LamAssignment>> byPerson, Guid personId, string dutyName, DateOnly before) =>
        ForPerson(byPerson, personId).Where(a => a.DutyName == dutyName && a.Date < before).Max(a => (DateOnly?)a.Date);
}
