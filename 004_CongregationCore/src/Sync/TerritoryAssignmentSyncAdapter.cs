/*
 * Territory assignments sync here, saved as they arrive and deleted by the one id that SyncKey.Id
 * takes from the entity id string.
 */
using Congregation.Core.Entities;
using Congregation.Core.Storage;

namespace Congregation.Core.Sync;

public sealed class TerritoryAssignmentSyncAdapter : SyncEntityAdapter<TerritoryAssignment>
{
    public override string EntityType => SyncEntityTypes.TerritoryAssignment;
    protected override Task SaveAsync(ICongregationRepository repository, TerritoryAssignment entity, CancellationToken cancellationToken)
        => repository.SaveTerritoryAssignmentAsync(entity, cancellationToken);
    public override Task DeleteAsync(ICongregationRepository repository, string entityId, CancellationToken cancellationToken)
        => repository.DeleteTerritoryAssignmentAsync(SyncKey.Id(entityId), cancellationToken);
}
