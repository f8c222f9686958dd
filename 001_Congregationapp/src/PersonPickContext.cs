/*
 * Bundles the inputs for picking a person, each required and set once at creation: people,
 * per-person group names and duty type ids, meeting duty types and assignment history.
 */
using System;
using System.Collections.Generic;
using Congregation.Core.Entities;
using Congregation.Core.LifeAndMinistry;

namespace Congregation.App;

public sealed class PersonPickContext
{
    public required IReadOnlyList<Person> People { get; init; }
    public required IReadOnlyDictionary<Guid, string> GroupNameByPerson { get; init; }
    public required IReadOnlyDictionary<Guid, HashSet<Guid>> DutyTypeIdsByPerson { get; init; }
    public required IReadOnlyList<DutyType> MeetingDutyTypes { get; init; }
    public required IPersonAssignmentHistory History { get; init; }
    /// <summary>
    /// Keyed by person id, each entry lists start and end date ranges with a category.
    /// </summary>
    public required IReadOnlyDictionary<Guid, List<(DateOnly Start, DateOnly End, string Category)>> Unavailability { get; init; }
}
