using System.Text;
using Congregation.Core.Storage;
using Congregation.Crypto;

namespace Congregation.Core.Sync;

/// <summary>
/// Moves one congregation's changes between the local repository and the relay. Payloads are
/// sealed under the congregation key with the entity type and id as associated data, so the relay
/// sees only ciphertext and cannot move a payload onto another record.
/// </summary>
public sealed class SyncEngine(
    SqliteCongregationRepository repository,
    IRelayClient relay,
    IAeadCipher cipher,
    ISyncEnvelopeCodec codec,
    byte[] encryptionKey,
    SyncEntityRegistry registry)
{
    public const string CursorName = "last_pull_seq";
    private const int BatchSize = 500;

    /// <summary>Pull, then push; returns how many remote changes were merged.</summary>
    public async Task<int> SyncAsync(CancellationToken cancellationToken = default)
    {
        var merged = await PullAsync(cancellationToken).ConfigureAwait(false);
        await PushAsync(cancellationToken).ConfigureAwait(false);
        return merged;
    }

    /// <summary>Sends the outbox to the relay and removes what was sent; returns how many entries went.</summary>
    public async Task<int> PushAsync(CancellationToken cancellationToken = default)
    {
        var pushed = 0;
        while (true)
        {
            var batch = await repository.GetOutboxAsync(BatchSize, cancellationToken).ConfigureAwait(false);
            if (batch.Count == 0) return pushed;
            var records = new List<RemoteRecord>();
            var tombstones = new List<RemoteTombstone>();
            foreach (var e in batch)
            {
                if (e.Operation == SyncOperation.Delete)
                    tombstones.Add(new RemoteTombstone(e.EntityType, e.EntityId, e.HlcTimestamp, e.UpdatedBy));
                else
                    records.Add(new RemoteRecord(e.EntityType, e.EntityId, e.HlcTimestamp, e.UpdatedBy,
                        codec.Encode(cipher.Encrypt(encryptionKey, e.Payload, Aad(e.EntityType, e.EntityId)))));
            }
            await relay.PushAsync(records, tombstones, cancellationToken).ConfigureAwait(false);
            await repository.RemoveOutboxEntriesAsync(batch, cancellationToken).ConfigureAwait(false);
            pushed += batch.Count;
            if (batch.Count < BatchSize) return pushed;
        }
    }

    /// <summary>
    /// Pulls everything after the stored cursor and merges it, last write (highest HLC) winning.
    /// Each page is opened whole before anything is applied, so a payload that does not open
    /// (wrong key, tampering) throws with nothing merged and the cursor left where it was.
    /// </summary>
    public async Task<int> PullAsync(CancellationToken cancellationToken = default)
    {
        var cursor = await repository.GetSyncCursorAsync(CursorName, cancellationToken).ConfigureAwait(false);
        var merged = 0;
        while (true)
        {
            var page = await relay.PullAsync(cursor, cancellationToken).ConfigureAwait(false);
            if (page.Records.Count + page.Tombstones.Count == 0 || page.NextCursor <= cursor) return merged;

            var opened = page.Records
                .Select(r => (Record: r, Plaintext: cipher.Decrypt(encryptionKey, codec.Decode(r.Ciphertext), Aad(r.EntityType, r.EntityId))))
                .ToList();
            var maxHlc = 0L;
            foreach (var (r, plaintext) in opened)
            {
                if (!registry.TryGet(r.EntityType, out var adapter) || !await IsNewerAsync(r.EntityType, r.EntityId, r.HlcTimestamp, cancellationToken).ConfigureAwait(false))
                    continue;
                var entity = adapter.Deserialize(plaintext);
                using (new SqliteCongregationRepository.StampSuppression(repository))
                {
                    await adapter.ApplyAsync(repository, entity, cancellationToken).ConfigureAwait(false);
                    await repository.RecordRemoteStateAsync(r.EntityType, r.EntityId, r.HlcTimestamp, r.UpdatedBy, false, cancellationToken).ConfigureAwait(false);
                }
                maxHlc = Math.Max(maxHlc, r.HlcTimestamp);
                merged++;
            }
            foreach (var t in page.Tombstones)
            {
                if (!registry.TryGet(t.EntityType, out var adapter) || !await IsNewerAsync(t.EntityType, t.EntityId, t.HlcTimestamp, cancellationToken).ConfigureAwait(false))
                    continue;
                using (new SqliteCongregationRepository.StampSuppression(repository))
                {
                    await adapter.DeleteAsync(repository, t.EntityId, cancellationToken).ConfigureAwait(false);
                    await repository.RecordRemoteStateAsync(t.EntityType, t.EntityId, t.HlcTimestamp, t.DeletedBy, true, cancellationToken).ConfigureAwait(false);
                }
                maxHlc = Math.Max(maxHlc, t.HlcTimestamp);
                merged++;
            }

            repository.ObserveRemoteHlc(maxHlc);
            cursor = page.NextCursor;
            await repository.SetSyncCursorAsync(CursorName, cursor, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>True when the remote change is later than what this device holds for the record (live or deleted).</summary>
    private async Task<bool> IsNewerAsync(string entityType, string entityId, long hlc, CancellationToken cancellationToken)
    {
        var state = await repository.GetSyncStateAsync(entityType, entityId, cancellationToken).ConfigureAwait(false);
        var tombstone = await repository.GetSyncTombstoneAsync(entityType, entityId, cancellationToken).ConfigureAwait(false);
        return hlc > Math.Max(state?.HlcTimestamp ?? 0, tombstone?.HlcTimestamp ?? 0);
    }

    private static byte[] Aad(string entityType, string entityId) => Encoding.UTF8.GetBytes(entityType + "|" + entityId);
}
