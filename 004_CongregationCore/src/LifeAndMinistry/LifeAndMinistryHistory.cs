using System.Text.Json;
using Congregation.Core.Model;
using Congregation.Core.Storage;

namespace Congregation.Core.LifeAndMinistry;

/// <summary>One person's assignment on one date, enough to detect back-to-back
/// service and to count how recently they last served a given role.</summary>
// Records by default has value semantics: copy + field assignment, no per-call-site
// reimplementation. Equality compares by value (Date+DutyName+Label) -- fine for a
// wire/history record with a known fixed shape.
public sealed record LamAssignment(DateOnly Date, string DutyName, string Label);

/// <summary>
/// Decides whether and when a person was last assigned a duty, from the Life and
/// Ministry schedule data.
/// </summary>
public sealed class LifeAndMinistryHistory : IPersonAssignmentHistory
{
    /// <summary>
    /// Per-person assignment lists, keyed by person id; the dictionary is taken as passed, not
    /// copied.
    /// </summary>
    private readonly Dictionary<Guid, List<LamAssignment>> _byPerson;

    /// <summary>
    /// Private constructor: instances are created only from inside this class.
    /// </summary>
    private LifeAndMinistryHistory(Dictionary<Guid, List<LamAssignment>> byPerson) =>
        _byPerson = byPerson;
}
