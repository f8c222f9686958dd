/*
 * Connects territory boundaries to sync: the type tag, the repository save and a delete keyed on
 * the single id read from the entity id.
 */
using Congregation.Core.Entities;
using Congregation.Core.Storage;

namespace Congregation.Core.Sync;

public sealed class TerritoryBoundarySyncAdapter : SyncEntityAdapter<TerritoryBoundary>
{
    public override string EntityType => SyncEntityTypes.TerritoryBoundary;
    protected override Task SaveAsync(ICongregationRepository repository, TerritoryBoundary entity, CancellationToken cancellationToken)
        => repository.SaveTerritoryBoundaryAsync(entity, cancellationToken);
    public override Task DeleteAsync(ICongregationRepository repository, string entityId, CancellationToken cancellationToken)
        => repository.DeleteTerritoryBoundaryAsync(SyncKey.Id(entityId), cancellationToken);
}
