/*
 * Message templates sync through this adapter: its tag, a direct repository save and a delete by
 * the single id taken from the entity id.
 */
using Congregation.Core.Entities;
using Congregation.Core.Storage;

namespace Congregation.Core.Sync;

public sealed class MessageTemplateSyncAdapter : SyncEntityAdapter<MessageTemplate>
{
    public override string EntityType => SyncEntityTypes.MessageTemplate;
    protected override Task SaveAsync(ICongregationRepository repository, MessageTemplate entity, CancellationToken cancellationToken)
        => repository.SaveMessageTemplateAsync(entity, cancellationToken);
    public override Task DeleteAsync(ICongregationRepository repository, string entityId, CancellationToken cancellationToken)
        => repository.DeleteMessageTemplateAsync(SyncKey.Id(entityId), cancellationToken);
}
