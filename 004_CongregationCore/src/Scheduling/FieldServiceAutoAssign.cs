using Congregation.Core.Entities;

namespace Congregation.Core.Scheduling;

public static class FieldServiceAutoAssign
{
    /// <summary>
    /// Keyed by person id; readonly, so it can be assigned only in the static constructor.
    /// </summary>
    static readonly IReadOnlyDictionary<Guid, DateOnly> s_emptyLast;

    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void SeedLast(
        IEnumerable<Congregation.Core.Entities.FieldServiceAssignment> past,
        Dictionary<Guid, DateOnly> conductors,
        Dictionary<Guid, DateOnly> hosts,
        Dictionary<Guid, DateOnly> technicians)
    {
        foreach (FieldServiceAssignment a in past)
        {
            NoteLast(conductors, a.ConductorId, a.Date);
            NoteLast(hosts, a.HostId, a.Date);
            NoteLast(technicians, a.TechnicianId, a.Date);
        }
    }

    /// <summary>Keeps the latest date per person; a null or empty id is skipped.</summary>
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void NoteLast(Dictionary<Guid, DateOnly> last, Guid? id, DateOnly date)
    {
        if (id is { } v && v != Guid.Empty && (!last.TryGetValue(v, out DateOnly d) || d < date))
        {
            last[v] = date;
        }
    }

    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void Inc(Dictionary<Guid, int> counts, Guid? id)
    {
        if (id is { } v && v != Guid.Empty)
        {
            counts[v] = counts.GetValueOrDefault(v) + 1;
        }
    }

    /// <summary>
    /// The next person of the rotation from the eligible <paramref name="pool"/>: fewest uses, then
    /// longest since the last one (never = first), then pool order; people already taken that day or
    /// unavailable on <paramref name="date"/> are skipped. Null when nobody is left. The caller notes
    /// the pick with <see cref="Inc"/> and <see cref="NoteLast"/>.
    /// </summary>
    public static Guid? Pick(IEnumerable<Guid> pool, DateOnly date, IEnumerable<UnavailabilityEntry> unavailability,
        IReadOnlyDictionary<Guid, int> counts, IReadOnlyDictionary<Guid, DateOnly>? last = null,
        IReadOnlySet<Guid>? taken = null)
    {
        last ??= s_emptyLast;
        HashSet<Guid> away = unavailability.Where(u => u.DateRangeStart <= date && date <= u.DateRangeEnd)
            .Select(u => u.PersonId).ToHashSet();
        return pool.Where(id => taken?.Contains(id) != true && !away.Contains(id))
            .OrderBy(id => counts.GetValueOrDefault(id))
            .ThenBy(id => last.TryGetValue(id, out DateOnly d) ? d : DateOnly.MinValue)
            .Select(id => (Guid?)id).FirstOrDefault();
    }

    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static FieldServiceAutoAssign()
    {
        s_emptyLast = new Dictionary<Guid, DateOnly>();
    }
}
