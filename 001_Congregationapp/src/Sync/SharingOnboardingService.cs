using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Congregation.App.Storage;
using Congregation.Core.Sync;
using Congregation.Core.Entities;
using Congregation.Core.Storage;
using Congregation.Crypto;
using Microsoft.Maui.Storage;

namespace Congregation.App.Sync;

/// <summary>No congregation with this code exists in the given region.</summary>
public sealed class UnknownCongregationException : Exception
{
    public UnknownCongregationException()
        : base("Nincs ilyen gyülekezeti azonosító ezen a régión. Ellenőrizd az azonosítót és a régiót.") { }
}

/// <summary>Wrong password for an existing congregation (server rejected AuthProof).</summary>
public sealed class SharingPasswordException : Exception
{
    public SharingPasswordException()
        : base("Hibás megosztási jelszó.") { }
}

/// <summary>
/// Enables, disables, and reports on cloud sharing: congregation code → relay
/// lookup → derive ⇒ store.
/// </summary>
public sealed class SharingOnboardingService
{
    private const int SaltSizeBytes = 16;
    private const int CurrentKeyDerivationParametersVersion = 1;

    /// <summary>Preference holding the typed-only friendly form of the congregation code.</summary>
    private const string CodePreferenceKey = "sync-congregation-code";

    private readonly CongregationRepositoryProvider _repositoryProvider;
    private readonly ISecureKeyStore _keyStore;
    private readonly IKeyDerivation _keyDerivation;

    public SharingOnboardingService(
        CongregationRepositoryProvider repositoryProvider,
        ISecureKeyStore keyStore,
        IKeyDerivation keyDerivation)
    {
        _repositoryProvider = repositoryProvider;
        _keyStore = keyStore;
        _keyDerivation = keyDerivation;
    }

    /// <summary>Friendly sharing state for the cloud-sync card.</summary>
    public async Task<SharingStatusInfo> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        SqliteCongregationRepository repo = await RepoAsync().ConfigureAwait(false);
        CongregationSharingConfig? config = await repo.GetSharingConfigAsync(cancellationToken).ConfigureAwait(false);
        string relayUrl = Preferences.Get("sync-relay-url", string.Empty);
        string friendlyCode = Preferences.Get(CodePreferenceKey, string.Empty);

        return config is { SharingEnabled: true }
            ? new SharingStatusInfo(true, config.Region, relayUrl, friendlyCode)
            : new SharingStatusInfo(false, config?.Region ?? string.Empty, relayUrl, null);
    }

    /// <summary>True when an encryption key is stored — i.e. the device has a congregation.</summary>
    public async Task<bool> HasEncryptionKeyAsync()
    {
        byte[]? key = await _keyStore.RetrieveAsync("congregation-encryption-key").ConfigureAwait(false);
        return key is { Length: > 0 };
    }

    /// <summary>The congregation code from the local profile, or null if unknown.</summary>
    public async Task<string?> GetLocalCongregationCodeAsync(CancellationToken cancellationToken = default)
    {
        var repo = await _repositoryProvider.GetRepositoryAsync().ConfigureAwait(false);
        var profile = await repo.GetCongregationProfileAsync(cancellationToken).ConfigureAwait(false);
        return profile?.Code;
    }

    /// <summary>
    /// Enable cloud sharing for a congregation: joins an existing registration or
    /// creates a new one, then stores the derived encryption key on this device.
    /// </summary>
    /// <param name="password">
    /// The shared password. Its chars are copied into a buffer that is zeroized in
    /// <c>finally</c>.
    /// </param>
    /// <param name="createIfMissing">
    /// True for the explicit "Create" action — registers a brand-new invite on a 404.
    /// False for the "Join" action — throws <see cref="UnknownCongregationException"/>
    /// on a 404.
    /// </param>
    public async Task EnableAsync(string code, string region, string relayUrl, string password,
        bool createIfMissing = true, CancellationToken cancellationToken = default)
    {
        // The congregation id is computed from code and region, so the same pair on any device
        // finds the same relay entry.
        Guid congregationId = SharingCodes.CongregationId(code, region);

        // Copied to a char array so the password can be wiped in the finally block; the string
        // passed in cannot be cleared.
        char[] passwordBuffer = password.ToCharArray();
        SharingInvite invite;
        byte[] encryptionKey;
        try
        {
            using HttpClient http = RelayHttp.Create(new Uri(relayUrl));
            var directory = new RelayDirectoryClient(http, authProof: null);
            // A null result means no registration exists, which decides between join, create or
            // UnknownCongregationException.
            SharingInvite? existing = await directory.LookupAsync(congregationId, region, cancellationToken).ConfigureAwait(false);

            SharingSecrets secrets;
            if (existing is not null)
            {
                // Joining must reuse the salts already on the relay, otherwise this device would
                // derive a different key and proof than the creator.
                secrets = _keyDerivation.DeriveSharingSecrets(
                    passwordBuffer.AsSpan(), existing.EncryptionSalt, existing.AuthSalt,
                    Argon2idParameters.MobileCompatibleDefault);
                var proof = new RelayHttpClient(http, congregationId, Convert.ToBase64String(secrets.AuthProof));
                // The relay checks the proof against the registration; false means a wrong
                // password, and nothing is stored locally in that case.
                bool authenticated = await proof.VerifyAuthAsync(cancellationToken).ConfigureAwait(false);
                if (!authenticated)
                {
                    throw new SharingPasswordException();
                }

                // Copies the relay's invite but keeps this device's proof, so it can be saved and
                // later sent with unregister.
                invite = existing with { AuthProof = secrets.AuthProof };
            }
            else if (createIfMissing)
            {
                // Fresh random salts only for a new congregation; joiners read them from the
                // relay.
                byte[] encryptionSalt = RandomNumberGenerator.GetBytes(SaltSizeBytes);
                byte[] authSalt = RandomNumberGenerator.GetBytes(SaltSizeBytes);
                secrets = _keyDerivation.DeriveSharingSecrets(
                    passwordBuffer.AsSpan(), encryptionSalt, authSalt,
                    Argon2idParameters.MobileCompatibleDefault);
                // The final argument is the sync envelope format version, stored in the config by
                // ConfigFrom.
                invite = new SharingInvite(
                    congregationId,
                    region,
                    encryptionSalt,
                    authSalt,
                    secrets.AuthProof,
                    CurrentKeyDerivationParametersVersion,
                    1);
                // Registration happens before anything is stored locally, so a failed register
                // leaves the device unchanged.
                await directory.RegisterAsync(invite, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                throw new UnknownCongregationException();
            }

            encryptionKey = secrets.EncryptionKey;
        }
        finally
        {
            // Runs on every path, including the password and unknown-code exceptions.
            Array.Clear(passwordBuffer);
        }

        // Local state is written only after the relay step succeeded; the key store is written
        // first, then the database, then preferences.
        await StoreLocalAsync(ConfigFrom(invite), code, relayUrl, encryptionKey, cancellationToken)
            .ConfigureAwait(false);

        // Keep the full invite so its auth proof is available when unregistering.
        Preferences.Set("sync-invite", JsonSerializer.Serialize(invite));
    }

    /// <summary>
    /// Turn sharing off: try to withdraw the relay registration, clear the
    /// encryption key, and remove every relay preference.
    /// </summary>
    public async Task DisableAsync(CancellationToken cancellationToken = default)
    {
        // With no saved config, the relay is not contacted, but the key and preferences are still
        // cleared below.
        SqliteCongregationRepository repo = await RepoAsync().ConfigureAwait(false);
        CongregationSharingConfig? config = await repo.GetSharingConfigAsync(cancellationToken).ConfigureAwait(false);

        if (config is not null)
        {
            // If the relay URL preference is missing or not absolute, the relay is skipped and
            // only local state is reset.
            if (Uri.TryCreate(Preferences.Get("sync-relay-url", string.Empty), UriKind.Absolute, out Uri? relayUri))
            {
                try
                {
                    using HttpClient http = RelayHttp.Create(relayUri);
                    // Unregister is auth-gated: send the auth proof from the stored
                    // "sync-invite" preference, or none if it is absent.
                    string inviteJson = Preferences.Get("sync-invite", string.Empty);
                    string? authProof = null;
                    if (!string.IsNullOrEmpty(inviteJson))
                    {
                        // Deserialization errors are swallowed by the catch below, like network
                        // errors.
                        SharingInvite? inviteForAuth = JsonSerializer.Deserialize<SharingInvite>(inviteJson);
                        if (inviteForAuth?.AuthProof is { Length: > 0 } proofBytes)
                        {
                            authProof = Convert.ToBase64String(proofBytes);
                        }
                    }

                    var relay = new RelayDirectoryClient(http, authProof);
                    // Uses the id and region from the saved config, not a recomputed code, so it
                    // targets the entry this device joined or created.
                    await relay.UnregisterAsync(config.CongregationId, config.Region, cancellationToken)
                        .ConfigureAwait(false);
                }
                catch
                {
                    // Best-effort: a stale relay entry is harmless; never block disabling locally.
                }
            }

            // The config row is kept with SharingEnabled false rather than deleted; GetStatusAsync
            // then still reports its region.
            config.SharingEnabled = false;
            await repo.SaveSharingConfigAsync(config, cancellationToken).ConfigureAwait(false);
        }

        // Removal runs whether or not a config existed, so a partly enabled device ends fully off.
        await _keyStore.RemoveAsync("congregation-encryption-key").ConfigureAwait(false);
        Preferences.Remove("sync-relay-url");
        Preferences.Remove("sync-invite");
        Preferences.Remove(CodePreferenceKey);
    }

    /// <summary>
    /// Copies the salts and format versions so the local config matches the relay registration.
    /// </summary>
    private static CongregationSharingConfig ConfigFrom(SharingInvite invite) => new()
    {
        CongregationId = invite.CongregationId,
        Region = invite.Region,
        SharingEnabled = true,
        EncryptionSalt = invite.EncryptionSalt,
        AuthSalt = invite.AuthSalt,
        KeyDerivationParametersVersion = invite.KeyDerivationParametersVersion,
        SyncEnvelopeFormatVersion = invite.SyncEnvelopeFormatVersion,
    };

    /// <summary>
    /// Key before config: a device with an enabled config always has a stored key.
    /// </summary>
    private async Task StoreLocalAsync(CongregationSharingConfig config, string code, string relayUrl,
        byte[] encryptionKey, CancellationToken cancellationToken)
    {
        await _keyStore.StoreAsync("congregation-encryption-key", encryptionKey).ConfigureAwait(false);
        SqliteCongregationRepository repo = await RepoAsync().ConfigureAwait(false);
        await repo.SaveSharingConfigAsync(config, cancellationToken).ConfigureAwait(false);
        Preferences.Set("sync-relay-url", relayUrl);
        Preferences.Set(CodePreferenceKey, code);
    }

    private async Task<SqliteCongregationRepository> RepoAsync()
        => (SqliteCongregationRepository)await _repositoryProvider.GetRepositoryAsync().ConfigureAwait(false);

}
