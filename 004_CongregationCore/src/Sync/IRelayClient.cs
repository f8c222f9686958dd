/*
 * Declares a relay contract for sync: push records and tombstones together in one call, and pull
 * changes after a numeric cursor.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Congregation.Core.Sync;

public interface IRelayClient
{
    Task PushAsync(
        IReadOnlyList<RemoteRecord> records,
        IReadOnlyList<RemoteTombstone> tombstones,
        CancellationToken cancellationToken = default);

    Task<SyncPullResult> PullAsync(long sinceCursor, CancellationToken cancellationToken = default);
}
