/*
 * Syncs life and ministry meetings, which are keyed by date rather than by id.
 */
using Congregation.Core.Entities;
using Congregation.Core.Storage;

namespace Congregation.Core.Sync;

public sealed class LifeAndMinistryMeetingSyncAdapter : SyncEntityAdapter<LifeAndMinistryMeeting>
{
    public override string EntityType => SyncEntityTypes.LifeAndMinistryMeeting;
    protected override Task SaveAsync(ICongregationRepository repository, LifeAndMinistryMeeting entity, CancellationToken cancellationToken)
        => repository.SaveLifeAndMinistryMeetingAsync(entity, cancellationToken);
    /// <summary>
    /// Part 0 of the entity id is read as a date, and the repository deletes by that date alone.
    /// </summary>
    public override Task DeleteAsync(ICongregationRepository repository, string entityId, CancellationToken cancellationToken)
        => repository.DeleteLifeAndMinistryMeetingAsync(SyncKey.Date(entityId, 0), cancellationToken);
}
