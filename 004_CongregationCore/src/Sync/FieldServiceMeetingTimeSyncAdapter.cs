/*
 * Field service meeting times sync through this adapter: its tag, a direct repository save and a
 * delete by the single id SyncKey.Id reads.
 */
using Congregation.Core.Entities;
using Congregation.Core.Storage;

namespace Congregation.Core.Sync;

public sealed class FieldServiceMeetingTimeSyncAdapter : SyncEntityAdapter<FieldServiceMeetingTime>
{
    public override string EntityType => SyncEntityTypes.FieldServiceMeetingTime;
    protected override Task SaveAsync(ICongregationRepository repository, FieldServiceMeetingTime entity, CancellationToken cancellationToken)
        => repository.SaveFieldServiceMeetingTimeAsync(entity, cancellationToken);
    public override Task DeleteAsync(ICongregationRepository repository, string entityId, CancellationToken cancellationToken)
        => repository.DeleteFieldServiceMeetingTimeAsync(SyncKey.Id(entityId), cancellationToken);
}
