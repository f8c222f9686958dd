/*
 * Syncs meeting task assignments, saving them directly and deleting by a three-part key carried in
 * the entity id.
 */
using Congregation.Core.Entities;
using Congregation.Core.Storage;

namespace Congregation.Core.Sync;

public sealed class MeetingTaskAssignmentSyncAdapter : SyncEntityAdapter<MeetingTaskAssignment>
{
    public override string EntityType => SyncEntityTypes.MeetingTaskAssignment;
    protected override Task SaveAsync(ICongregationRepository repository, MeetingTaskAssignment entity, CancellationToken cancellationToken)
        => repository.SaveMeetingTaskAssignmentAsync(entity, cancellationToken);
    /// <summary>
    /// Parts 0, 1 and 2 are read as a date, an id and an integer; the order must match how the
    /// entity id was built.
    /// </summary>
    public override Task DeleteAsync(ICongregationRepository repository, string entityId, CancellationToken cancellationToken)
        => repository.DeleteMeetingTaskAssignmentAsync(SyncKey.Date(entityId, 0), SyncKey.Id(entityId, 1), SyncKey.Int(entityId, 2), cancellationToken);
}
