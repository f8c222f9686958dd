using System.Text.Json;
using Congregation.Core.Entities;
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

    /// <summary>
    /// Chairman and prayers under <see cref="LifeAndMinistryDuties"/>' names, parts under
    /// <see cref="LifeAndMinistryDuties.DutyNameForPart"/>, each dated by its week.
    /// </summary>
    public static LifeAndMinistryHistory Build(IReadOnlyList<LifeAndMinistryMeeting> meetings)
    {
        var byPerson = new Dictionary<Guid, List<LamAssignment>>();
        foreach (var m in meetings)
        {
            AssignmentLists.Add(byPerson, m.ChairmanId, m.WeekStart, LifeAndMinistryDuties.Chairman, "Elnöklő");
            AssignmentLists.Add(byPerson, m.OpeningPrayerId, m.WeekStart, LifeAndMinistryDuties.Prayer, "Kezdő ima");
            AssignmentLists.Add(byPerson, m.ClosingPrayerId, m.WeekStart, LifeAndMinistryDuties.Prayer, "Záró ima");
            foreach (var p in m.Parts)
            {
                var title = p.Number is { } n ? $"{n}. {p.Title}" : p.Title;
                AssignmentLists.Add(byPerson, p.AssigneeId, m.WeekStart, LifeAndMinistryDuties.DutyNameForPart(p), title);
                var assistant = LifeAndMinistryDuties.DutyNameForPart(p, assistant: true);
                AssignmentLists.Add(byPerson, p.AssistantId, m.WeekStart, assistant, $"{title} ({assistant})");
            }
        }
        return new LifeAndMinistryHistory(byPerson);
    }

    public IReadOnlyList<LamAssignment> ForPerson(Guid personId) => AssignmentLists.ForPerson(_byPerson, personId);

    public DateOnly? LastDate(Guid personId, string dutyName, DateOnly before) =>
        AssignmentLists.LastDate(_byPerson, personId, dutyName, before);
}
