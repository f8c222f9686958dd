using Congregation.Core.Entities;
using Congregation.Core.Storage;

namespace Congregation.Core.Sync;

/// <summary>
/// Sync adapter for role assignments.
/// </summary>
public sealed class CongregationRoleAssignmentSyncAdapter : SyncEntityAdapter<CongregationRoleAssignment>
{
    /// <summary>
    /// Must be unique among adapters, because the registry rejects duplicate keys.
    /// </summary>
    public override string EntityType => SyncEntityTypes.CongregationRoleAssignment;
    protected override Task SaveAsync(ICongregationRepository repository, CongregationRoleAssignment entity, CancellationToken cancellationToken)
        => repository.SaveCongregationRoleAssignmentAsync(entity, cancellationToken);
    // The repository has no delete for it: the row is left as it is.
    public override Task DeleteAsync(ICongregationRepository repository, string entityId, CancellationToken cancellationToken)
        => Task.CompletedTask;
}
