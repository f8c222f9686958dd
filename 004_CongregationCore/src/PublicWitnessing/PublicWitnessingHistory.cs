using Congregation.Core.Entities;
using Congregation.Core.LifeAndMinistry;

namespace Congregation.Core.PublicWitnessing;

/// <summary>
/// Public-witnessing shifts presented as per-person
/// <see cref="LamAssignment"/> history, tagged with <see cref="Duty"/>.
/// </summary>
public sealed class PublicWitnessingHistory : IPersonAssignmentHistory
{
    /// <summary>
    /// Duty name (<see cref="LamAssignment.DutyName"/>) that identifies these
    /// parts in the assignment history.
    /// </summary>
    public const string Duty = "Közterületi tanúskodás";

    /// <summary>
    /// Keyed by person id; each list holds that person's shifts as assignments marked with Duty.
    /// </summary>
    private readonly Dictionary<Guid, List<LamAssignment>> _byPerson;

    /// <summary>
    /// Private so instances are only built inside this class; the dictionary is held as given, not
    /// copied.
    /// </summary>
    private PublicWitnessingHistory(
        Dictionary<Guid, List<LamAssignment>> byPerson) => _byPerson = byPerson;

    /// <summary>Every sign-up whose shift is known, dated by the shift and labelled with its time.</summary>
    public static PublicWitnessingHistory Build(IReadOnlyList<PublicWitnessingShift> shifts, IReadOnlyList<PublicWitnessingSignup> signups)
    {
        var shiftById = shifts.ToDictionary(s => s.Id);
        var byPerson = new Dictionary<Guid, List<LamAssignment>>();
        foreach (var signup in signups)
            if (shiftById.TryGetValue(signup.ShiftId, out var shift))
                AssignmentLists.Add(byPerson, signup.PersonId, shift.Date, Duty,
                    $"{Duty} {shift.StartTime.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture)}");
        return new PublicWitnessingHistory(byPerson);
    }

    public IReadOnlyList<LamAssignment> ForPerson(Guid personId) => AssignmentLists.ForPerson(_byPerson, personId);

    public DateOnly? LastDate(Guid personId, string dutyName, DateOnly before) =>
        AssignmentLists.LastDate(_byPerson, personId, dutyName, before);
}
