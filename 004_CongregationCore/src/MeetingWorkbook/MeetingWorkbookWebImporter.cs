using System.Net;
using System.Text;
using System.Text.Json;
using Congregation.Core.Entities;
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
    /// Preference holding the listing URL (ending in "issue="); a run here points it at a local
    /// stand-in. Empty or missing means <see cref="PubMediaUrl"/>.
    /// </summary>
    public const string BaseUrlKey = "workbook.import.baseUrl";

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
        private set => _prefs.Set(LastAutoImportSummaryKey, value ?? "");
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

    /// <summary>True when no run is stored or at least seven days have passed by <paramref name="nowUtc"/>.</summary>
    public bool IsAutoImportDue(DateTimeOffset nowUtc) =>
        LastAutoImportUtc is not { } last || nowUtc - last >= AutoImportInterval;

    private string BaseUrl => _prefs.Get(BaseUrlKey, "") is { Length: > 0 } url ? url : PubMediaUrl;

    /// <summary>Stores the listing URL setting with its default, so it can be seen and changed.</summary>
    public void Migrate()
    {
        if (string.IsNullOrWhiteSpace(_prefs.Get(BaseUrlKey, ""))) _prefs.Set(BaseUrlKey, PubMediaUrl);
    }

    /// <summary>
    /// Imports when due (or forced) and records the time and the result's message; null when not due.
    /// </summary>
    public async Task<WorkbookImportResult?> AutoImportIfDueAsync(ICongregationRepository repo, DateOnly today, bool force = false, CancellationToken ct = default)
    {
        if (!ShouldAutoRun(force)) return null;
        var result = await ImportAllAvailableAsync(repo, today, ct).ConfigureAwait(false);
        LastAutoImportUtc = DateTimeOffset.UtcNow;
        LastAutoImportSummary = result.Message;
        return result;
    }

    /// <summary>
    /// Downloads today's workbook issue and the following ones until an issue has no files, and
    /// saves their weeks from this week on. Existing assignees stay on their parts (matched by
    /// section and number, or section and title); a week is skipped (guarded) when one of its
    /// assigned parts has no counterpart in the workbook, as saving would drop that assignment.
    /// </summary>
    public async Task<WorkbookImportResult> ImportAllAvailableAsync(ICongregationRepository repo, DateOnly today, CancellationToken ct = default)
    {
        var weeks = new List<WorkbookWeek>();
        // Workbook issues are bimonthly and named by their odd first month: 202601, 202603, …
        var issue = new DateOnly(today.Year, today.Month - (today.Month - 1) % 2, 1);
        for (var n = 0; n < 4; n++, issue = issue.AddMonths(2))
        {
            List<WeekFile>? files;
            try
            {
                files = await ListIssueAsync($"{issue:yyyyMM}", ct).ConfigureAwait(false);
                if (files is null or { Count: 0 }) break;
                foreach (var f in files)
                {
                    var rtf = await FetchAsync(f.Url, ct).ConfigureAwait(false);
                    if (rtf is null) continue;
                    weeks.AddRange(MeetingWorkbookParser.Parse(RtfText.ToPlainText(Encoding.Latin1.GetString(rtf)), issue.Year, issue.Month));
                }
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
            {
                if (n == 0) return new WorkbookImportResult(false, 0, 0, "A munkafüzet letöltése nem sikerült: " + ex.Message);
                break;
            }
        }

        var monday = WeekPublishState.MondayOf(today);
        int savedWeeks = 0, savedParts = 0;
        var skipped = new List<string>();
        foreach (var w in weeks.Where(w => w.StartDate is { } d && d >= monday).GroupBy(w => w.StartDate!.Value).Select(g => g.Last()))
        {
            var weekStart = w.StartDate!.Value;
            var existing = await repo.FindLifeAndMinistryMeetingAsync(weekStart, ct).ConfigureAwait(false);
            var old = existing?.Parts ?? [];
            var parts = new List<LifeAndMinistryPart>();
            foreach (var p in w.Parts)
            {
                var match = old.FirstOrDefault(o => o.Section == p.Section
                    && (p.Number is { } num ? o.Number == num : o.Number is null && string.Equals(o.Title, p.Title, StringComparison.OrdinalIgnoreCase)));
                var part = match ?? new LifeAndMinistryPart { Id = Guid.NewGuid(), WeekStart = weekStart };
                part.Ordinal = parts.Count;
                part.Section = p.Section;
                part.Number = p.Number;
                part.Title = p.Title;
                part.Minutes = p.Minutes;
                parts.Add(part);
            }
            if (old.Any(o => (o.AssigneeId ?? o.AssistantId) is not null && !parts.Contains(o)))
            {
                skipped.Add(w.WeekLabel ?? weekStart.ToString("yyyy-MM-dd"));
                continue;
            }
            var meeting = existing ?? new LifeAndMinistryMeeting { WeekStart = weekStart, UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = Guid.Empty };
            meeting.WeekLabel = w.WeekLabel ?? meeting.WeekLabel;
            meeting.BibleReading = w.BibleReading ?? meeting.BibleReading;
            meeting.OpeningSong = w.OpeningSong ?? meeting.OpeningSong;
            meeting.MiddleSong = w.MiddleSong ?? meeting.MiddleSong;
            meeting.ClosingSong = w.ClosingSong ?? meeting.ClosingSong;
            meeting.Parts = parts;
            meeting.UpdatedAt = DateTimeOffset.UtcNow;
            await repo.SaveLifeAndMinistryMeetingAsync(meeting, ct).ConfigureAwait(false);
            savedWeeks++;
            savedParts += parts.Count;
        }

        var message = savedWeeks == 0 && skipped.Count == 0
            ? "Nem találtam importálható munkafüzet-hetet."
            : $"{savedWeeks} hét, {savedParts} programrész importálva"
              + (skipped.Count > 0 ? $"; {skipped.Count} hét kihagyva (beosztott részek): {string.Join(", ", skipped)}" : "") + ".";
        return new WorkbookImportResult(true, savedWeeks, savedParts, message) { SkippedWeeks = skipped };
    }

    /// <summary>
    /// The RTF files of one issue from the listing JSON: every object with a "url" ending in .rtf
    /// (its "title", or that of the object holding it, is the title). Null when the issue is not
    /// published (404).
    /// </summary>
    private async Task<List<WeekFile>?> ListIssueAsync(string issue, CancellationToken ct)
    {
        var json = await FetchAsync(BaseUrl + issue, ct).ConfigureAwait(false);
        if (json is null) return null;
        using var doc = JsonDocument.Parse(json);
        var files = new List<WeekFile>();
        void Walk(JsonElement e, string? title)
        {
            if (e.ValueKind == JsonValueKind.Array)
                foreach (var x in e.EnumerateArray()) Walk(x, title);
            if (e.ValueKind != JsonValueKind.Object) return;
            if (e.TryGetProperty("title", out var t) && t.ValueKind == JsonValueKind.String) title = t.GetString();
            if (e.TryGetProperty("url", out var u) && u.GetString() is { } url
                && url.EndsWith(".rtf", StringComparison.OrdinalIgnoreCase) && files.All(f => f.Url != url))
                files.Add(new WeekFile(url, title ?? ""));
            foreach (var p in e.EnumerateObject()) Walk(p.Value, title);
        }
        Walk(doc.RootElement, null);
        return files;
    }

    /// <summary>The body, or null on 404; other failures are retried up to MaxAttempts times.</summary>
    private async Task<byte[]?> FetchAsync(string url, CancellationToken ct)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                using var resp = await _httpClient.GetAsync(url, ct).ConfigureAwait(false);
                if (resp.StatusCode == HttpStatusCode.NotFound) return null;
                resp.EnsureSuccessStatusCode();
                return await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (attempt < MaxAttempts && !ct.IsCancellationRequested
                                       && ex is HttpRequestException or TaskCanceledException)
            {
                await Task.Delay(200 * attempt, ct).ConfigureAwait(false);
            }
        }
    }
}
