/*
 * Public witnessing locations sync here, saved as they arrive and deleted by the id that
 * SyncKey.Id reads from the entity id string.
 */
using Congregation.Core.Entities;
using Congregation.Core.Storage;

namespace Congregation.Core.Sync;

public sealed class PublicWitnessingLocationSyncAdapter : SyncEntityAdapter<PublicWitnessingLocation>
{
    public override string EntityType => SyncEntityTypes.PublicWitnessingLocation;
    protected override Task SaveAsync(ICongregationRepository repository, PublicWitnessingLocation entity, CancellationToken cancellationToken)
        => repository.SavePublicWitnessingLocationAsync(entity, cancellationToken);
    public override Task DeleteAsync(ICongregationRepository repository, string entityId, CancellationToken cancellationToken)
        => repository.DeletePublicWitnessingLocationAsync(SyncKey.Id(entityId), cancellationToken);
}
