namespace Congregation.Core.Sync;

/// <summary>
/// A deletion marker. Tombstones carry no payload, but they are still ordered
/// against concurrent updates via their HLC timestamp.
/// </summary>
public sealed record RemoteTombstone(
    string EntityType,
    string EntityId,
    long HlcTimestamp,
    Guid DeletedBy);
