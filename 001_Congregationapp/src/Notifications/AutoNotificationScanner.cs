using System.Globalization;
using System.Net.Http.Json;
using Congregation.App.Storage;
using Congregation.App.Sync;
using Congregation.Core.Entities;
using Congregation.Core.Scheduling;
using Congregation.Core.Storage;
using Microsoft.Maui.Storage;

namespace Congregation.App.Notifications;

/// <summary>
/// Serverless notification engine: scans local data for "events" (a meeting-task
/// assignment in the coming months, a territory held too long, an unanswered
/// assignment close to its date) and writes a notification per affected person
/// into the existing in-app inbox. The inbox UI, the badge and opening a linked
/// page are already built; this is what *creates* the items.
///
/// Idempotent and silent: a per-device "already notified" set (Preferences) stops
/// re-notifying the same assignment/territory every launch, so the first run after
/// install only *seeds* the assignments (no notifications for them) and only
/// genuinely new ones surface afterwards.
/// </summary>
public sealed class AutoNotificationScanner
{
    /// <summary>
    /// Both flags must be true before assignment hits can be notified; while either is false every
    /// assignment hit is only recorded as processed, so a device that has not yet written the v2
    /// flag first snapshots its current assignments without notifying anyone.
    /// </summary>
    private const string SeededKey = "auto-notify-seeded-v1";
    private const string KeySchemeSeededKey = "auto-notify-seeded-v2-assignkeys";
    /// <summary>
    /// Each entry is a link and a person id joined by ProcessedSep, and entries are separated by
    /// '\n', so neither character may occur inside a link.
    /// </summary>
    private const string ProcessedKey = "auto-notify-processed-links-v2";
    /// <summary>
    /// Assignments dated from today up to today plus 120 days are scanned; for example, a scan on
    /// 2026-06-01 reaches 2026-09-29.
    /// </summary>
    private const int WindowDays = 120;       // ~4 months ahead
    /// <summary>
    /// A reminder is due when the date in an unanswered ask's link lies between today and today
    /// plus 3 days, both ends included.
    /// </summary>
    private const int ReminderLeadDays = 3;   // remind non-responders within this many days
    /// <summary>
    /// The separator is a control character, so it cannot collide with the '|' or ':' that the link
    /// keys use internally.
    /// </summary>
    private const char ProcessedSep = '\u0001'; // link ⟂ personId in the processed store

    private readonly CongregationRepositoryProvider _repositoryProvider;
    private readonly SyncCoordinator _sync;
    private readonly EmailService _email;

    public AutoNotificationScanner(CongregationRepositoryProvider repositoryProvider,
        SyncCoordinator sync, EmailService email = null)
    {
        _repositoryProvider = repositoryProvider;
        _sync = sync;
        _email = email;
    }

    /// <summary>The start, the periodic and the button's scans run one after another, so two never write the same ask.</summary>
    private static readonly SemaphoreSlim OneScanAtATime = new(1, 1);

    /// <summary>Scans and writes new notifications. Returns how many were created
    /// (this run, excluding the silent first-run seed).</summary>
    public async Task<int> ScanAsync(DateOnly today)
    {
        await OneScanAtATime.WaitAsync().ConfigureAwait(false);
        try { return await ScanOnceAsync(today).ConfigureAwait(false); }
        finally { OneScanAtATime.Release(); }
    }

    private async Task<int> ScanOnceAsync(DateOnly today)
    {
        // Notifications are admin-driven — only an admin device runs this (Brothers
        // just consume their inbox).
        if (!Onboarding.OnboardingState.IsAdministrator)
        {
            return 0;
        }

        // The device's own person id marks the asks this device created. Reminders and
        // changed-slot checks only consider rows whose CreatedBy equals it.
        ICongregationRepository repo = await _repositoryProvider.GetRepositoryAsync().ConfigureAwait(false);
        Guid me = Onboarding.OnboardingState.MyPersonId;
        DateOnly windowEnd = today.AddDays(WindowDays);

        // People in the brothers file — never notify someone not in it (an assignment
        // can reference a stale / seed person id that isn't on anyone's list).
        IReadOnlyList<Person> people = await repo.GetAllPeopleAsync().ConfigureAwait(false);
        // IsNew checks membership in this set, so a hit whose person is not in the people list is
        // never written.
        HashSet<Guid> peopleIds = people.Select(p => p.Id).ToHashSet();
        // ToDictionary throws on a duplicate Id, so the people list is expected to hold each Id at
        // most once.
        Dictionary<Guid, Person> peopleById = people.ToDictionary(p => p.Id);

        // Assignment alerts and reminders are gated by the congregation's
        // assignment-confirmation mode.
        CongregationProfile profile = await repo.GetCongregationProfileAsync().ConfigureAwait(false);
        // If there is no profile, confirmations count as off. No assignment hits or reminders are
        // then collected, and the changed-slot pass is skipped.
        bool requireConfirm = profile?.RequireAssignmentConfirmations ?? false;

        // (link, recipient) pairs that already exist in the DB — such a pair must
        // never be inserted again.
        IReadOnlyList<Notification> allNotifs = await repo.GetAllNotificationsAsync().ConfigureAwait(false);
        // Rows with an empty link are left out, so they never block a new hit. A link only counts
        // as existing when it is paired with the same recipient.
        HashSet<(string, Guid)> existingLinks = allNotifs
            .Where(n => !string.IsNullOrEmpty(n.Link))
            .Select(n => (n.Link, n.RecipientPersonId))
            .ToHashSet();

        bool seeded = Preferences.Get(SeededKey, false);
        bool keySchemeSeeded = Preferences.Get(KeySchemeSeededKey, false);
        // The processed set is loaded before any collection. Entries added during this run are
        // written back only after everything has been saved.
        HashSet<string> processed = LoadProcessed();

        // The three candidate streams.
        List<Hit> assignmentHits = requireConfirm
            ? await CollectAssignmentsAsync(repo, today, windowEnd).ConfigureAwait(false)
            : new List<Hit>();
        List<Hit> territoryHits = await CollectOverdueTerritoriesAsync(repo, today).ConfigureAwait(false);
        List<Hit> reminderHits = requireConfirm
            ? CollectNonResponderReminders(allNotifs, me, today)
            : new List<Hit>();

        List<Hit> toCreate = new();

        // Seeding / migration rule:
        //  - first ever run ⇒ seeded: snapshot the assignments as processed, notify nothing.
        //  - per-person key move ⇒ keySchemeSeeded: snapshot the assignment links as
        //    processed without re-notifying.
        if (!seeded || !keySchemeSeeded)
        {
            // The seeding pass fills the processed set but creates no rows, so the hits counted as
            // new on later runs are only those that were not present at this point.
            foreach (Hit h in assignmentHits)
            {
                processed.Add(Composite(h));
            }
        }
        else
        {
            foreach (Hit h in assignmentHits)
            {
                if (IsNew(h, peopleIds, existingLinks, processed))
                {
                    toCreate.Add(h);
                }
            }
        }

        foreach (Hit h in territoryHits)
        {
            if (IsNew(h, peopleIds, existingLinks, processed))
            {
                toCreate.Add(h);
            }
        }

        foreach (Hit h in reminderHits)
        {
            if (IsNew(h, peopleIds, existingLinks, processed))
            {
                toCreate.Add(h);
            }
        }

        // Changed-rule: an already-notified assignment whose slot now resolves to a
        // different person tells the ORIGINAL holder "This assignment has been changed —
        // this does not concern you." and the stale ask is deleted.
        if (requireConfirm)
        {
            // If two hits share a link, the last one wins. The changed check compares each stored
            // ask against the person the slot resolves to now.
            Dictionary<string, Guid> currentResolved = new();
            foreach (Hit h in assignmentHits)
            {
                currentResolved[h.Link] = h.PersonId;
            }
            List<Guid> deletedStale = new();
            foreach (Notification n in allNotifs)
            {
                // Reminder rows and ":changed" rows never require a response, but the suffix
                // checks below also skip them explicitly in case a stored row does.
                if (n.Kind != NotificationKind.Assignment || !n.RequiresResponse)
                {
                    continue;
                }
                if (n.CreatedBy != me)
                {
                    continue;
                }
                if (string.IsNullOrEmpty(n.Link)
                    || !n.Link.StartsWith("assign|", StringComparison.Ordinal)
                    || n.Link.EndsWith(":reminder", StringComparison.Ordinal)
                    || n.Link.EndsWith(":changed", StringComparison.Ordinal))
                {
                    continue;
                }
                Guid heldBy = n.RecipientPersonId;

                // A link that no longer resolves at all, for example a date outside the window or
                // an unpublished week, is left untouched. Only a slot that resolves to a different
                // person counts as changed.
                if (currentResolved.TryGetValue(n.Link, out Guid resolvedNow))
                {
                    if (resolvedNow != heldBy)
                    {
                        string cLink = n.Link + ":changed";
                        // The ":changed" notice is created at most once for each original holder.
                        // Even when that check suppresses it, the stale ask is still deleted
                        // below.
                        if (!existingLinks.Contains((cLink, heldBy))
                            && !processed.Contains(Composite(cLink, heldBy))
                            && heldBy != Guid.Empty && peopleIds.Contains(heldBy))
                        {
                            string cRole = StripPrefix(n.Title);
                            toCreate.Add(new Hit(cLink, heldBy, NotificationKind.Assignment,
                                "Beosztás módosult: " + cRole,
                                "A(z) " + cRole + " beosztásodat módosították — ezt már nem téged érint.",
                                RequiresResponse: false));
                        }
                        // Deletion happens after the loop over allNotifs. The in-memory list is
                        // not changed while it is being enumerated.
                        deletedStale.Add(n.Id);
                    }
                }
            }

            foreach (Guid sid in deletedStale)
            {
                try
                {
                    await repo.DeleteNotificationAsync(sid).ConfigureAwait(false);
                }
                catch
                {
                    // Per-row failure is silent — the next pass retries.
                }
            }
        }

        // Every row in this batch gets the same timestamp. Only rows that ask for a response
        // record this device as their creator, which is what the reminder and changed passes
        // filter on.
        DateTimeOffset now = DateTimeOffset.UtcNow;
        HashSet<Guid> recipients = new();
        foreach (Hit h in toCreate)
        {
            // A failed save throws out of ScanAsync before the processed set is saved. The items
            // already written are still found through existingLinks on the next run, so they are
            // not duplicated.
            await repo.SaveNotificationAsync(new Notification
            {
                Id = Guid.NewGuid(),
                RecipientPersonId = h.PersonId,
                Kind = h.Kind,
                Title = h.Title,
                Body = h.Body,
                Link = h.Link,
                RequiresResponse = h.RequiresResponse,
                ResponseOptions = h.RequiresResponse ? "Elvállalom|Nem vállalom" : null,
                CreatedAt = now,
                CreatedBy = h.RequiresResponse ? me : Guid.Empty,
                UpdatedAt = now,
                UpdatedBy = me
            }).ConfigureAwait(false);
            recipients.Add(h.PersonId);
        }

        // Mark the newly-created items as processed.
        foreach (Hit h in toCreate)
        {
            processed.Add(Composite(h));
        }

        // Links already in the DB are also recorded as processed.
        foreach (Hit h in assignmentHits.Concat(territoryHits).Concat(reminderHits))
        {
            if (existingLinks.Contains((h.Link, h.PersonId)))
            {
                processed.Add(Composite(h));
            }
        }
        // Both flags are set only after a full pass, so the snapshot during seeding has already
        // reached the processed set that is saved just below.
        Preferences.Set(SeededKey, true);
        Preferences.Set(KeySchemeSeededKey, true);
        // Pruning removes processed entries whose link holds a past date. Territory keys contain
        // DateOut, which is always in the past by the time it is stored, so those entries are
        // pruned on save and are kept from repeating only by existingLinks.
        SaveProcessed(PruneOld(processed, today));

        // Sync, push and email only run when this pass created something. Each of them fails on
        // its own without affecting the others or the return value.
        if (toCreate.Count > 0)
        {
            try
            {
                await _sync.PushIfConfiguredAsync().ConfigureAwait(false);
            }
            catch
            {
                // Best-effort — the dashboard still shows the items on its next pull.
            }

            // Ask the relay to push an alert to the recipients' devices.
            try
            {
                await PushAlertAsync(repo, recipients).ConfigureAwait(false);
            }
            catch
            {
                // No push on failure
            }

            // Also send email if congregation has email configured and autoSend is on
            try
            {
                await EmailHitsAsync(repo, toCreate, peopleById).ConfigureAwait(false);
            }
            catch
            {
                // Best-effort email
            }
        }

        return toCreate.Count;
    }

    private async Task EmailHitsAsync(ICongregationRepository repo, List<Hit> hits, Dictionary<Guid, Person> peopleById)
    {
        if (_email == null || !_email.IsConfigured)
        {
            return;
        }

        EmailTemplates templates = await repo.GetEmailTemplatesAsync().ConfigureAwait(false);
        if (templates?.AutoSendAssignmentEmails != true)
        {
            return;
        }

        CongregationProfile profile = await repo.GetCongregationProfileAsync().ConfigureAwait(false);
        string congregation = profile?.Name ?? "";

        foreach (Hit h in hits)
        {
            if (!peopleById.TryGetValue(h.PersonId, out Person p) || string.IsNullOrWhiteSpace(p.Email))
            {
                continue;
            }

            // A ":changed" notice is an AssignmentCheck without a response, so it uses the
            // reminder templates, as an actual reminder does.
            bool reminder = h.Kind == NotificationKind.TerritoryOverdue
                || (h.Kind == NotificationKind.Assignment && !h.RequiresResponse);
            string subjTemplate = reminder ? templates.ReminderSubject : templates.AssignmentSubject;
            string bodyTemplate = reminder ? templates.ReminderBody : templates.AssignmentBody;

            string role = StripPrefix(h.Title);
            // The same parsed date fills both {datum} and {hatarido}. If the link has no date,
            // both are empty.
            DateOnly? date = DateFromLink(h.Link);
            Dictionary<string, string> tokens = new()
            {
                ["{nev}"] = p.DisplayName,
                ["{feladat}"] = role,
                ["{targy}"] = h.Title,
                ["{uzenet}"] = h.Body ?? string.Empty,
                ["{datum}"] = date.HasValue ? Hu(date.Value) : string.Empty,
                ["{hatarido}"] = date.HasValue ? Hu(date.Value) : string.Empty,
                ["{gyulekezet}"] = congregation
            };

            // Tokens are replaced one after another, so a value that itself contains a token, such
            // as a name holding "{feladat}", can be replaced again by a later token.
            string subject = Fill(subjTemplate, tokens);
            string text = Fill(bodyTemplate, tokens);

            try
            {
                await _email.SendAsync(p.Email.Trim(), subject, text).ConfigureAwait(false);
            }
            catch
            {
                // Email is best-effort; don't fail the whole scan
            }
        }
    }

    /// <summary>Strip the leading "Új beosztás: " / "Emlékeztető: " prefix from
    /// a notification title to recover the bare role name. Safe on plain text.</summary>
    private static string StripPrefix(string title)
    {
        foreach (string prefix in new[] { "Új beosztás: ", "Emlékeztető: " })
        {
            // Only the first prefix that matches is removed, so "Emlékeztető: Új beosztás: X"
            // keeps its inner prefix.
            if (title.StartsWith(prefix, StringComparison.Ordinal))
            {
                return title[prefix.Length..];
            }
        }
        return title;
    }

    private static string Fill(string template, Dictionary<string, string> tokens)
    {
        string result = template;
        foreach ((string key, string value) in tokens)
        {
            result = result.Replace(key, value);
        }
        return result;
    }

    private readonly record struct Hit(string Link, Guid PersonId, NotificationKind Kind, string Title, string Body, bool RequiresResponse);

    /// <summary>
    /// The person id is written with Guid's default "D" format, so the same pair always yields the
    /// same string from one run to the next.
    /// </summary>
    private static string Composite(string link, Guid person) => link + ProcessedSep + person;
    private static string Composite(Hit h) => Composite(h.Link, h.PersonId);

    private static bool IsNew(Hit h, HashSet<Guid> people, HashSet<(string, Guid)> existingLinks, HashSet<string> processed)
        => h.PersonId != Guid.Empty && people.Contains(h.PersonId)
           && !existingLinks.Contains((h.Link, h.PersonId))
           && !processed.Contains(Composite(h));

    // ---------- candidate detection ----------

    private static async Task<List<Hit>> CollectAssignmentsAsync(
        ICongregationRepository repo, DateOnly today, DateOnly end)
    {
        List<Hit> hits = new();

        HashSet<(DateOnly Date, ScheduleModule Module)> published =
            await PublishGate.LoadPublishedAsync(repo).ConfigureAwait(false);

        // DutyTypeId -> name, for the role label (it isn't on the assignment row).
        IReadOnlyList<DutyType> duties = await repo.GetAllDutyTypesAsync().ConfigureAwait(false);
        Dictionary<Guid, string> dutyNames = duties.ToDictionary(d => d.Id, d => d.Name);
        foreach (MeetingTaskAssignment t in await repo.GetMeetingTaskAssignmentsInRangeAsync(today, end).ConfigureAwait(false))
        {
            // If the duty name is missing, the fallback label is used, and TaskAreaForDuty then
            // decides gating based on that label.
            string role = dutyNames.TryGetValue(t.DutyTypeId, out string name) ? name : "Feladat";

            // Don't notify for meetings the congregation hasn't published yet — such a
            // notification would deep-link straight to a week that's still hidden.
            // Duties that belong to no publishable area are not gated.
            ScheduleModule? module = WeekPublishState.TaskAreaForDuty(role);
            if (module.HasValue && !PublishGate.IsPublished(published, t.Date, module.Value))
            {
                continue;
            }

            AddRole(hits, t.PersonId,
                AssignmentConfirmations.KeyTask(t.Date, t.DutyTypeId, t.Position),
                role, Hu(t.Date));
        }

        foreach (PublicTalkMeeting talk in await repo.GetPublicTalkMeetingsInRangeAsync(today, end).ConfigureAwait(false))
        {
            // Hidden until this weekend is published — never notify for an unpublished weekend.
            if (!PublishGate.IsPublished(published, talk.Date, ScheduleModule.Weekend))
            {
                continue;
            }

            AddRole(hits, talk.ChairmanId,
                AssignmentConfirmations.KeyWeekend(talk.Date, "Chairman"),
                "Elnöklő (hétvégi összejövetel)", Hu(talk.Date));
            AddRole(hits, talk.ReaderId,
                AssignmentConfirmations.KeyWeekend(talk.Date, "Reader"),
                "Őrtorony-felolvasó", Hu(talk.Date));
            AddRole(hits, talk.ClosingPrayerId,
                AssignmentConfirmations.KeyWeekend(talk.Date, "ClosingPrayer"),
                "Záró ima (hétvége)", Hu(talk.Date));
        }

        // Midweek meeting — suppress notifications for a week the congregation hasn't
        // published, mirroring the weekend gate.
        DateOnly mwLead = today.AddDays(-7); // catch a program week whose Monday has just passed
        foreach (LifeAndMinistryMeeting mw in await repo.GetLifeAndMinistryMeetingsInRangeAsync(mwLead, end).ConfigureAwait(false))
        {
            if (!PublishGate.IsPublished(published, mw.WeekStart, ScheduleModule.Midweek))
            {
                continue;
            }

            string bg = string.IsNullOrWhiteSpace(mw.WeekLabel) ? Hu(mw.WeekStart) : mw.WeekLabel;
            AddRole(hits, mw.ChairmanId,
                AssignmentConfirmations.KeyEletunkRole(mw.WeekStart, "Chairman"),
                "Elnöklő (hétközi összejövetel)", bg);
            AddRole(hits, mw.OpeningPrayerId,
                AssignmentConfirmations.KeyEletunkRole(mw.WeekStart, "OpeningPrayer"),
                "Kezdő ima (hétközi)", bg);
            AddRole(hits, mw.ClosingPrayerId,
                AssignmentConfirmations.KeyEletunkRole(mw.WeekStart, "ClosingPrayer"),
                "Záró ima (hétközi)", bg);

            foreach (LifeAndMinistryPart part in mw.Parts)
            {
                string lbl = string.IsNullOrWhiteSpace(part.Title)
                    ? (string.IsNullOrWhiteSpace(part.PartType) ? "Program rész" : part.PartType)
                    : part.Title;
                AddRole(hits, part.AssigneeId,
                    AssignmentConfirmations.KeyEletunkPart(mw.WeekStart, part.Id, false),
                    lbl, bg);
                AddRole(hits, part.AssistantId,
                    AssignmentConfirmations.KeyEletunkPart(mw.WeekStart, part.Id, true),
                    "Segítő – " + lbl, bg);
            }
        }

        // Field ministry is gated by its own Published flag.
        foreach (FieldServiceAssignment fs in await repo.GetFieldServiceAssignmentsInRangeAsync(today, end).ConfigureAwait(false))
        {
            if (!fs.Published)
            {
                continue;
            }
            string fb = Hu(fs.Date);
            AddRole(hits, fs.ConductorId,
                AssignmentConfirmations.KeyField(fs.Date, fs.StartTime, "Conductor"),
                "Levezető (szántóföldi)", fb);
            AddRole(hits, fs.HostId,
                AssignmentConfirmations.KeyField(fs.Date, fs.StartTime, "Host"),
                "Helyszín (szántóföldi)", fb);
            AddRole(hits, fs.TechnicianId,
                AssignmentConfirmations.KeyField(fs.Date, fs.StartTime, "Technician"),
                "Technikus (szántóföldi)", fb);
        }

        return hits;
    }

    /// <summary>Tiny helper so the cascade above pushes one hit per non-empty role
    /// person id.</summary>
    private static void AddRole(List<Hit> hits, Guid? personId, string key, string role, string whenLabel)
    {
        // A null or empty role id is skipped, so unfilled slots never become hits.
        if (personId is not { } p || p == Guid.Empty)
        {
            return;
        }
        hits.Add(new Hit(key, p, NotificationKind.Assignment,
            "Új beosztás: " + role, whenLabel + " — " + role, RequiresResponse: true));
    }

    /// <summary>Reminder ladder — one reminder hit for every unanswered assignment ask
    /// whose date falls within the next few days.</summary>
    private static List<Hit> CollectNonResponderReminders(
        IReadOnlyList<Notification> allNotifs, Guid me, DateOnly today)
    {
        List<Hit> hits = new();
        DateOnly cutoff = today.AddDays(ReminderLeadDays);
        foreach (Notification n in allNotifs)
        {
            if (n.Kind != NotificationKind.Assignment || !n.RequiresResponse) continue;
            if (!string.IsNullOrEmpty(n.ResponseChoice)) continue;          // already accepted or declined
            if (n.CreatedBy != me) continue;                 // admin-authored per-person asks only
            if (string.IsNullOrEmpty(n.Link)) continue;

            // Never remind about a reminder row.
            if (n.Link.EndsWith(":reminder", StringComparison.Ordinal)) continue;

            DateOnly? dt = DateFromLink(n.Link);
            // Links without a yyyy-MM-dd segment cannot be placed in time and are never reminded.
            if (dt is not DateOnly d) continue;
            if (d < today) continue;
            if (d > cutoff) continue;

            string role = n.Title.StartsWith("Új beosztás: ", StringComparison.Ordinal)
                ? n.Title["Új beosztás: ".Length..]
                : n.Title;

            // Link switches from the bare assignment key to ":reminder" so the reminder
            // dedups separately from the original entry.
            hits.Add(new Hit(
                n.Link + ":reminder",
                n.RecipientPersonId,
                NotificationKind.Assignment,
                "Emlékeztető: " + role,
                Hu(d) + " — még nem erősítetted meg a beosztásodat. Kérjük, jelezd vissza a(z) " + role + " feladatot.",
                RequiresResponse: false));
        }
        return hits;
    }

    private static async Task<List<Hit>> CollectOverdueTerritoriesAsync(ICongregationRepository repo, DateOnly today)
    {
        // An assignment counts as overdue only when its DateOut is strictly before today minus
        // four months and it has not been returned.
        DateOnly cutoff = today.AddMonths(-4);
        IReadOnlyList<Territory> territories = await repo.GetAllTerritoriesAsync().ConfigureAwait(false);
        Dictionary<Guid, string> numbers = territories.ToDictionary(t => t.Id, t => t.Number);

        List<Hit> hits = new();
        foreach (TerritoryAssignment a in await repo.GetAllTerritoryAssignmentsAsync().ConfigureAwait(false))
        {
            if (a.DateReturned is not null || a.DateOut >= cutoff)
            {
                continue;
            }

            int months = MonthsBetween(a.DateOut, today);
            string num = numbers.TryGetValue(a.TerritoryId, out string n) ? n : "?";
            hits.Add(new Hit(
                $"auto:terr:{a.TerritoryId}:{Iso(a.DateOut)}:{a.PersonId}",
                a.PersonId,
                NotificationKind.TerritoryOverdue,
                "Területkártya emlékeztető: " + num + ".",
                $"A(z) {num}. területkártya kb. {months} hónapja nálad van. Kérjük, dolgozd fel és juttasd vissza, vagy hosszabbítsd meg.",
                RequiresResponse: false));
        }
        return hits;
    }

    // ---------- push ----------

    /// <summary>New queued notifications → the sync relay, which sends a push to the
    /// recipients' devices. Best-effort: if there is no relay URL or sharing is off,
    /// this no-ops.</summary>
    private static async Task PushAlertAsync(ICongregationRepository repo, HashSet<Guid> recipients)
    {
        if (recipients.Count == 0 || repo is not SqliteCongregationRepository sqlite)
        {
            return;
        }
        CongregationSharingConfig cfg = await sqlite.GetSharingConfigAsync().ConfigureAwait(false);
        if (cfg is null || !cfg.SharingEnabled)
        {
            return;
        }
        // Use the same relay URL the other sync paths use.
        string raw = Preferences.Get("sync-relay-url", string.Empty);
        // A missing or relative relay URL turns the push into a silent no-op.
        if (!Uri.TryCreate(raw, UriKind.Absolute, out Uri baseUri))
        {
            return;
        }
        using System.Net.Http.HttpClient http = RelayHttp.Create(baseUri);
        http.DefaultRequestHeaders.Add("X-Congregation-Id", cfg.CongregationId.ToString());
        SyncCoordinator.ApplyRelayAuth(http);
        await http.PostAsJsonAsync("push/alert", new
        {
            recipientPersonIds = recipients.Select(r => r.ToString()).ToArray(),
            title = "GatherFlow",
            body = "Új értesítésed érkezett a gyülekezettől."
        }).ConfigureAwait(false);
    }

    // ---------- helpers ----------

    private static HashSet<string> LoadProcessed()
    {
        string raw = Preferences.Get(ProcessedKey, string.Empty);
        return raw.Length == 0
            ? new HashSet<string>()
            : raw.Split('\n', StringSplitOptions.RemoveEmptyEntries).ToHashSet();
    }

    private static void SaveProcessed(HashSet<string> links) =>
        Preferences.Set(ProcessedKey, string.Join('\n', links));

    /// <summary>Drops links whose date is already in the past so the store can't grow forever.</summary>
    private static HashSet<string> PruneOld(HashSet<string> composites, DateOnly today)
    {
        HashSet<string> keep = new();
        foreach (string c in composites)
        {
            string link = c.Split(ProcessedSep)[0];
            // Entries with no date in the link are kept indefinitely.
            if (DateFromLink(link) is DateOnly d && d < today)
            {
                continue;
            }
            keep.Add(c);
        }
        return keep;
    }

    private static DateOnly? DateFromLink(string link)
    {
        // the first '|' or ':' separated segment in yyyy-MM-dd form
        // ("assign|2026-06-15|…", "auto:terr:…:2026-06-01:…")
        foreach (string part in link.Split('|', ':'))
        {
            if (DateOnly.TryParseExact(part, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly d))
            {
                return d;
            }
        }
        return null;
    }

    private static string Iso(DateOnly d) => d.ToString("yyyy-MM-dd");

    /// <summary>
    /// The format string has no culture, so the current culture's date separator replaces the "/"
    /// placeholder; with only dots and spaces in the pattern, the output is for example "2026. 06.
    /// 15.".
    /// </summary>
    private static string Hu(DateOnly d) => d.ToString("yyyy. MM. dd.");

    private static int MonthsBetween(DateOnly from, DateOnly to)
    {
        int months = (to.Year - from.Year) * 12 + (to.Month - from.Month);
        // Partial months are not counted; from 2026-01-31 to 2026-05-30 is 4 months minus one,
        // which gives 3.
        if (to.Day < from.Day)
        {
            months--;
        }
        return Math.Max(0, months);
    }
}
