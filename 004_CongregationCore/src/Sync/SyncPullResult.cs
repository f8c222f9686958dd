namespace Congregation.Core.Sync;

/// <summary>
/// One page of changes from the relay: the records and tombstones after the requested cursor,
/// and the cursor to ask from next time.
/// </summary>
public sealed record SyncPullResult(
    IReadOnlyList<RemoteRecord> Records,
    IReadOnlyList<RemoteTombstone> Tombstones,
    long NextCursor);
