using Congregation.Core.Entities;

namespace Congregation.Core.Sync;

/// <summary>
/// Sync adapter for field service activity.
/// </summary>
public sealed class FieldServiceActivitySyncAdapter : SyncEntityAdapter
{
    /// <summary>
    /// Must be unique among adapters, because the registry rejects duplicate keys.
    /// </summary>
    public override string EntityType => SyncEntityTypes.FieldServiceActivity;
}
