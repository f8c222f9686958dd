using Congregation.Core.Entities;

namespace Congregation.Core.Reporting;

/// <summary>The people who hand in monthly field-service reports.</summary>
public static class FieldServiceRoster
{
    /// <summary>Everyone still on the congregation's roster (not removed, not moved away).</summary>
    public static bool IsPublisher(Person person) => !person.IsRemoved && person.Status != PersonStatus.Moved;

    /// <summary>
    /// Publishers by name; inactive ones only when asked, narrowed to a group or one person when given.
    /// </summary>
    public static IReadOnlyList<Person> Roster(IEnumerable<Person> people, bool includeInactive,
        Guid? groupId = null, Guid? personId = null) =>
        people.Where(p => IsPublisher(p)
                && (includeInactive || p.Status == PersonStatus.Active)
                && (groupId is null || p.ServiceGroupId == groupId)
                && (personId is null || p.Id == personId))
            .OrderBy(p => p.LastName ?? p.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(p => p.FirstName ?? "", StringComparer.CurrentCultureIgnoreCase)
            .ToList();
}
