using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace Congregation.Core.Sync;

/// <summary>
/// The relay's HTTP protocol in one place: paths relative to the relay base URL, the headers
/// (<c>Authorization: Bearer &lt;base64 auth proof&gt;</c>, <c>X-Congregation-Id</c>) and the JSON
/// bodies (web casing; byte arrays as base64). The relay only ever sees ciphertext.
/// </summary>
internal static class RelayProtocol
{
    public const string CongregationHeader = "X-Congregation-Id";
    // POST {records: RemoteRecord[], tombstones: RemoteTombstone[]}
    public const string Push = "sync/push";
    // GET ?since=N → {records, tombstones, nextCursor}
    public const string Pull = "sync/pull";
    // POST, no body: 200 when the Bearer proof matches the registered invite, 401 when not
    public const string Verify = "sync/verify";
    // GET/DELETE directory/{congregationId}?region=R; POST directory with a SharingInvite
    public const string Directory = "directory";
    // POST {deviceId, payload}; GET → PresenceWireEntry[]
    public const string Presence = "presence";

    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static HttpRequestMessage Request(HttpMethod method, string path, Guid? congregationId, string? authProofBase64, object? body = null)
    {
        var request = new HttpRequestMessage(method, path);
        if (congregationId is { } id) request.Headers.Add(CongregationHeader, id.ToString());
        if (!string.IsNullOrEmpty(authProofBase64)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", authProofBase64);
        if (body is not null) request.Content = JsonContent.Create(body, body.GetType(), options: Json);
        return request;
    }

    public static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<T>(Json, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException("Üres válasz a relay-től.");
    }

    public static string DirectoryPath(Guid congregationId, string region)
        => $"{Directory}/{congregationId}?region={Uri.EscapeDataString(region)}";
}

/// <summary>Push and pull of encrypted envelopes for one congregation.</summary>
public sealed class RelayHttpClient(HttpClient http, Guid congregationId, string? authProofBase64) : IRelayClient
{
    private sealed record PushBody(IReadOnlyList<RemoteRecord> Records, IReadOnlyList<RemoteTombstone> Tombstones);

    public async Task PushAsync(IReadOnlyList<RemoteRecord> records, IReadOnlyList<RemoteTombstone> tombstones, CancellationToken cancellationToken = default)
    {
        using var request = RelayProtocol.Request(HttpMethod.Post, RelayProtocol.Push, congregationId, authProofBase64, new PushBody(records, tombstones));
        using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
    }

    public async Task<SyncPullResult> PullAsync(long sinceCursor, CancellationToken cancellationToken = default)
    {
        using var request = RelayProtocol.Request(HttpMethod.Get, $"{RelayProtocol.Pull}?since={sinceCursor}", congregationId, authProofBase64);
        using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        return await RelayProtocol.ReadAsync<SyncPullResult>(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>True when the relay accepts the auth proof for this congregation; false when it refuses it.</summary>
    public async Task<bool> VerifyAuthAsync(CancellationToken cancellationToken = default)
    {
        using var request = RelayProtocol.Request(HttpMethod.Post, RelayProtocol.Verify, congregationId, authProofBase64);
        using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) return false;
        response.EnsureSuccessStatusCode();
        return true;
    }
}

/// <summary>The relay's directory of registered congregations (their invites: salts, proof, versions).</summary>
public sealed class RelayDirectoryClient(HttpClient http, string? authProof)
{
    /// <summary>The registered invite (without its auth proof), or null when none is registered.</summary>
    public async Task<SharingInvite?> LookupAsync(Guid congregationId, string region, CancellationToken cancellationToken = default)
    {
        using var request = RelayProtocol.Request(HttpMethod.Get, RelayProtocol.DirectoryPath(congregationId, region), null, authProof);
        using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.NotFound) return null;
        return await RelayProtocol.ReadAsync<SharingInvite>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task RegisterAsync(SharingInvite invite, CancellationToken cancellationToken = default)
    {
        using var request = RelayProtocol.Request(HttpMethod.Post, RelayProtocol.Directory, invite.CongregationId, authProof, invite);
        using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>Withdraws the registration; the relay checks the auth proof. An unknown entry counts as withdrawn.</summary>
    public async Task UnregisterAsync(Guid congregationId, string region, CancellationToken cancellationToken = default)
    {
        using var request = RelayProtocol.Request(HttpMethod.Delete, RelayProtocol.DirectoryPath(congregationId, region), congregationId, authProof);
        using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode != HttpStatusCode.NotFound) response.EnsureSuccessStatusCode();
    }
}

/// <summary>Encrypted presence blobs ("who is online, on which page") per device.</summary>
public sealed class PresenceRelayClient(HttpClient http, Guid congregationId, string? authProofBase64)
{
    private sealed record Heartbeat(Guid DeviceId, byte[] Payload);

    public async Task SendHeartbeatAsync(Guid deviceId, byte[] blob, CancellationToken cancellationToken = default)
    {
        using var request = RelayProtocol.Request(HttpMethod.Post, RelayProtocol.Presence, congregationId, authProofBase64, new Heartbeat(deviceId, blob));
        using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
    }

    public async Task<IReadOnlyList<PresenceWireEntry>> ListAsync(CancellationToken cancellationToken = default)
    {
        using var request = RelayProtocol.Request(HttpMethod.Get, RelayProtocol.Presence, congregationId, authProofBase64);
        using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        return await RelayProtocol.ReadAsync<List<PresenceWireEntry>>(response, cancellationToken).ConfigureAwait(false);
    }
}
