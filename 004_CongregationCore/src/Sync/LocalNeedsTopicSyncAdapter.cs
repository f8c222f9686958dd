/*
 * Local needs topics sync through this adapter: its tag, a direct save and a delete by the id
 * SyncKey.Id reads from the entity id.
 */
using Congregation.Core.Entities;
using Congregation.Core.Storage;

namespace Congregation.Core.Sync;

public sealed class LocalNeedsTopicSyncAdapter : SyncEntityAdapter<LocalNeedsTopic>
{
    public override string EntityType => SyncEntityTypes.LocalNeedsTopic;
    protected override Task SaveAsync(ICongregationRepository repository, LocalNeedsTopic entity, CancellationToken cancellationToken)
        => repository.SaveLocalNeedsTopicAsync(entity, cancellationToken);
    public override Task DeleteAsync(ICongregationRepository repository, string entityId, CancellationToken cancellationToken)
        => repository.DeleteLocalNeedsTopicAsync(SyncKey.Id(entityId), cancellationToken);
}
