using System.Net.Http.Json;
using System.Text.Json;
using Congregation.Core.LifeAndMinistry;
using Congregation.Core.Storage;

namespace Congregation.Core.MeetingWorkbook;

/// <summary>
/// Fetches the official meeting workbook RTF documents and imports them into the
/// meeting schedule.
/// </summary>
public sealed partial class MeetingWorkbookWebImporter
{
    /// <summary>
    /// Seven days between automatic runs; ShouldAutoRun compares elapsed time against this, so a
    /// run six days later is skipped.
    /// </summary>
    private static readonly TimeSpan AutoImportInterval = TimeSpan.FromDays(7);
    /// <summary>
    /// Preference keys are persisted, so renaming one loses the stored value and makes the next
    /// check behave as if never run.
    /// </summary>
    private const string LastAutoImportKey = "workbook.import.lastUtc";
    private const string LastAutoImportSummaryKey = "workbook.import.lastSummary";

    /// <summary>
    /// The issue value is appended last, so this string must keep ending with "issue=".
    /// </summary>
    private const string PubMediaUrl =
        "https://b.jw-cdn.org/apis/pub-media/GETPUBMEDIALINKS"
        + "?pub=mwb&langwritten=H&fileformat=RTF&output=json&issue=";

    /// <summary>
    /// Number of times each fetch is attempted before it's skipped.
    /// </summary>
    private const int MaxAttempts = 4;

    /// <summary>
    /// One client is created per importer and reused for every fetch.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly IAppPreferences _prefs;

    /// <summary>
    /// </summary>
    /// <param name="preferences">
    /// Optional. Pass the app's shared instance so the weekly auto-import cadence
    /// persists across restarts. Callers that don't care can omit it.
    /// </param>
    public MeetingWorkbookWebImporter(IAppPreferences? preferences = null)
    {
        // A 45-second timeout bounds each request, including retries counted by MaxAttempts.
        _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(45)
        };
        _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd(
            "Congregation/1.0 (+meeting-workbook-import)");
        // With no preferences passed, the shared instance is used, so state is still persisted.
        _prefs = preferences ?? AppPreferences.Shared;
        // Migrate runs after _prefs is assigned because it may read or write preferences.
        Migrate();
    }

    /// <summary>
    /// Last time the automatic import ran, or null if never. Persisted, so this
    /// survives app restarts.
    /// </summary>
    public DateTimeOffset? LastAutoImportUtc
    {
        get => _prefs.Get<DateTimeOffset?>(LastAutoImportKey);
        private set => _prefs.Set(LastAutoImportKey, value);
    }

    /// <summary>
    /// Human-readable one-liner for the most recent automatic import. Null
    /// if never run. Persisted alongside <see cref="LastAutoImportUtc"/>.
    /// </summary>
    public string? LastAutoImportSummary
    {
        get => _prefs.Get<string?>(LastAutoImportSummaryKey);
        private set => _prefs.Set(LastAutoImportSummaryKey, value);
    }

    /// <summary>
    /// True when forced, when no previous run is stored, or when at least seven days have passed; a
    /// run at exactly seven days qualifies.
    /// </summary>
    public bool ShouldAutoRun(bool ignoreForceLastUtc = false)
    {
        var lastUtc = _prefs.Get<DateTimeOffset?>(LastAutoImportKey);
        return ignoreForceLastUtc
            || lastUtc is not { } last
            || DateTimeOffset.UtcNow - last >= AutoImportInterval;
    }
}
