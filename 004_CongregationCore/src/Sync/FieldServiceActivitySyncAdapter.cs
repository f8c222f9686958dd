/*
 * Gives field service activity its sync tag, its repository save and a delete keyed on the id read
 * from the entity id string.
 */
using Congregation.Core.Entities;
using Congregation.Core.Storage;

namespace Congregation.Core.Sync;

/// <summary>
/// Sync adapter for field service activity.
/// </summary>
public sealed class FieldServiceActivitySyncAdapter : SyncEntityAdapter<FieldServiceActivity>
{
    public override string EntityType => SyncEntityTypes.FieldServiceActivity;
    protected override Task SaveAsync(ICongregationRepository repository, FieldServiceActivity entity, CancellationToken cancellationToken)
        => repository.SaveFieldServiceActivityAsync(entity, cancellationToken);
    /// <summary>
    /// The whole entity id is read by SyncKey.Id with no part index, so it carries one key and
    /// nothing more.
    /// </summary>
    public override Task DeleteAsync(ICongregationRepository repository, string entityId, CancellationToken cancellationToken)
        => repository.DeleteFieldServiceActivityAsync(SyncKey.Id(entityId), cancellationToken);
}
