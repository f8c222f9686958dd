using System.Runtime.CompilerServices;
using System.Threading;
using Congregation.Core.Requests;
using Microsoft.Data.Sqlite;
using Congregation.Core.Entities;
using Congregation.Core.Services;

namespace Congregation.Core.Storage;

/// <summary>
/// SQLite-backed implementation of <see cref="ICongregationRepository"/>.
/// </summary>
/// <remarks>
/// This repository provides persistence and retrieval of congregation domain entities,
/// including persons, organization data, and territory information. It applies Last-Write-Wins (LWW)
/// conflict resolution using hybrid logical clock (HLC) timestamps for synchronization across devices.
/// All async operations respect cancellation tokens.
/// </remarks>
public sealed partial class SqliteCongregationRepository : ICongregationRepository, IAsyncDisposable
{
    private sealed class StampSuppression : IDisposable
    {
        private SqliteCongregationRepository? _owner;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public StampSuppression(SqliteCongregationRepository owner)
        {
            _owner = owner;
            // The depth lives in async-local state, so nested scopes on one flow stack while other
            // flows keep stamping normally.
            _stampSuppressed.Value = _stampSuppressed.Value + 1;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            // Claims the owner atomically, so a second Dispose call cannot decrement the
            // suppression depth twice.
            var o = Interlocked.Exchange(ref _owner, null);
            if (o is null) return;
            _stampSuppressed.Value = _stampSuppressed.Value - 1;
            // Only the outermost scope on this async flow ends suppression; the floor of zero
            // keeps a stray decrement from leaving the depth negative.
            if (_stampSuppressed.Value <= 0)
            {
                _stampSuppressed.Value = 0;
                // Runs the absorb callback once suppression lifts, so clock absorption deferred
                // during a replayed batch can take place afterwards.
                o._absorbCallback?.Invoke();
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public SqliteCongregationRepository(string databasePath, ReadOnlySpan<byte> databaseKey, bool disableForeignKeys = false)
    {
        EnsureProviderInitialized();
        // Copies the key because the span cannot outlive this constructor call.
        _databaseKey = databaseKey.ToArray();
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Cache = SqliteCacheMode.Shared,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false
        };

        _ = disableForeignKeys;
        _connectionString = builder.ConnectionString;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void EnsureProviderInitialized()
    {
        // Registers the native SQLite provider before any connection opens; it is called on every
        // construction.
        SQLitePCL.Batteries_V2.Init();
    }

    /// <summary>
    /// Absorbs a peer's HLC so that stamps generated locally afterwards order
    /// strictly after it. Ignored while stamping is suppressed on the current
    /// async flow.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ObserveRemoteHlc(long hlc)
    {
        if (_stampSuppressed.Value > 0) return;

        // Clamp so a stamp at the top of the range cannot wrap on increment.
        var incomingPlusOne = hlc == long.MaxValue ? long.MaxValue : hlc + 1;

        SnapTime.InWr(() =>
        {
            var existing = SnapTime.Packed;
            // Equality counts as already past, since local stamps must order strictly after the
            // peer's.
            if (incomingPlusOne <= existing)
            {
                // The local clock already lies past the peer's stamp.
                return;
            }
            var advanced = GenerateHLC.GetValues(incomingPlusOne);
            SnapTime.SetWithHlcInternal(
                physicalUs: advanced.PhysicalUs,
                counter: advanced.Counter,
                isZero: false);
        });
    }
}
