/*
 * Territory images sync here: the tag, a direct repository save and a delete by the single id
 * taken from the entity id.
 */
using Congregation.Core.Entities;
using Congregation.Core.Storage;

namespace Congregation.Core.Sync;

public sealed class TerritoryImageSyncAdapter : SyncEntityAdapter<TerritoryImage>
{
    public override string EntityType => SyncEntityTypes.TerritoryImage;
    protected override Task SaveAsync(ICongregationRepository repository, TerritoryImage entity, CancellationToken cancellationToken)
        => repository.SaveTerritoryImageAsync(entity, cancellationToken);
    public override Task DeleteAsync(ICongregationRepository repository, string entityId, CancellationToken cancellationToken)
        => repository.DeleteTerritoryImageAsync(SyncKey.Id(entityId), cancellationToken);
}
