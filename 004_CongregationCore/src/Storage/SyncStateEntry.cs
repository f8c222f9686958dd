namespace Congregation.Core.Storage;

/// <summary>
/// The sync state entry for one entity at the moment of its last apply — just its HLC and authoring instance, with no payload copy.
/// </summary>
/// <param name="EntityType">The application-level entity type.</param>
/// <param name="EntityId">The entity's unique identifier.</param>
/// <param name="HlcTimestamp">The HLC value of the most recent mutation applied to this entity.</param>
/// <param name="UpdatedBy">The instance GUID that authored the most recent mutation.</param>
public sealed record SyncStateEntry(string EntityType, string EntityId, long HlcTimestamp, Guid UpdatedBy);

/// <summary>
/// The durable record of a delete for a single entity.
/// </summary>
/// <param name="EntityType">The application-level entity type.</param>
/// <param name="EntityId">The deleted entity's unique identifier.</param>
/// <param name="HlcTimestamp">The HLC value of the delete.</param>
/// <param name="DeletedBy">The instance GUID that performed the deletion.</param>
public sealed record SyncTombstoneEntry(string EntityType, string EntityId, long HlcTimestamp, Guid DeletedBy);
