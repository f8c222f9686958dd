/*
 * Syncs field service assignments, saving them as they arrive and deleting by a compound key taken
 * from the entity id.
 */
using Congregation.Core.Entities;
using Congregation.Core.Storage;

namespace Congregation.Core.Sync;

public sealed class FieldServiceAssignmentSyncAdapter : SyncEntityAdapter<FieldServiceAssignment>
{
    public override string EntityType => SyncEntityTypes.FieldServiceAssignment;
    protected override Task SaveAsync(ICongregationRepository repository, FieldServiceAssignment entity, CancellationToken cancellationToken)
        => repository.SaveFieldServiceAssignmentAsync(entity, cancellationToken);
    /// <summary>
    /// Part 0 of the entity id is read as a date and part 1 as a time, so the id must carry both,
    /// in that order.
    /// </summary>
    public override Task DeleteAsync(ICongregationRepository repository, string entityId, CancellationToken cancellationToken)
        => repository.DeleteFieldServiceAssignmentAsync(SyncKey.Date(entityId, 0), SyncKey.Time(entityId, 1), cancellationToken);
}
