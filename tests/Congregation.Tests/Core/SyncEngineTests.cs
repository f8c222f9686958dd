/*
 * Runs devices whose databases each have their own random file key against one TestRelay, sharing
 * only the congregation key _key. PushAsync sends a repository's outbox, PullAsync merges changes
 * from the relay and advances the stored cursor, and SyncAsync does both. A new SyncEngine is
 * built for each call, so everything it needs between calls lives in the repository.
 */
using System.Security.Cryptography;
using Congregation.Core.Entities;
using Congregation.Core.Storage;
using Congregation.Core.Sync;
using Congregation.Crypto;

namespace Congregation.Tests.Core;

/// <summary>Two devices with the same congregation key sync through the relay stand-in.</summary>
public sealed class SyncEngineTests : IAsyncLifetime
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Congregation key for the payloads, shared by every engine unless a test passes another.
    /// </summary>
    private readonly byte[] _key = RandomNumberGenerator.GetBytes(32);
    private readonly List<SqliteCongregationRepository> _repos = [];
    private TestRelay _relay = null!;
    private HttpClient _http = null!;
    private SharingInvite _invite = null!;

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(_dir);
        _relay = await TestRelay.StartAsync();
        _http = _relay.Client();
        // The invite supplies the congregation id and the auth proof that every RelayHttpClient
        // presents.
        _invite = await _relay.RegisterAsync();
    }

    public async Task DisposeAsync()
    {
        // Repositories are closed before the folder holding their files is deleted.
        foreach (var repo in _repos) await repo.DisposeAsync();
        _http.Dispose();
        await _relay.DisposeAsync();
        Directory.Delete(_dir, true);
    }

    private async Task<SqliteCongregationRepository> OpenAsync(string name)
    {
        var repo = new SqliteCongregationRepository(Path.Combine(_dir, name + ".db"), RandomNumberGenerator.GetBytes(32));
        await repo.InitializeAsync();
        _repos.Add(repo);
        return repo;
    }

    private SyncEngine Engine(SqliteCongregationRepository repo, byte[]? key = null) => new(repo,
        new RelayHttpClient(_http, _invite.CongregationId, Convert.ToBase64String(_invite.AuthProof)),
        new AesGcmCipher(), new SyncEnvelopeCodecV1(), key ?? _key, SyncEntityRegistry.Default());

    private static Person NewPerson(string name) => new()
    {
        Id = Guid.NewGuid(), DisplayName = name, FullName = name, Gender = Gender.Female,
        CreatedAt = DateTimeOffset.UtcNow, UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = Guid.NewGuid(),
    };

    [Fact]
    public async Task Saves_and_deletes_on_one_device_reach_the_other()
    {
        var a = await OpenAsync("a");
        var b = await OpenAsync("b");
        var person = NewPerson("Kovács Anna");
        var day = new DateOnly(2025, 3, 8);
        await a.SavePersonAsync(person);
        await a.SaveFieldServiceAssignmentAsync(new FieldServiceAssignment { Date = day, StartTime = new TimeOnly(9, 30), UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = Guid.Empty });

        // Two outbox entries, the person and the assignment, are pushed, and b merges both.
        Assert.Equal(2, await Engine(a).PushAsync());
        Assert.Equal(2, await Engine(b).SyncAsync());
        Assert.Equal("Kovács Anna", (await b.FindPersonAsync(person.Id))?.DisplayName);
        Assert.Single(await b.GetFieldServiceAssignmentsInRangeAsync(day, day));
        Assert.Empty(await b.GetOutboxAsync()); // a merged change is not sent back
        Assert.Equal(0, await Engine(a).PullAsync()); // its own changes coming back merge nothing

        await a.DeletePersonAsync(person.Id);
        await a.DeleteFieldServiceAssignmentAsync(day, new TimeOnly(9, 30));
        await Engine(a).PushAsync();
        Assert.Equal(2, await Engine(b).PullAsync());
        Assert.Null(await b.FindPersonAsync(person.Id));
        Assert.Empty(await b.GetFieldServiceAssignmentsInRangeAsync(day, day));
    }

    [Fact]
    public async Task Of_two_concurrent_edits_the_later_one_wins_on_both_devices()
    {
        var a = await OpenAsync("a");
        var b = await OpenAsync("b");
        var person = NewPerson("Eredeti");
        await a.SavePersonAsync(person);
        await Engine(a).PushAsync();
        await Engine(b).PullAsync();

        var onA = (await a.FindPersonAsync(person.Id))!;
        onA.DisplayName = "A szerint";
        await a.SavePersonAsync(onA);
        // The pause gives b's edit a later stamp than a's.
        await Task.Delay(20);
        var onB = (await b.FindPersonAsync(person.Id))!;
        onB.DisplayName = "B szerint";
        await b.SavePersonAsync(onB);

        // The later edit reaches the relay first: arrival order does not decide.
        await Engine(b).PushAsync();
        // a pushes its older edit and pulls b's newer one, which replaces its own. b then pulls
        // a's older edit and keeps its own value, so both devices end on b's value.
        await Engine(a).SyncAsync();
        await Engine(b).SyncAsync();
        Assert.Equal("B szerint", (await a.FindPersonAsync(person.Id))!.DisplayName);
        Assert.Equal("B szerint", (await b.FindPersonAsync(person.Id))!.DisplayName);
    }

    [Fact]
    public async Task A_pull_with_the_wrong_key_merges_nothing_and_fails_cleanly()
    {
        var a = await OpenAsync("a");
        var c = await OpenAsync("c");
        var kept = NewPerson("Helyi");
        await c.SavePersonAsync(kept);
        await Task.Delay(20);
        var added = NewPerson("Titkos");
        await a.SavePersonAsync(added);
        // Thanks to the pause, a's delete of kept is stamped after c's own save of it. Because the
        // delete replaces the queued upsert, a pushes two entries: added and the delete.
        await a.SavePersonAsync(kept);
        await a.DeletePersonAsync(kept.Id);
        await Engine(a).PushAsync();

        // Not even the unencrypted delete in the same page is applied.
        await Assert.ThrowsAnyAsync<CryptographicException>(() => Engine(c, RandomNumberGenerator.GetBytes(32)).PullAsync());
        Assert.Equal(kept.Id, Assert.Single(await c.GetAllPeopleAsync()).Id);
        // The cursor stays at 0, so the failed page will be fetched again.
        Assert.Equal(0, await c.GetSyncCursorAsync(SyncEngine.CursorName));

        // With the right key both changes merge: added is inserted, and the later delete removes
        // kept.
        Assert.Equal(2, await Engine(c).PullAsync());
        Assert.Equal(added.Id, Assert.Single(await c.GetAllPeopleAsync()).Id);
    }
}
