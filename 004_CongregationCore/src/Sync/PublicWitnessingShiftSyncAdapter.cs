/*
 * Public witnessing shifts sync through this adapter: its tag, a direct save and a delete keyed on
 * the single id in the entity id.
 */
using Congregation.Core.Entities;
using Congregation.Core.Storage;

namespace Congregation.Core.Sync;

public sealed class PublicWitnessingShiftSyncAdapter : SyncEntityAdapter<PublicWitnessingShift>
{
    public override string EntityType => SyncEntityTypes.PublicWitnessingShift;
    protected override Task SaveAsync(ICongregationRepository repository, PublicWitnessingShift entity, CancellationToken cancellationToken)
        => repository.SavePublicWitnessingShiftAsync(entity, cancellationToken);
    public override Task DeleteAsync(ICongregationRepository repository, string entityId, CancellationToken cancellationToken)
        => repository.DeletePublicWitnessingShiftAsync(SyncKey.Id(entityId), cancellationToken);
}
