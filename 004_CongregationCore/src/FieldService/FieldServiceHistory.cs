/*
 * Turns field-service assignments into a per-person history of dated duties and answers lookups
 * through IPersonAssignmentHistory. Build walks the assignments once, files up to three entries
 * for each one (conductor, host, technician) under each person's id, then wraps the dictionary.
 * ForPerson and LastDate both delegate to AssignmentLists over that dictionary.
 */
using Congregation.Core.Entities;
using Congregation.Core.LifeAndMinistry;

namespace Congregation.Core.FieldService;

/// <summary>
/// Read-only view of duty assignments per person. Lookups by person
/// are dictionary-backed.
/// </summary>
public sealed class FieldServiceHistory : IPersonAssignmentHistory
{
    public const string Duty = "Levezető";
    public const string HostDuty = "Helyszín";
    public const string TechnicianDuty = "Technikus";

    private readonly Dictionary<Guid, List<LamAssignment>> _byPerson;

    private FieldServiceHistory(Dictionary<Guid, List<LamAssignment>> byPerson)
    {
        _byPerson = byPerson;
    }

    /// <summary>
    /// Conductor, host and technician of every occurrence, under the given duty names or, without
    /// them, under <see cref="Duty"/>, <see cref="HostDuty"/> and <see cref="TechnicianDuty"/>.
    /// </summary>
    public static FieldServiceHistory Build(IEnumerable<FieldServiceAssignment> assignments, string? conductorDutyName, string? technicianDutyName)
    {
        var byPerson = new Dictionary<Guid, List<LamAssignment>>();
        foreach (var a in assignments)
        {
            // Invariant culture with HH:mm gives 24-hour time whatever the thread culture, so 9:30
            // becomes "09:30".
            var time = a.StartTime.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
            // The duty key follows the given name, but the label always uses the default prefix.
            // With a conductor name "X", the entry has DutyName "X" and Label "Levezető 09:30".
            AddAssignment(a.ConductorId, a.Date, conductorDutyName ?? Duty, $"{Duty} {time}", ref byPerson);
            // A Kingdom Hall host passes null, so no host entry is recorded even when HostId is
            // set.
            AddAssignment(a.HostIsKingdomHall ? null : a.HostId, a.Date, HostDuty, $"{HostDuty} {time}", ref byPerson);
            AddAssignment(a.TechnicianId, a.Date, technicianDutyName ?? TechnicianDuty, $"{TechnicianDuty} {time}", ref byPerson);
        }
        return new FieldServiceHistory(byPerson);
    }

    public IReadOnlyList<LamAssignment> ForPerson(Guid personId) => AssignmentLists.ForPerson(_byPerson, personId);

    public DateOnly? LastDate(Guid personId, string dutyName, DateOnly before) =>
        AssignmentLists.LastDate(_byPerson, personId, dutyName, before);

    private static void AddAssignment(
        Guid? personId,
        DateOnly date,
        string dutyKey,
        string label,
        ref Dictionary<Guid, List<LamAssignment>> byPerson)
    {
        // Unfilled roles are skipped. A person holding two roles in one occurrence gets two
        // entries.
        if (personId is null) return;
        if (!byPerson.TryGetValue(personId.Value, out var list))
        {
            list = [];
            byPerson[personId.Value] = list;
        }
        list.Add(new LamAssignment(
            Date: date,
            DutyName: dutyKey,
            Label: label));
    }
}
