using Congregation.Core.Entities;

namespace Congregation.Core.Sync;

/// <summary>
/// Sync adapter for role assignments.
/// </summary>
public sealed class CongregationRoleAssignmentSyncAdapter : SyncEntityAdapter
{
    /// <summary>
    /// Must be unique among adapters, because the registry rejects duplicate keys.
    /// </summary>
    public override string EntityType => SyncEntityTypes.CongregationRoleAssignment;
}
