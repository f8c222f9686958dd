namespace Congregation.Core.Sync;

public sealed class SyncEntityRegistry
{
    private readonly Dictionary<string, SyncEntityAdapter> _byType;

    public SyncEntityRegistry(IEnumerable<SyncEntityAdapter> adapters)
    {
        // ToDictionary throws ArgumentException if two adapters report the same EntityType.
        // Ordinal comparison makes lookups case-sensitive.
        _byType = adapters.ToDictionary(a => a.EntityType, StringComparer.Ordinal);
    }

    /// <summary>
    /// Each call copies the keys into a new array.
    /// </summary>
    public IReadOnlyCollection<string> KnownTypes => _byType.Keys.ToArray();
}
