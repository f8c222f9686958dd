/*
 * Exercises the repository's encryption at rest and its sync bookkeeping. Every save or delete
 * stamps the record's sync state or tombstone with an HlcTimestamp and queues one outbox entry per
 * record. StampSuppression lets remote merges write without queueing, and an observed remote stamp
 * pushes later local stamps past it.
 */
using System.Text.Json;
using Congregation.Core.Entities;
using Congregation.Core.Storage;
using Microsoft.Data.Sqlite;

namespace Congregation.Tests.Core;

public class RepositorySyncTests : RepositoryFixture
{
    [Fact]
    public async Task File_is_encrypted_and_opens_only_with_its_key()
    {
        await Repo.SaveServiceGroupAsync(new ServiceGroup { Id = Guid.NewGuid(), Name = "Észak", CreatedAt = Now, UpdatedAt = Now });
        // Flushes pending writes into the database file so the byte scan below sees the saved row.
        await Repo.CheckpointAsync();
        var bytes = File.ReadAllBytes(DbPath);
        // Neither the plain group name nor the standard SQLite header appears in the raw bytes, so
        // the whole file, header included, is encrypted.
        Assert.True(bytes.AsSpan().IndexOf("Észak"u8) < 0 && bytes.AsSpan().IndexOf("SQLite format 3"u8) < 0);

        // Opening with a different key does not fail by itself; the first query does.
        await using var wrong = new SqliteCongregationRepository(DbPath, new byte[32]);
        await Assert.ThrowsAsync<SqliteException>(() => wrong.GetAllServiceGroupsAsync());
        await using var again = new SqliteCongregationRepository(DbPath, Key);
        Assert.Equal("Észak", Assert.Single(await again.GetAllServiceGroupsAsync()).Name);
    }

    [Fact]
    public async Task Saves_and_deletes_stamp_state_tombstones_and_outbox_unless_suppressed()
    {
        var a = new FieldServiceAssignment { Date = new DateOnly(2025, 3, 3), StartTime = new TimeOnly(9, 30), Note = "Piac", UpdatedAt = Now, UpdatedBy = By };
        await Repo.SaveFieldServiceAssignmentAsync(a);
        var upsert = Assert.Single(await Repo.GetOutboxAsync());
        // The assignment has no Guid, so its sync id is built from its date and start time joined
        // by a bar.
        Assert.Equal(("FieldServiceAssignment", "2025-03-03|09:30:00", SyncOperation.Upsert, By), (upsert.EntityType, upsert.EntityId, upsert.Operation, upsert.UpdatedBy));
        Assert.Equal("Piac", JsonSerializer.Deserialize<FieldServiceAssignment>(upsert.Payload)!.Note);
        Assert.Equal(upsert.HlcTimestamp, (await Repo.GetSyncStateAsync(upsert.EntityType, upsert.EntityId))!.HlcTimestamp);

        await Repo.DeleteFieldServiceAssignmentAsync(a.Date, a.StartTime);
        // There is still a single entry: the delete replaced the queued upsert for the same record
        // rather than adding a second one.
        var delete = Assert.Single(await Repo.GetOutboxAsync());
        // A delete carries an empty payload. Its later stamp lives in a tombstone, and the live
        // sync state is removed.
        Assert.Equal((SyncOperation.Delete, 0), (delete.Operation, delete.Payload.Length));
        Assert.True(delete.HlcTimestamp > upsert.HlcTimestamp);
        Assert.Null(await Repo.GetSyncStateAsync(delete.EntityType, delete.EntityId));
        Assert.Equal(delete.HlcTimestamp, (await Repo.GetSyncTombstoneAsync(delete.EntityType, delete.EntityId))!.HlcTimestamp);

        // Only the exact entry is removed: a newer stamp of the same record stays queued.
        await Repo.SaveFieldServiceAssignmentAsync(a);
        await Repo.RemoveOutboxEntriesAsync([delete]);
        Assert.Equal(SyncOperation.Upsert, Assert.Single(await Repo.GetOutboxAsync()).Operation);
        await Repo.RemoveOutboxEntriesAsync(await Repo.GetOutboxAsync());

        var settings = new MobileAppSettings { CongregationPin = "1234", UpdatedBy = By };
        await Repo.SaveMobileAppSettingsAsync(settings);
        Assert.Equal("singleton", Assert.Single(await Repo.GetOutboxAsync()).EntityId);
        await Repo.RemoveOutboxEntriesAsync(await Repo.GetOutboxAsync());

        // Precedence makes this ((stamp >> 16) + 1_000_000) << 16, which clears the low 16 bits
        // and sets the upper part far ahead of the local stamps. For example, an upper part of 5
        // gives 1_000_005 << 16.
        var remote = (upsert.HlcTimestamp >> 16) + 1_000_000 << 16;
        using (new SqliteCongregationRepository.StampSuppression(Repo))
        {
            await Repo.SavePersonAsync(NewPerson("Távoli"));
            await Repo.RecordRemoteStateAsync("Person", "x", remote, By, deleted: false);
            Repo.ObserveRemoteHlc(remote);
        }
        Assert.Empty(await Repo.GetOutboxAsync());
        await Repo.SaveServiceGroupAsync(new ServiceGroup { Id = Guid.NewGuid(), Name = "Dél", CreatedAt = Now, UpdatedAt = Now });
        // Having observed the remote stamp, the repository issues the next local stamp past it,
        // even though that stamp is far ahead of every stamp issued locally so far.
        Assert.True(Assert.Single(await Repo.GetOutboxAsync()).HlcTimestamp > remote);

        // An unset cursor reads as 0.
        Assert.Equal(0, await Repo.GetSyncCursorAsync("last_pull_seq"));
        await Repo.SetSyncCursorAsync("last_pull_seq", 42);
        Assert.Equal(42, await Repo.GetSyncCursorAsync("last_pull_seq"));
    }

    internal static Person NewPerson(string name) => new()
    {
        Id = Guid.NewGuid(), DisplayName = name, FullName = name, Gender = Gender.Male,
        CreatedAt = Now, UpdatedAt = Now, UpdatedBy = By,
    };
}
