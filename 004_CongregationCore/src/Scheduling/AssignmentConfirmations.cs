/*
 * Manages each assigned person's confirmation request as a notification row, and mirrors their
 * states in an in-memory cache keyed by key and recipient. Key builders produce pipe-separated
 * keys. SetAssignmentAsync rewrites the repository rows for one key, and NoteAssigned applies the
 * same change to an already loaded cache. The module and field-occurrence methods, driven by week
 * publishing, only flip unanswered rows between active and held; an answered request is never
 * changed by them.
 */
using System.Globalization;
using Congregation.Core.Entities;
using Congregation.Core.Storage;

namespace Congregation.Core.Scheduling;

/// <summary>
/// Confirmation requests of assigned people: one <see cref="Notification"/> of kind Assignment per
/// key and person, Link = the key ("assign|Domain|date|…"). A request is active (the person is
/// asked) while RequiresResponse is set; a held one (week not yet published) has it cleared.
/// </summary>
public sealed class AssignmentConfirmations
{
    /// <summary>
    /// Every key starts with this, and the repository is queried with it as a prefix to find all
    /// requests.
    /// </summary>
    const string Prefix = "assign|";
    /// <summary>
    /// These are the two answer choices, offered only while a request is active.
    /// </summary>
    const string Options = "Elvállalom|Nem vállalom";

    /// <summary>
    /// A key-and-person pair missing here reads as NotNotified.
    /// </summary>
    readonly Dictionary<(string Key, Guid Person), ConfirmState> _states = new();

    /// <summary>A fresh, empty cache (callers note assignments into it).</summary>
    public static AssignmentConfirmations Empty => new();

    static string D(DateOnly d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Time 9:30 and role "Conductor" give "assign|Field|yyyy-MM-dd|09:30|Conductor". The invariant
    /// format keeps keys equal whatever the culture.
    /// </summary>
    public static string KeyField(DateOnly date, TimeOnly time, string role) =>
        $"{Prefix}Field|{D(date)}|{time.ToString("HH:mm", CultureInfo.InvariantCulture)}|{role}";
    public static string KeyWeekend(DateOnly date, string role) => $"{Prefix}Weekend|{D(date)}|{role}";
    public static string KeyEletunkRole(DateOnly weekStart, string role) => $"{Prefix}Eletunk|{D(weekStart)}|{role}";
    /// <summary>
    /// A part's assistant gets its own key, ending in "|Assistant", so the assignee and assistant
    /// confirm separately.
    /// </summary>
    public static string KeyEletunkPart(DateOnly weekStart, Guid partId, bool assistant) =>
        $"{Prefix}Eletunk|{D(weekStart)}|{partId}" + (assistant ? "|Assistant" : "");
    public static string KeyHelyiSzukseglet(DateOnly weekStart, Guid partId) => $"{Prefix}HelyiSzukseglet|{D(weekStart)}|{partId}";
    public static string KeyTask(DateOnly date, Guid dutyTypeId, int position) => $"{Prefix}Task|{D(date)}|{dutyTypeId}|{position}";

    /// <summary>
    /// keyPrefix narrows the query, for instance to one key; without it, every request is loaded.
    /// Held requests load as NotNotified.
    /// </summary>
    public static async Task<AssignmentConfirmations> LoadAsync(ICongregationRepository repo, string? keyPrefix = null)
    {
        AssignmentConfirmations c = new();
        foreach (Notification n in await repo.GetAssignmentNotificationsAsync(keyPrefix ?? Prefix).ConfigureAwait(false))
        {
            if (IsAsk(n))
            {
                // If two rows share a key and person, the last one read wins.
                c._states[(n.Link, n.RecipientPersonId)] = StateOf(n);
            }
        }
        return c;
    }

    public ConfirmState Status(string key, Guid personId) =>
        _states.TryGetValue((key, personId), out ConfirmState s) ? s : ConfirmState.NotNotified;

    /// <summary>Mirrors <see cref="SetAssignmentAsync"/> in this cache (Guid.Empty = nobody).</summary>
    public void NoteAssigned(string? key, Guid personId, bool active)
    {
        if (key is null)
        {
            return;
        }
        // Other people's states for the key are removed, since a key has one assignee. The keys
        // are copied to a list first because the dictionary cannot change while it is enumerated.
        foreach ((string, Guid) k in _states.Keys.Where(k => k.Key == key && k.Person != personId).ToList())
        {
            _states.Remove(k);
        }
        // Guid.Empty only clears the key. An Accepted or Declined state is kept; otherwise the
        // state becomes Pending or NotNotified according to active.
        if (personId != Guid.Empty && Status(key, personId) is not (ConfirmState.Accepted or ConfirmState.Declined))
        {
            _states[(key, personId)] = active ? ConfirmState.Pending : ConfirmState.NotNotified;
        }
    }

    public static (string Icon, string Label) Marker(ConfirmState state) => state switch
    {
        ConfirmState.Pending => ("⏳", "Visszajelzésre vár"),
        ConfirmState.Accepted => ("✓", "Elvállalta"),
        ConfirmState.Declined => ("✗", "Nem vállalta"),
        _ => ("○", "Nincs kiküldve"),
    };

    /// <summary>
    /// Points the request of <paramref name="key"/> at <paramref name="personId"/> (Guid.Empty = nobody):
    /// other people's requests for the key are cancelled; the person's request is created (only while the
    /// congregation requires confirmations) or updated, active or held; an answer already given stays.
    /// </summary>
    public static async Task SetAssignmentAsync(ICongregationRepository repo, string? key, Guid personId,
        string? label, DateOnly date, Guid by, bool active)
    {
        if (key is null)
        {
            return;
        }
        Notification? mine = null;
        // The person's first row is kept. Any further row of theirs and every other person's row
        // are deleted.
        foreach (Notification n in await RowsAsync(repo, key).ConfigureAwait(false))
        {
            if (n.RecipientPersonId == personId && mine is null)
            {
                mine = n;
            }
            else
            {
                await repo.DeleteNotificationAsync(n.Id).ConfigureAwait(false);
            }
        }
        // For nobody, all rows of the key are now gone.
        if (personId == Guid.Empty)
        {
            return;
        }
        DateTimeOffset now = DateTimeOffset.UtcNow;
        string what = string.IsNullOrWhiteSpace(label) ? "Beosztás" : label;
        if (mine is null)
        {
            CongregationProfile? profile = await repo.GetCongregationProfileAsync().ConfigureAwait(false);
            // A new request is created only while the profile requires confirmations; a missing
            // profile counts as not requiring them. An existing row is updated either way.
            if (profile?.RequireAssignmentConfirmations != true)
            {
                return;
            }
            mine = new Notification
            {
                Id = Guid.NewGuid(), RecipientPersonId = personId, Kind = NotificationKind.Assignment, Title = "",
                Link = key, CreatedAt = now, CreatedBy = by, UpdatedAt = now, UpdatedBy = by,
            };
        }
        // Title and body are rewritten on every call, even for an answered request.
        mine.Title = "Új beosztás: " + what;
        mine.Body = date.ToString("yyyy. MM. dd.", CultureInfo.InvariantCulture) + " — " + what;
        // An answered request keeps its flags; only an unanswered one moves between active and
        // held.
        if (mine.Response == NotificationResponse.None)
        {
            SetActive(mine, active);
        }
        mine.UpdatedAt = now;
        mine.UpdatedBy = by;
        await repo.SaveNotificationAsync(mine).ConfigureAwait(false);
    }

    /// <summary>Activates or holds the unanswered requests of one field-service occurrence.</summary>
    public static async Task SetFieldOccurrenceActiveAsync(ICongregationRepository repo, DateOnly date, TimeOnly time,
        bool published, Guid by)
    {
        foreach (string role in new[] { "Conductor", "Host", "Technician" })
        {
            string key = KeyField(date, time, role);
            await SetActiveAsync(repo, (await RowsAsync(repo, key).ConfigureAwait(false)).ToList(), published, by).ConfigureAwait(false);
        }
    }

    /// <summary>Holds the unanswered requests of a week's module (the week was unpublished).</summary>
    public static Task HoldForModuleAsync(ICongregationRepository repo, DateOnly monday, ScheduleModule module,
        IReadOnlyList<DutyType> duties, Guid by) => SetModuleAsync(repo, monday, module, duties, false, by);

    /// <summary>Releases (activates) the held requests of a week's module (the week was published).</summary>
    public static Task ReleaseForModuleAsync(ICongregationRepository repo, DateOnly monday, ScheduleModule module,
        IReadOnlyList<DutyType> duties, Guid by) => SetModuleAsync(repo, monday, module, duties, true, by);

    /// <summary>Deletes every unanswered request (the congregation turned confirmations off).</summary>
    public static async Task ClearAllPendingAsync(ICongregationRepository repo)
    {
        foreach (Notification n in await repo.GetAssignmentNotificationsAsync(Prefix).ConfigureAwait(false))
        {
            // Held requests also count as unanswered and are deleted; answered ones stay.
            if (IsAsk(n) && n.Response == NotificationResponse.None)
            {
                await repo.DeleteNotificationAsync(n.Id).ConfigureAwait(false);
            }
        }
    }

    static async Task SetModuleAsync(ICongregationRepository repo, DateOnly monday, ScheduleModule module,
        IReadOnlyList<DutyType> duties, bool active, Guid by)
    {
        // Grouping first tolerates duplicate duty ids, with the first name winning. The key is
        // Id.ToString() because task keys write the Guid in the same default form.
        Dictionary<string, string> dutyNames = duties.GroupBy(d => d.Id.ToString()).ToDictionary(g => g.Key, g => g.First().Name);
        List<Notification> rows = new();
        foreach (Notification n in await repo.GetAssignmentNotificationsAsync(Prefix).ConfigureAwait(false))
        {
            string[] parts = n.Link.Split('|');
            // Rows with fewer than four parts, an unreadable date, or a date outside the week's
            // Monday to Sunday are skipped.
            if (!IsAsk(n) || parts.Length < 4
                || !DateOnly.TryParseExact(parts[2], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly d)
                || d < monday || d > monday.AddDays(6))
            {
                continue;
            }
            // Field keys map to null, so module publishing never touches them; those go through
            // SetFieldOccurrenceActiveAsync. A task with an unknown duty id is also left alone.
            ScheduleModule? area = parts[1] switch
            {
                "Eletunk" or "HelyiSzukseglet" => ScheduleModule.Midweek,
                "Weekend" => ScheduleModule.Weekend,
                "Task" => dutyNames.TryGetValue(parts[3], out string? name) ? WeekPublishState.TaskAreaForDuty(name) : null,
                _ => null,
            };
            if (area == module)
            {
                rows.Add(n);
            }
        }
        await SetActiveAsync(repo, rows, active, by).ConfigureAwait(false);
    }

    static async Task SetActiveAsync(ICongregationRepository repo, List<Notification> rows, bool active, Guid by)
    {
        foreach (Notification n in rows)
        {
            // Answered rows, and rows already in the wanted state, are not saved again.
            if (n.Response == NotificationResponse.None && n.RequiresResponse != active)
            {
                SetActive(n, active);
                n.UpdatedAt = DateTimeOffset.UtcNow;
                n.UpdatedBy = by;
                await repo.SaveNotificationAsync(n).ConfigureAwait(false);
            }
        }
    }

    static void SetActive(Notification n, bool active)
    {
        n.RequiresResponse = active;
        n.ResponseOptions = active ? Options : "";
    }

    /// <summary>
    /// The repository matches by prefix, so it can also return reminder and change rows or longer
    /// keys such as a part's "|Assistant" key. The exact match on Link drops those.
    /// </summary>
    static async Task<IEnumerable<Notification>> RowsAsync(ICongregationRepository repo, string key) =>
        (await repo.GetAssignmentNotificationsAsync(key).ConfigureAwait(false)).Where(n => n.Link == key);

    // The scanner's ":reminder" and ":changed" rows share the prefix but are no requests.
    static bool IsAsk(Notification n) =>
        n.Kind == NotificationKind.Assignment && n.Link.StartsWith(Prefix, StringComparison.Ordinal)
        && !n.Link.EndsWith(":reminder", StringComparison.Ordinal) && !n.Link.EndsWith(":changed", StringComparison.Ordinal);

    /// <summary>
    /// A given answer wins. Otherwise an active request is Pending and a held one is NotNotified.
    /// </summary>
    static ConfirmState StateOf(Notification n) => n.Response switch
    {
        NotificationResponse.Accepted => ConfirmState.Accepted,
        NotificationResponse.Declined => ConfirmState.Declined,
        _ => n.RequiresResponse ? ConfirmState.Pending : ConfirmState.NotNotified,
    };
}
