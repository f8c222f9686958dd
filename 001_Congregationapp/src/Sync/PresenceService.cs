using System.Text;
using System.Text.Json;
using Congregation.App.Onboarding;
using Congregation.App.Storage;
using Congregation.Core.Storage;
using Congregation.Core.Sync;
using Congregation.Crypto;

namespace Congregation.App.Sync;

/// <summary>
/// Presence: a background loop that, while sharing is on, posts this device's
/// display name + current page to the relay (encrypted, shared-key AEAD – the relay can't read
/// it) and reads the others in. Best-effort, never throws into the UI.
/// </summary>
public sealed class PresenceService
{
    /// <summary>Presence payload: who &amp; where this device is.</summary>
    private sealed record PresencePayload(string Name, string Page, bool Editing = false);

    private readonly CongregationRepositoryProvider _repositoryProvider;
    private readonly ISecureKeyStore _keyStore;
    private readonly IAeadCipher _cipher = new AesGcmCipher();
    private readonly ISyncEnvelopeCodec _codec = new SyncEnvelopeCodecV1();
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(10);
    private volatile string _currentPage = string.Empty;
    private volatile bool _editing;
    private bool _started;

    public IReadOnlyList<PresentPerson> Others { get; private set; } = Array.Empty<PresentPerson>();
    public event Action? Changed;

    public PresenceService(CongregationRepositoryProvider repositoryProvider, ISecureKeyStore keyStore)
    {
        _repositoryProvider = repositoryProvider;
        _keyStore = keyStore;
    }

    public void SetCurrentPage(string pageLabel) => _currentPage = pageLabel ?? string.Empty;

    /// <summary>Mark whether this device has an edit open, so others see "X is editing".</summary>
    public void SetEditing(bool editing) => _editing = editing;

    public void Start()
    {
        // Later calls return without starting a second loop; the loop itself never ends.
        if (_started) return;
        _started = true;
        _ = Task.Run(LoopAsync);
    }

    private async Task LoopAsync()
    {
        while (true)
        {
            // A failing tick is swallowed so the loop keeps running; the next attempt comes after
            // the delay, so ticks are the tick's own duration plus ten seconds apart.
            try { await TickAsync().ConfigureAwait(false); }
            catch { /* best-effort */ }
            await Task.Delay(Interval).ConfigureAwait(false);
        }
    }

    private async Task TickAsync()
    {
        if (await _repositoryProvider.GetRepositoryAsync().ConfigureAwait(false) is not SqliteCongregationRepository repo) return;
        var config = await repo.GetSharingConfigAsync().ConfigureAwait(false);
        var key = await _keyStore.RetrieveAsync("congregation-encryption-key").ConfigureAwait(false);
        var url = Microsoft.Maui.Storage.Preferences.Get("sync-relay-url", string.Empty);
        // Sharing off, no key or no absolute relay URL skips the tick, and the list is cleared so
        // people don't linger after sharing stops.
        if (config == null || !config.SharingEnabled || key == null || !Uri.TryCreate(url, UriKind.Absolute, out var baseUri))
        {
            // Changed fires only when the list actually empties, not on every idle tick.
            if (Others.Count > 0) { Others = Array.Empty<PresentPerson>(); Changed?.Invoke(); }
            return;
        }

        Guid deviceId = OnboardingState.EnsureLocalUser();
        string name = string.IsNullOrWhiteSpace(OnboardingState.FirstName) ? "Valaki" : OnboardingState.FirstName;
        // The relay URL is read each tick, so a changed URL applies on the next tick.
        using var http = RelayHttp.Create(baseUri);
        var client = new PresenceRelayClient(http, config.CongregationId, SyncCoordinator.RelayAuthProofBase64());

        byte[] ownBlob = Encrypt(key, deviceId, new PresencePayload(name, _currentPage, _editing));
        await client.SendHeartbeatAsync(deviceId, ownBlob).ConfigureAwait(false);

        var entries = await client.ListAsync().ConfigureAwait(false);
        var result = new List<PresentPerson>();
        foreach (var entry in entries)
        {
            // The relay returns this device's own heartbeat too; skipping it keeps this device out
            // of its own list.
            if (entry.DeviceId == deviceId) continue;
            // Blobs that fail to decode, decrypt or parse are dropped.
            var p = TryDecrypt(key, entry.DeviceId, entry.Payload);
            if (p != null)
                result.Add(new PresentPerson(entry.DeviceId, p.Name, p.Page, p.Editing, entry.LastSeenUnixMs));
        }
        // A new list replaces the old one, so anyone holding the previous list never sees it
        // change.
        Others = result;
        Changed?.Invoke();
    }

    // AAD-bound, per-device (presence|GUID) – so a relay swapping a blob onto another device's
    // slot fails to decrypt (and so doesn't show that device's name/page).
    private byte[] Encrypt(byte[] key, Guid deviceId, PresencePayload payload)
    {
        var plain = JsonSerializer.SerializeToUtf8Bytes(payload);
        var envelope = _cipher.Encrypt(key, plain, Aad(deviceId));
        return _codec.Encode(envelope);
    }

    private PresencePayload? TryDecrypt(byte[] key, Guid deviceId, byte[] blob)
    {
        try
        {
            var envelope = _codec.Decode(blob);
            return JsonSerializer.Deserialize<PresencePayload>(_cipher.Decrypt(key, envelope, Aad(deviceId)));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Encrypt and TryDecrypt must build this identically, including the GUID's default text
    /// format, or every decryption fails.
    /// </summary>
    private static byte[] Aad(Guid deviceId) => Encoding.UTF8.GetBytes("presence|" + deviceId.ToString());
}
