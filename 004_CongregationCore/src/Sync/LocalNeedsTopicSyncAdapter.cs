using Congregation.Core.Entities;

namespace Congregation.Core.Sync;

/// <summary>
/// Registered under the EntityType key below; each key must be unique across adapters.
/// </summary>
public sealed class LocalNeedsTopicSyncAdapter : SyncEntityAdapter
{
    /// <summary>
    /// The registry rejects two adapters that share this key.
    /// </summary>
    public override string EntityType => SyncEntityTypes.LocalNeedsTopic;
}
