/*
 * Syncs public witnessing signups, whose delete needs two ids packed into the entity id.
 */
using Congregation.Core.Entities;
using Congregation.Core.Storage;

namespace Congregation.Core.Sync;

public sealed class PublicWitnessingSignupSyncAdapter : SyncEntityAdapter<PublicWitnessingSignup>
{
    public override string EntityType => SyncEntityTypes.PublicWitnessingSignup;
    protected override Task SaveAsync(ICongregationRepository repository, PublicWitnessingSignup entity, CancellationToken cancellationToken)
        => repository.SavePublicWitnessingSignupAsync(entity, cancellationToken);
    /// <summary>
    /// Parts 0 and 1 are both read as ids and passed in that order.
    /// </summary>
    public override Task DeleteAsync(ICongregationRepository repository, string entityId, CancellationToken cancellationToken)
        => repository.DeletePublicWitnessingSignupAsync(SyncKey.Id(entityId, 0), SyncKey.Id(entityId, 1), cancellationToken);
}
