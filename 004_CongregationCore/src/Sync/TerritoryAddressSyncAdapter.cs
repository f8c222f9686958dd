/*
 * Territory addresses sync through this adapter: its tag, a direct repository save and a delete by
 * the single id SyncKey.Id reads from the entity id.
 */
using Congregation.Core.Entities;
using Congregation.Core.Storage;

namespace Congregation.Core.Sync;

public sealed class TerritoryAddressSyncAdapter : SyncEntityAdapter<TerritoryAddress>
{
    public override string EntityType => SyncEntityTypes.TerritoryAddress;
    protected override Task SaveAsync(ICongregationRepository repository, TerritoryAddress entity, CancellationToken cancellationToken)
        => repository.SaveTerritoryAddressAsync(entity, cancellationToken);
    public override Task DeleteAsync(ICongregationRepository repository, string entityId, CancellationToken cancellationToken)
        => repository.DeleteTerritoryAddressAsync(SyncKey.Id(entityId), cancellationToken);
}
