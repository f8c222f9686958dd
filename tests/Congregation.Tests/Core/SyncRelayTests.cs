/*
 * Tests the sync relay end to end over real HTTP. Each test starts its own relay on a free
 * loopback port through TestRelay and registers a congregation with random salts and a random auth
 * proof. It then drives the directory, record and presence clients against that relay.
 * Registration must come first, because every later call is checked against the proof stored with
 * it. The tests cover lookup by code and region, refusal of a wrong proof, unregistering that
 * drops records while the sequence keeps growing, and expiry of presence entries.
 */
using System.Security.Cryptography;
using Congregation.Core.Sync;
using Congregation.Stubs.Relay;
using Microsoft.AspNetCore.Builder;

namespace Congregation.Tests.Core;

/// <summary>The relay stand-in on a free 127.0.0.1 port for one test.</summary>
internal sealed class TestRelay : IAsyncDisposable
{
    /// <summary>
    /// The running host, owned by this wrapper and stopped and disposed only in DisposeAsync.
    /// </summary>
    private readonly WebApplication _app;
    private TestRelay(WebApplication app) => _app = app;
    /// <summary>
    /// Reads the address actually bound. It is only meaningful after StartAsync, because port 0 in
    /// the launch arguments leaves the choice of port to the OS.
    /// </summary>
    public Uri Url => new(_app.Urls.First());

    public static async Task<TestRelay> StartAsync()
    {
        // Port 0 picks any free port, so tests running in parallel each get their own relay.
        var app = RelayStandIn.Build(["--urls", "http://127.0.0.1:0"]);
        await app.StartAsync();
        return new TestRelay(app);
    }

    /// <summary>
    /// Each call returns a new client that the caller must dispose. The base address sends relative
    /// request paths to this relay.
    /// </summary>
    public HttpClient Client() => new() { BaseAddress = Url };

    /// <summary>Registers a congregation as the create flow does and returns its invite.</summary>
    public async Task<SharingInvite> RegisterAsync(string code = "697-255-891", string region = "Európa")
    {
        using var http = Client();
        // Salts and proof are random on every call, so registering twice gives the same
        // congregation id different secrets. The withdrawal test depends on this.
        var invite = new SharingInvite(SharingCodes.CongregationId(code, region), region,
            RandomNumberGenerator.GetBytes(16), RandomNumberGenerator.GetBytes(16), RandomNumberGenerator.GetBytes(32), 1, 1);
        // The directory client gets a null proof here, so registration must not require one.
        await new RelayDirectoryClient(http, null).RegisterAsync(invite);
        return invite;
    }

    public async ValueTask DisposeAsync()
    {
        // Stopping and then disposing frees the port and the host before the next test.
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}

public class SyncRelayTests
{
    [Fact]
    public async Task Directory_register_then_lookup_returns_the_invite_and_a_wrong_proof_is_refused()
    {
        await using var relay = await TestRelay.StartAsync();
        var invite = await relay.RegisterAsync("697-255-891", "Európa");
        using var http = relay.Client();

        // A joining device types the code without dashes and finds the same registration.
        var found = await new RelayDirectoryClient(http, null).LookupAsync(SharingCodes.CongregationId("697255891", "Európa"), "Európa");
        Assert.NotNull(found);
        Assert.Equal(invite.CongregationId, found.CongregationId);
        Assert.Equal(invite.EncryptionSalt, found.EncryptionSalt);
        Assert.Equal(invite.AuthSalt, found.AuthSalt);
        // The region takes part in the lookup: the same code under another region finds nothing.
        Assert.Null(await new RelayDirectoryClient(http, null).LookupAsync(SharingCodes.CongregationId("697255891", "Ázsia"), "Ázsia"));

        var id = invite.CongregationId;
        Assert.True(await new RelayHttpClient(http, id, Convert.ToBase64String(invite.AuthProof)).VerifyAuthAsync());
        var wrong = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        // A refused proof makes VerifyAuthAsync return false, while PullAsync and UnregisterAsync
        // report the refusal as HttpRequestException.
        Assert.False(await new RelayHttpClient(http, id, wrong).VerifyAuthAsync());
        await Assert.ThrowsAsync<HttpRequestException>(() => new RelayHttpClient(http, id, wrong).PullAsync(0));
        await Assert.ThrowsAsync<HttpRequestException>(() => new RelayDirectoryClient(http, wrong).UnregisterAsync(id, "Európa"));

        // Only the registered proof can withdraw the registration, and afterwards a lookup returns
        // null.
        await new RelayDirectoryClient(http, Convert.ToBase64String(invite.AuthProof)).UnregisterAsync(id, "Európa");
        Assert.Null(await new RelayDirectoryClient(http, null).LookupAsync(id, "Európa"));
    }

    [Fact]
    public async Task A_withdrawn_registration_drops_its_records_and_the_sequence_counts_on()
    {
        await using var relay = await TestRelay.StartAsync();
        var first = await relay.RegisterAsync();
        using var http = relay.Client();
        var id = first.CongregationId;
        // Builds a minimal record. Only EntityId is asserted on later.
        RemoteRecord Record(string entityId) => new("Person", entityId, 1, Guid.Empty, [1, 2, 3]);
        var before = new RelayHttpClient(http, id, Convert.ToBase64String(first.AuthProof));
        await before.PushAsync([Record("old")], []);
        // Cursor just past the old record. It is reused after re-registering to show the sequence
        // does not restart.
        var cursor = (await before.PullAsync(0)).NextCursor;

        // Sharing off, then on again: new salts, so the old records could not be opened any more.
        await new RelayDirectoryClient(http, Convert.ToBase64String(first.AuthProof)).UnregisterAsync(id, first.Region);
        var second = await relay.RegisterAsync();
        var after = new RelayHttpClient(http, id, Convert.ToBase64String(second.AuthProof));
        // Unregistering dropped the old records, so a pull from zero comes back empty.
        Assert.Empty((await after.PullAsync(0)).Records);
        await after.PushAsync([Record("new")], []);
        // Pulling from the old cursor still returns the new record, so the new record's sequence
        // number is past everything issued before the withdrawal.
        var page = await after.PullAsync(cursor);
        Assert.Equal("new", Assert.Single(page.Records).EntityId);
        Assert.True(page.NextCursor > cursor);
    }

    [Fact]
    public async Task Presence_heartbeat_then_list_returns_the_blob()
    {
        await using var relay = await TestRelay.StartAsync();
        var invite = await relay.RegisterAsync();
        using var http = relay.Client();
        var client = new PresenceRelayClient(http, invite.CongregationId, Convert.ToBase64String(invite.AuthProof));
        var device = Guid.NewGuid();
        // The payload includes a byte above 127 to check that binary data round-trips unchanged.
        byte[] blob = [1, 2, 3, 250];

        await client.SendHeartbeatAsync(device, blob);
        var entry = Assert.Single(await client.ListAsync());
        Assert.Equal(device, entry.DeviceId);
        Assert.Equal(blob, entry.Payload);
        // The relay stamps the last-seen time itself. The one-minute window only requires it to be
        // recent and not in the future.
        Assert.InRange(entry.LastSeenUnixMs, DateTimeOffset.UtcNow.AddMinutes(-1).ToUnixTimeMilliseconds(), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

        // A device that missed three heartbeats (10 s apart) is no longer listed.
        await Task.Delay(TimeSpan.FromSeconds(31));
        // The 31-second wait is more than three 10-second intervals, so the first device has
        // expired and only the device that just sent a heartbeat is listed.
        var other = Guid.NewGuid();
        await client.SendHeartbeatAsync(other, blob);
        Assert.Equal(other, Assert.Single(await client.ListAsync()).DeviceId);
    }
}
