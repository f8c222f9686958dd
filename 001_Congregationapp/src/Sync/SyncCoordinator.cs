using System.Net.Http.Headers;
using Congregation.App.Storage;
using Congregation.Core.Entities;
using Congregation.Core.Storage;
using Congregation.Core.Sync;
using Congregation.Crypto;
using Microsoft.Maui.Storage;

namespace Congregation.App.Sync;

/// <summary>
/// Szinkron diagnosztika a log fájlba (Asztal, ha nem érhető el: AppData),
/// hogy kiderüljön, miért nem fut a frissítés.
/// </summary>
internal static class SyncLog
{
    private static readonly object Gate = new();
    private static string? _last;

    /// <summary>
    /// Only consecutive duplicates are dropped: a message is skipped when it equals the previous
    /// one, so a repeating A, B, A pattern still writes all three lines.
    /// </summary>
    internal static void Write(string message)
    {
        // The lock guards only the comparison and update of _last, so two threads cannot both pass
        // the duplicate check for the same message.
        lock (Gate)
        {
            if (message == _last) return; // csak változásra ne spammeljen
            _last = message;
        }
        // Any I/O failure is swallowed so that diagnostics never change the outcome of the sync
        // that called it.
        try
        {
            var dir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            // The desktop path can be empty or missing on some platforms and accounts, so the app
            // data folder is the fallback.
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                dir = FileSystem.AppDataDirectory;
            File.AppendAllText(
                Path.Combine(dir, "congregation-sync.log"),
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}");
        }
        catch { /* naplózás soha nem bukhat el */ }
    }

}

/// <summary>
/// Előtérben meghívja a beállított relay-en elérhető titkosított adat lehúzását és
/// beolvasztását. Nem blokkolja az indítást: ha nincs beállítva a sharing, vagy még
/// nem érhető el a relay (pl. első indításkor a megosztási kapcsolat még nem kész),
/// csendben kihagyja — később, amikor lesz jogosultság, a következő indításon beolvad.
/// </summary>
public sealed class SyncCoordinator
{
    public const string EncryptionKeyName = "congregation-encryption-key";
    public const string RelayUrlPreferenceKey = "sync-relay-url";
    public const string SharingInvitePreferenceKey = "sync-invite";

    private readonly CongregationRepositoryProvider _repositoryProvider;
    private readonly ISecureKeyStore _keyStore;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public SyncCoordinator(
        CongregationRepositoryProvider repositoryProvider,
        ISecureKeyStore keyStore)
    {
        _repositoryProvider = repositoryProvider;
        _keyStore = keyStore;
    }

    /// <summary>Lehúzza és beolvasztja a relay adatait; true, ha a pull lefutott.</summary>
    public async Task<bool> PullIfConfiguredAsync(CancellationToken cancellationToken = default)
    {
        var merged = await RunIfConfiguredAsync(
            (engine, ct) => engine.PullAsync(ct), cancellationToken).ConfigureAwait(false);
        // A non-null zero means the pull ran but merged nothing. Only a positive count notifies
        // the UI.
        if (merged is > 0) RaisePulled();
        return merged != null;
    }

    /// <summary>Akkor és csak akkor true, ha a feltöltés tényleg lefutott.</summary>
    public async Task<bool> PushIfConfiguredAsync(CancellationToken cancellationToken = default)
    {
        // Push yields no merge count, so it returns 0. A non-null result still marks the run as
        // completed, and Pulled is never raised.
        var pushed = await RunIfConfiguredAsync(async (engine, ct) =>
        {
            await engine.PushAsync(ct).ConfigureAwait(false);
            return 0;
        }, cancellationToken).ConfigureAwait(false);
        return pushed != null;
    }

    /// <summary>Pull + push egy menetben.</summary>
    public async Task<bool> SyncIfConfiguredAsync(CancellationToken cancellationToken = default)
    {
        // The engine's result is treated like a merge count: a positive value refreshes the UI.
        var backlog = await RunIfConfiguredAsync(
            (engine, ct) => engine.SyncAsync(ct), cancellationToken).ConfigureAwait(false);
        if (backlog is > 0) RaisePulled();
        return backlog != null;
    }

    /// <summary>
    /// Beolvasztás után szól a UI-nak (kezdőlap stb. azonnal frissüljön).
    /// </summary>
    public event Action? Pulled;

    private void RaisePulled()
    {
        // Subscriber exceptions are swallowed so a failing UI handler cannot turn a finished sync
        // into an error.
        try { Pulled?.Invoke(); } catch { /* UI feliratkozó hibája ne bontsa a szinkront */ }
    }

    /// <summary>Miért nem futott legutóbb a szinkron (kulcs/URL/hálózat).</summary>
    public string? LastSkipReason { get; private set; }

    /// <summary>
    /// WaitAsync(0) does not queue. A call made while another sync is running returns null at once,
    /// exactly as if sharing were off, so callers cannot tell an overlap from a skip.
    /// </summary>
    private async Task<int?> RunIfConfiguredAsync(Func<SyncEngine, CancellationToken, Task<int>> action, CancellationToken cancellationToken)
    {
        // The cancellation token is observed even with a zero timeout, so an already-cancelled
        // token throws here instead of returning null.
        if (!await _gate.WaitAsync(0, cancellationToken).ConfigureAwait(false))
        {
            return null;
        }

        try
        {
            return await RunCoreAsync(action, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<int?> RunCoreAsync(Func<SyncEngine, CancellationToken, Task<int>> action, CancellationToken cancellationToken)
    {
        var repository = await _repositoryProvider.GetRepositoryAsync().ConfigureAwait(false);
        // Sharing configuration is read only from the SQLite repository. Any other repository type
        // skips without setting LastSkipReason.
        if (repository is not SqliteCongregationRepository sqliteRepo)
        {
            return null;
        }

        var config = await sqliteRepo.GetSharingConfigAsync(cancellationToken).ConfigureAwait(false);
        // A missing or disabled sharing config is a normal state. It is not recorded as a skip
        // reason, so LastSkipReason keeps whatever it held before.
        if (config is null || !config.SharingEnabled)
        {
            return null;
        }

        // The sync encryption key is stored under a different name from the local database key, so
        // losing one does not affect the other.
        var encryptionKey = await _keyStore.RetrieveAsync(
            SyncCoordinator.EncryptionKeyName).ConfigureAwait(false);
        if (encryptionKey is null)
        {
            SetSkip("Hiányzik a titkosító kulcs (Windows jelszótároló). Add meg újra a megosztási jelszót a Megosztás lapon — ne kapcsold ki a megosztást.");
            return null;
        }

        var relayUrlString = Preferences.Get(
            SyncCoordinator.RelayUrlPreferenceKey, string.Empty);
        // An empty preference value fails TryCreate, so "never set" and "malformed" both land on
        // the same message.
        if (!Uri.TryCreate(relayUrlString, UriKind.Absolute, out var relayUri))
        {
            SetSkip("Nincs beállítva a relay URL.");
            return null;
        }

        using var http = RelayHttp.Create(relayUri);
        try
        {
            // Registration runs before the relay client is built, so a congregation missing from
            // the relay directory is added before the first pull or push. Its failures are
            // swallowed inside.
            await EnsureRegisteredAsync(http, cancellationToken).ConfigureAwait(false);

            var relayClient = new RelayHttpClient(
                http,
                config.CongregationId,
                LoadAuthProofBase64());

            var engine = new SyncEngine(
                sqliteRepo,
                relayClient,
                new AesGcmCipher(),
                new SyncEnvelopeCodecV1(),
                encryptionKey,
                SyncEntityRegistry.Default());

            var merged = await action(engine, cancellationToken).ConfigureAwait(false);
            // Only a completed action clears the reason, so the UI shows the last failure until a
            // run succeeds.
            LastSkipReason = null; // sikeres szinkron
            return merged;
        }
        catch (Exception ex)
        {
            SetSkip("Szinkron hiba: " + ex.Message);
            return null;
        }
    }

    private void SetSkip(string reason)
    {
        LastSkipReason = reason;
        SyncLog.Write(reason);
    }

    /// <summary>A megadott HttpClient-re ráteszi a relay Bearer hitelesítését, ha van meghívó.</summary>
    public static void ApplyRelayAuth(HttpClient http)
    {
        // Without an invite or proof, the existing Authorization header is left as it was rather
        // than cleared.
        var proof = LoadAuthProofBase64();
        if (!string.IsNullOrEmpty(proof))
        {
            http.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", proof);
        }
    }

    /// <summary>A meghívóban tárolt hitelesítési kód Base64 alakban.</summary>
    public static string? RelayAuthProofBase64() => LoadAuthProofBase64();

    private static string? LoadAuthProofBase64()
    {
        var inviteJson = Preferences.Get(SharingInvitePreferenceKey, string.Empty);
        if (string.IsNullOrEmpty(inviteJson))
        {
            return null;
        }

        try
        {
            var invite = System.Text.Json.JsonSerializer.Deserialize<SharingInvite>(inviteJson);
            // An empty proof array counts as no proof, so a Bearer header is never sent with an
            // empty token.
            return invite?.AuthProof is { Length: > 0 } proof
                ? Convert.ToBase64String(proof)
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Ha a gyülekezet nem található a relay katalógusában, a meghívó alapján regisztrálja.</summary>
    private static async Task EnsureRegisteredAsync(HttpClient http, CancellationToken cancellationToken)
    {
        var inviteJson = Preferences.Get(SharingInvitePreferenceKey, string.Empty);
        if (string.IsNullOrEmpty(inviteJson)) return;

        try
        {
            var invite = System.Text.Json.JsonSerializer.Deserialize<SharingInvite>(inviteJson);
            if (invite is null) return;

            var proof = invite.AuthProof is { Length: > 0 } p
                ? Convert.ToBase64String(p)
                : null;
            var directory = new RelayDirectoryClient(http, proof);
            var found = await directory.LookupAsync(
                invite.CongregationId, invite.Region, cancellationToken).ConfigureAwait(false);
            // Registration happens only when the lookup finds nothing. Lookup errors go to the
            // catch and skip registration for this run.
            if (found is null)
            {
                await directory.RegisterAsync(invite, cancellationToken).ConfigureAwait(false);
            }
        }
        catch
        {
            // A következő indításkor újrapróbálja; ne aknázza alá a szinkront.
        }
    }
}
