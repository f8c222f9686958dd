/*
 * Territories sync through this adapter: its tag, a direct repository save and a delete by the id
 * SyncKey.Id reads from the entity id.
 */
using Congregation.Core.Entities;
using Congregation.Core.Storage;

namespace Congregation.Core.Sync;

public sealed class TerritorySyncAdapter : SyncEntityAdapter<Territory>
{
    public override string EntityType => SyncEntityTypes.Territory;
    protected override Task SaveAsync(ICongregationRepository repository, Territory entity, CancellationToken cancellationToken)
        => repository.SaveTerritoryAsync(entity, cancellationToken);
    public override Task DeleteAsync(ICongregationRepository repository, string entityId, CancellationToken cancellationToken)
        => repository.DeleteTerritoryAsync(SyncKey.Id(entityId), cancellationToken);
}
