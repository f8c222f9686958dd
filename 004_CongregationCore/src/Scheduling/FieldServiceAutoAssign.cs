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
    }

    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void NoteLast(Dictionary<Guid, DateOnly> last, Guid? id, DateOnly date)
    {
    }

    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void Inc(Dictionary<Guid, int> counts, Guid? id)
    {
    }

    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static FieldServiceAutoAssign()
    {
    }
}
