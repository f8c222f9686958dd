using Congregation.Core.Entities;
using Congregation.Core.Helpers;
using Congregation.Core.LifeAndMinistry;

namespace Congregation.Core.PublicWitnessing;

/// <summary>
/// Public-witnessing shifts presented as per-person
/// <see cref="LamAssignment"/> history, tagged with <see cref="Duty"/>.
/// </summary>
public sealed class PublicWitnessingHistory : IPersonAssignmentHistory
{
    /// <summary>
    /// Duty marker (<see cref="LamAssignment.Note"/>) that identifies these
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
}
