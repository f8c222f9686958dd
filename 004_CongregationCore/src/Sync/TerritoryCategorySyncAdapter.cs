/*
 * Territory categories sync through this adapter: its tag, a direct save and a delete by the id
 * SyncKey.Id reads from the entity id string.
 */
using Congregation.Core.Entities;
using Congregation.Core.Storage;

namespace Congregation.Core.Sync;

public sealed class TerritoryCategorySyncAdapter : SyncEntityAdapter<TerritoryCategory>
{
    public override string EntityType => SyncEntityTypes.TerritoryCategory;
    protected override Task SaveAsync(ICongregationRepository repository, TerritoryCategory entity, CancellationToken cancellationToken)
        => repository.SaveTerritoryCategoryAsync(entity, cancellationToken);
    public override Task DeleteAsync(ICongregationRepository repository, string entityId, CancellationToken cancellationToken)
        => repository.DeleteTerritoryCategoryAsync(SyncKey.Id(entityId), cancellationToken);
}
