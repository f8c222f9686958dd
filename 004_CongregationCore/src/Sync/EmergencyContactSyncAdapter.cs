/*
 * Ties emergency contacts to sync, saving through the repository as is and deleting by the one key
 * SyncKey.Id takes from the entity id.
 */
using Congregation.Core.Entities;
using Congregation.Core.Storage;

namespace Congregation.Core.Sync;

public sealed class EmergencyContactSyncAdapter : SyncEntityAdapter<EmergencyContact>
{
    public override string EntityType => SyncEntityTypes.EmergencyContact;
    protected override Task SaveAsync(ICongregationRepository repository, EmergencyContact entity, CancellationToken cancellationToken)
        => repository.SaveEmergencyContactAsync(entity, cancellationToken);
    /// <summary>
    /// No part index is passed, so the entity id holds a single key.
    /// </summary>
    public override Task DeleteAsync(ICongregationRepository repository, string entityId, CancellationToken cancellationToken)
        => repository.DeleteEmergencyContactAsync(SyncKey.Id(entityId), cancellationToken);
}
