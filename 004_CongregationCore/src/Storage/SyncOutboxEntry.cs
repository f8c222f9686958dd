namespace Congregation.Core.Storage;

/// <summary>
/// One row of the sync outbox: a local change queued for sending to peers.
/// </summary>
/// <param name="EntityType">The <c>SyncOutbox</c> row's <c>EntityType</c>.</param>
/// <param name="EntityId">The <c>SyncOutbox</c> row's <c>EntityId</c>.</param>
/// <param name="Operation">The kind of change.</param>
/// <param name="HlcTimestamp">The <c>SyncOutbox</c> row's <c>HlcTimestamp</c>.</param>
/// <param name="UpdatedBy">The instance that authored the change.</param>
/// <param name="CreatedAt">When the row was queued.</param>
/// <param name="Payload">The serialized change.</param>
public sealed record SyncOutboxEntry(string EntityType, string EntityId, SyncOperation Operation, long HlcTimestamp, Guid UpdatedBy, DateTimeOffset CreatedAt, byte[] Payload);

public enum SyncOperation
{
    /// <summary>
    /// The numeric values are set explicitly, so keep them fixed if they are stored or sent.
    /// </summary>
    Upsert = 0,
    Delete = 1
}
