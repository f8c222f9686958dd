/*
 * Connects congregation events to sync: it reports the SyncEntityTypes tag, saves through the
 * repository's event save and deletes by the single id that SyncKey.Id reads from the entity id
 * string.
 */
using Congregation.Core.Entities;
using Congregation.Core.Storage;

namespace Congregation.Core.Sync;

public sealed class CongregationEventSyncAdapter : SyncEntityAdapter<CongregationEvent>
{
    public override string EntityType => SyncEntityTypes.CongregationEvent;
    protected override Task SaveAsync(ICongregationRepository repository, CongregationEvent entity, CancellationToken cancellationToken)
        => repository.SaveCongregationEventAsync(entity, cancellationToken);
    public override Task DeleteAsync(ICongregationRepository repository, string entityId, CancellationToken cancellationToken)
        => repository.DeleteCongregationEventAsync(SyncKey.Id(entityId), cancellationToken);
}
