using System;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Congregation.Core.Entities;
using Congregation.Core.PublicTalks;

namespace Congregation.App.Storage;

/// <summary>
/// Keeps the local public-talk outline list in sync with an online listing,
/// with no server and no account. The user points each device at a link of
/// their own, so the outline list is always the one their own congregation
/// uses.
/// </summary>
public sealed class PublicTalkOutlineWebSync
{
    /// <summary>Preference key for the user-supplied source URL.</summary>
    public const string SourceUrlKey = "outline.source.url";

    private const string LastSyncKey = "outline.sync.lastUtc";
    private const string LastHashKey = "outline.sync.hash";

    /// <summary>
    /// Written into the preference at launch while it is blank; the user may point it at their
    /// own congregation's link.
    /// </summary>
    public const string DefaultSourceUrl = "https://docs.jw.org/hu/-/pub-s-34";

    /// <summary>
    /// Runs within 12 hours of the last recorded sync are skipped unless forced.
    /// </summary>
    private static readonly TimeSpan ThrottleWindow = TimeSpan.FromHours(12);

    private readonly CongregationRepositoryProvider _repositoryProvider;
    private readonly HttpClient _httpClient;
    private readonly SemaphoreSlim _syncLock = new(1, 1);

    public PublicTalkOutlineWebSync(CongregationRepositoryProvider repositoryProvider)
    {
        _repositoryProvider = repositoryProvider;
        // One client per instance with a 20-second timeout; a slow link ends as a Failed result.
        _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
    }

    public static string SourceUrl
    {
        get => Preferences.Default.Get(SourceUrlKey, string.Empty);
        // Null is stored as empty, which SyncAsync reports as NoSource.
        set => Preferences.Default.Set(SourceUrlKey, value?.Trim() ?? string.Empty);
    }

    /// <summary>When the last sync ran, if it has run before.</summary>
    public static DateTimeOffset? LastSyncUtc =>
        DateTimeOffset.TryParse(Preferences.Default.Get(LastSyncKey, string.Empty), out var value)
            ? value
            : (DateTimeOffset?)null;

    /// <summary>
    /// Downloads the listing and merges it into the local outline list.
    /// Unchanged content is detected by hash, so a daily run that finds
    /// nothing new still records its timestamp without re-writing the table.
    /// </summary>
    /// <param name="force">
    /// Bypasses the 12-hour throttle and the unchanged-content check.
    /// </param>
    public async Task<OutlineSyncResult> SyncAsync(
        bool force,
        CancellationToken cancellationToken = default)
    {
        var url = SourceUrl;
        if (string.IsNullOrWhiteSpace(url))
        {
            return new OutlineSyncResult(OutlineSyncStatus.NoSource, 0, 0, 0);
        }

        // Only Unchanged and Updated runs record a timestamp, so a failed download or empty parse
        // is not throttled and can be retried at once.
        if (!force && LastSyncUtc is { } last && DateTimeOffset.UtcNow - last < ThrottleWindow)
        {
            return new OutlineSyncResult(OutlineSyncStatus.Throttled, 0, 0, 0);
        }

        // Serialises syncs; the throttle check above runs outside the lock, so two callers can
        // both pass it and then run one after another.
        await _syncLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            string feed;
            try
            {
                feed = await _httpClient.GetStringAsync(url, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Every download error, cancellation included, becomes a Failed result instead of
                // an exception.
                return new OutlineSyncResult(OutlineSyncStatus.Failed, 0, 0, 0, $"Letöltési hiba: {ex.Message}");
            }

            var hash = ComputeHash(feed);
            var previousHash = Preferences.Default.Get(LastHashKey, string.Empty);
            // A forced run always re-parses and re-saves, even if the content is the same.
            if (!force && hash == previousHash)
            {
                Preferences.Default.Set(LastSyncKey, DateTimeOffset.UtcNow.ToString("o"));
                return new OutlineSyncResult(OutlineSyncStatus.Unchanged, 0, 0, 0);
            }

            var parsed = OutlineFeedParser.ParseFeed(feed);
            // The hash is not stored here, so the next run parses the same content again.
            if (parsed.Outlines.Count == 0)
            {
                return new OutlineSyncResult(OutlineSyncStatus.Failed, 0, 0, parsed.InvalidLines.Count,
                    "A letöltött lista nem tartalmazott értelmezhető előadást.");
            }

            var (added, updated) = await UpsertAsync(parsed, cancellationToken).ConfigureAwait(false);

            // Hash and timestamp are saved only after the upsert completes; an exception there
            // leaves both unchanged.
            Preferences.Default.Set(LastHashKey, hash);
            Preferences.Default.Set(LastSyncKey, DateTimeOffset.UtcNow.ToString("o"));

            return new OutlineSyncResult(
                OutlineSyncStatus.Updated,
                added,
                updated,
                parsed.InvalidLines.Count);
        }
        finally
        {
            _syncLock.Release();
        }
    }

    private async Task<(int Added, int Updated)> UpsertAsync(
        OutlineImportResult parsed,
        CancellationToken cancellationToken)
    {
        var repository = await _repositoryProvider.GetRepositoryAsync().ConfigureAwait(false);
        var existing = await repository.GetAllPublicTalkOutlinesAsync().ConfigureAwait(false);
        // Lookup by outline number; ToDictionary throws if two stored outlines share a number.
        var existingByNumber = existing.ToDictionary(o => o.Number);
        var now = DateTimeOffset.UtcNow;

        var added = 0;
        var updated = 0;
        foreach (var item in parsed.Outlines)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var exists = existingByNumber.TryGetValue(item.Number, out var current);
            // An active outline with the same title is left alone; an inactive or retitled one is
            // rewritten and reactivated under its existing Id.
            if (exists && current!.IsActive && current.Title == item.Title)
            {
                continue;
            }

            var outline = new PublicTalkOutline
            {
                Id = exists ? current!.Id : Guid.NewGuid(),
                Number = item.Number,
                Title = item.Title,
                IsActive = true,
                UpdatedAt = now,
                UpdatedBy = Guid.Empty,
            };

            await repository.SavePublicTalkOutlineAsync(outline).ConfigureAwait(false);
            if (exists)
            {
                updated++;
            }
            else
            {
                added++;
            }

            // A number repeated in the feed is checked against the version just saved, so a
            // second, different title counts as updated.
            existingByNumber[item.Number] = outline;
        }

        return (added, updated);
    }

    private static string ComputeHash(string content)
    {
        // Uppercase hex SHA-256 of the UTF-8 text, always 64 characters; any byte change yields a
        // new hash.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(content)));
    }
}
