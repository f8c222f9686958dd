using Congregation.Core.LifeAndMinistry;

namespace Congregation.Core.FieldService;

/// <summary>
/// Read-only view of duty assignments per person. Lookups by person
/// are dictionary-backed.
/// </summary>
public sealed class FieldServiceHistory : IPersonAssignmentHistory
{
    /// <summary>
    /// Keys stored as the duty type of assignments; the values are Hungarian labels and must match
    /// whatever reads them back.
    /// </summary>
    public const string Duty = "Levezető";
    public const string HostDuty = "Helyszín";
    public const string TechnicianDuty = "Technikus";

    private readonly Dictionary<Guid, List<LamAssignment>> _byPerson;

    private FieldServiceHistory(Dictionary<Guid, List<LamAssignment>> byPerson)
    {
        _byPerson = byPerson;
    }

    /// <summary>
    /// Appends one assignment to a person's list, creating the list on first use. A null person is
    /// skipped, so vacant duties never appear in the history; duplicates are kept as separate
    /// entries.
    /// </summary>
    private static void AddAssignment(
        Guid? personId,
        DateOnly date,
        string? dutyKey,
        string label,
        ref Dictionary<Guid, List<LamAssignment>> byPerson)
    {
        if (personId is null) return;
        if (!byPerson.TryGetValue(personId.Value, out var list))
        {
            list = [];
            byPerson[personId.Value] = list;
        }
        // Entries keep insertion order; nothing here sorts by date.
        list.Add(new LamAssignment(
            Date: date,
            DutyType: dutyKey,
            PartLabel: label));
    }
}
