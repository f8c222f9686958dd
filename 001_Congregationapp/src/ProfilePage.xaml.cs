/*
 * Shows the signed-in user's own upcoming assignments, scheduling warnings limited to what the
 * user may edit, and tappable navigation links. The constructor synchronously builds a loading
 * placeholder and the link list. On the first appearance the page sets its title, then fills
 * PersonalTasks, then fills TasksContainer, awaiting each step in turn. Each builder clears its
 * own container, queries the repository it gets from the provider, and appends labels. A failing
 * builder shows its exception message as a label instead of throwing.
 */
using Congregation.App.Permissions;
using Congregation.App.Storage;
using Congregation.Core.Entities;
using Congregation.Core.Reporting;
using Congregation.Core.Storage;

namespace Congregation.App;

public partial class ProfilePage : ContentPage
{
    /// <summary>
    /// Each builder asks this provider for the repository through GetRepositoryAsync instead of
    /// holding one in a field.
    /// </summary>
    private readonly CongregationRepositoryProvider _repositoryProvider;
    private readonly IdentityService _identity;
    /// <summary>
    /// Set to true before the first await in OnAppearing, so an appearance that happens while
    /// loading is still running does not start a second load. Later appearances never reload, so
    /// data stays as it was on the first visit.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Red is used for problem sections, error messages and the date column of personal tasks.
    /// Green marks sections with nothing missing.
    /// </summary>
    private static readonly Color IssueColor = Color.FromArgb("#C0392B");
    private static readonly Color OkColor = Color.FromArgb("#2E8B57");

    public ProfilePage(CongregationRepositoryProvider repositoryProvider, IdentityService identity)
    {
        // Must run first, because the two build calls below use the named layouts PersonalTasks
        // and QuickSteps created by the XAML.
        InitializeComponent();
        _repositoryProvider = repositoryProvider;
        _identity = identity;
        BuildPersonalTasks();
        BuildQuickSteps();
    }

    /// <summary>
    /// This is async void, so an exception escaping here could not be awaited by a caller. The
    /// builders below catch their own exceptions.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        if (_loaded) return;
        _loaded = true;
        // The steps run one after another: title, then personal tasks, then warnings.
        await SetTitleAsync();
        await BuildMyTasksAsync();
        await BuildTasksAsync();
    }

    /// <summary>A profil már tartalmazza a gyülekezeti feladatokat, ezért a fülcím csak az "Én (Név)" formát viseli.</summary>
    private async Task SetTitleAsync()
    {
        // The title is optional. Any failure, including a missing repository or person, leaves the
        // page's existing title unchanged.
        try
        {
            var me = await _identity.ResolveMyPersonIdAsync();
            // With no linked person there is no name to show, so the title stays as it is.
            if (me is null) return;
            var repo = await _repositoryProvider.GetRepositoryAsync();
            var person = await repo.FindPersonAsync(me.Value);
            if (person is not null) Title = $"Én ({person.DisplayName})";
        }
        catch { /* cím frissítés best-effort */ }
    }

    private void BuildPersonalTasks()
    {
        // This placeholder stays visible until BuildMyTasksAsync clears PersonalTasks on the first
        // appearance.
        PersonalTasks.Children.Clear();
        PersonalTasks.Children.Add(new Label { Text = "Betöltés…", FontSize = FontScale.Get(12.5), TextColor = Colors.Gray });
    }

    /// <summary>
    /// One row of the personal list. Entries from every source are collected into one list and then
    /// sorted by Date.
    /// </summary>
    private sealed record MyTask(DateOnly Date, string Text);

    private async Task BuildMyTasksAsync()
    {
        // Rows are added only after every query has finished. A query that throws therefore leaves
        // only the error label in the container.
        PersonalTasks.Children.Clear();
        try
        {
            var me = await _identity.ResolveMyPersonIdAsync();
            // Without a linked person nothing can be matched, so a guidance label replaces the
            // list.
            if (me is null)
            {
                PersonalTasks.Children.Add(new Label
                {
                    Text = "Nincs hozzád rendelt személy. A Személyek oldalon kösd össze a fiókod (e-mail) egy testvérrel, és itt megjelennek a beosztásaid.",
                    FontSize = FontScale.Get(12.5), TextColor = Colors.Gray,
                });
                return;
            }
            var repo = await _repositoryProvider.GetRepositoryAsync();
            var today = DateOnly.FromDateTime(DateTime.Today);
            // Most sources below are queried for the window from today to 90 days ahead.
            // Territories are the exception.
            var horizon = today.AddDays(90);
            // May be null. It is used only to find the service group for cleaning weeks.
            var mePerson = await repo.FindPersonAsync(me.Value);
            var tasks = new List<MyTask>();

            // The ids are compared with the nullable me. Since me is non-null at this point, an
            // unassigned (null) role never matches. One meeting can add several rows if the user
            // holds several roles in it.
            foreach (var m in await repo.GetLifeAndMinistryMeetingsInRangeAsync(today, horizon))
            {
                if (m.ChairmanId == me) tasks.Add(new(m.WeekStart, "Életünk — Elnöklő"));
                if (m.OpeningPrayerId == me) tasks.Add(new(m.WeekStart, "Életünk — Kezdő ima"));
                if (m.ClosingPrayerId == me) tasks.Add(new(m.WeekStart, "Életünk — Záró ima"));
                foreach (var p in m.Parts)
                {
                    // Parts are checked separately for main assignee and assistant, and both rows
                    // are added if both match.
                    if (p.AssigneeId == me) tasks.Add(new(m.WeekStart, $"Életünk — {Short(p.Title, p.PartType)}"));
                    if (p.AssistantId == me) tasks.Add(new(m.WeekStart, $"Életünk — {Short(p.Title, p.PartType)} (segítő)"));
                }
            }
            foreach (var t in await repo.GetPublicTalkMeetingsInRangeAsync(today, horizon))
            {
                if (t.SpeakerId == me) tasks.Add(new(t.Date, "Nyilvános előadás — Előadó"));
                if (t.ChairmanId == me) tasks.Add(new(t.Date, "Nyilvános előadás — Elnöklő"));
                if (t.ReaderId == me) tasks.Add(new(t.Date, "Nyilvános előadás — Olvasó"));
                if (t.ClosingPrayerId == me) tasks.Add(new(t.Date, "Nyilvános előadás — Záró ima"));
                if (t.HostId == me) tasks.Add(new(t.Date, "Nyilvános előadás — Vendéglátó"));
            }
            // Külső gyülekezetben az ő előadása.
            var awayCongs = await repo.GetAllExternalCongregationsAsync();
            // ToDictionary throws on a duplicate Id. The outer catch would then turn that into the
            // error label.
            var awayCongName = awayCongs.ToDictionary(c => c.Id, c => c.Name);
            // Engagements are fetched without a range, so the person and the inclusive date window
            // are checked here.
            foreach (var a in await repo.GetAllSpeakerAwayEngagementsAsync())
            {
                if (a.PersonId != me || a.WeekendDate < today || a.WeekendDate > horizon) continue;
                // The label text comes from the congregation's name when its id is known.
                // Otherwise it falls back to the Note, and otherwise to an empty string, which
                // selects the label without a place.
                var where = a.ExternalCongregationId is { } cid && awayCongName.TryGetValue(cid, out var cName) ? cName : a.Note ?? "";
                tasks.Add(new(a.WeekendDate, string.IsNullOrWhiteSpace(where) ? "Nyilvános előadás — Máshol" : $"Nyilvános előadás — Máshol: {where}"));
            }
            foreach (var a in await repo.GetFieldServiceAssignmentsInRangeAsync(today, horizon))
            {
                if (a.ConductorId == me) tasks.Add(new(a.Date, "Szántóföldi — Levezető"));
                if (a.HostId == me) tasks.Add(new(a.Date, "Szántóföldi — Helyszín"));
                if (a.TechnicianId == me) tasks.Add(new(a.Date, "Szántóföldi — Technikus"));
            }
            // Személyes összejöveteli feladatok a hozzájuk tartozó nappal.
            var duties = (await repo.GetAllDutyTypesAsync()).ToDictionary(d => d.Id, d => d.Name);
            // A duty type id missing from the dictionary still adds a row, with the generic
            // fallback text.
            foreach (var a in await repo.GetMeetingTaskAssignmentsInRangeAsync(today, horizon))
                if (a.PersonId == me)
                    tasks.Add(new(a.Date, duties.TryGetValue(a.DutyTypeId, out var dn) ? dn : "Feladat"));
            // Takarítás: a saját szolgálati csoportom hetei.
            if (mePerson?.ServiceGroupId is { } grp)
                foreach (var c in await repo.GetCleaningAssignmentsInRangeAsync(today, horizon))
                    if (c.ServiceGroupId == grp) tasks.Add(new(c.WeekStart, "Takarítás (a csoportod)"));
            // Területek: nálad lévő (nem visszahozott) területek a kivétel dátumával.
            var terrNum = (await repo.GetAllTerritoriesAsync()).ToDictionary(t => t.Id, t => t.Number);
            // Not limited to the window: any unreturned assignment counts, dated by DateOut. Past
            // dates therefore sort before the upcoming entries. Assignments whose territory is
            // unknown are dropped.
            foreach (var a in (await repo.GetAllTerritoryAssignmentsAsync()).Where(a => a.PersonId == me && a.DateReturned is null))
                if (terrNum.TryGetValue(a.TerritoryId, out var num))
                    tasks.Add(new(a.DateOut, $"Terület {num} — nálad van"));

            if (tasks.Count == 0)
            {
                // Reached only when no source matched, so an empty list shows a green message
                // rather than an empty area.
                PersonalTasks.Children.Add(new Label { Text = "Nincs közelgő személyes beosztásod. 🎉", FontSize = FontScale.Get(12.5), TextColor = OkColor });
                return;
            }
            // OrderBy is a stable sort, so entries on the same date keep the order in which the
            // sources above added them.
            foreach (var t in tasks.OrderBy(t => t.Date))
            {
                // Two columns: an auto-width date column that does not wrap, and a star column for
                // the text, which is cut off with an ellipsis when too long.
                var row = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) }, ColumnSpacing = 8, Margin = new Thickness(0, 1) };
                var dateLabel = new Label { Text = t.Date.ToString("yyyy. MM. dd.", System.Globalization.CultureInfo.InvariantCulture), FontAttributes = FontAttributes.Bold, FontSize = FontScale.Get(12.5), VerticalOptions = LayoutOptions.Center, LineBreakMode = LineBreakMode.NoWrap, TextColor = IssueColor };
                Grid.SetColumn(dateLabel, 0);
                var textLabel = new Label { Text = t.Text, FontSize = FontScale.Get(12.5), VerticalOptions = LayoutOptions.Center, LineBreakMode = LineBreakMode.TailTruncation };
                Grid.SetColumn(textLabel, 1);
                row.Children.Add(dateLabel);
                row.Children.Add(textLabel);
                PersonalTasks.Children.Add(row);
            }
        }
        catch (Exception ex)
        {
            PersonalTasks.Children.Add(new Label { Text = $"Hiba: {ex.Message}", TextColor = IssueColor, FontSize = FontScale.Get(12) });
        }
    }

    private async Task BuildTasksAsync()
    {
        // Clearing first means every section added below, or the error label, is the only content.
        TasksContainer.Children.Clear();
        try
        {
            var repo = await _repositoryProvider.GetRepositoryAsync();
            var today = DateOnly.FromDateTime(DateTime.Today);
            // Resolved once and then passed to each InScope check below.
            var scope = await ResolveEditScopeAsync(repo);

            // Csak a felhasználó szerkesztési jogaihoz tartozó figyelmeztetések.
            if (InScope("LifeAndMinistrySchedule", ref scope)) await AddLifeAndMinistryAsync(repo, today);
            // Sections appear in this fixed order, each only if its menu key is in scope.
            if (InScope("Szantofoldi", ref scope)) await AddFieldServiceMeetingAsync(repo, today);
            if (InScope("SzantofoldiJelentes", ref scope)) await AddFieldServiceReportsAsync(repo, today);
            if (InScope("PublicTalkSchedule", ref scope)) await AddPublicTalksAsync(repo, today);
            if (InScope("Territories", ref scope)) await AddTerritoriesAsync(repo, today);
            if (InScope("MainPage", ref scope)) await AddPersonDataAsync(repo, today);

            // Covers both no keys in scope and a user without any edit rights.
            if (TasksContainer.Children.Count == 0)
                TasksContainer.Children.Add(new Label { Text = "Nincs a szerepkörödhöz tartozó figyelmeztetés.", FontSize = FontScale.Get(13), TextColor = Colors.Gray });
        }
        catch (Exception ex)
        {
            // Sections added before the failure stay visible above this error label.
            TasksContainer.Children.Add(new Label { Text = $"Hiba: {ex.Message}", TextColor = IssueColor });
        }
    }

    /// <summary>A felhasználó szerkesztési hatóköre: admin-e, és mely menükhöz van Szerkesztés-joga.</summary>
    private async Task<(bool showAll, HashSet<string> editKeys)> ResolveEditScopeAsync(ICongregationRepository repo)
    {
        // Ordinal comparison: menu keys must match the strings passed to InScope exactly,
        // including case.
        var editKeys = new HashSet<string>(StringComparer.Ordinal);
        // The onboarding flag is the starting value. A global grant can switch admin on but never
        // off.
        var isAdmin = Onboarding.OnboardingState.IsAdministrator;
        var me = await _identity.ResolveMyPersonIdAsync();
        if (me is not null)
        {
            var grant = await repo.FindGlobalPermissionGrantAsync(me.Value);
            if (grant is not null && grant.IsAdmin) isAdmin = true;
            // Only Edit-level menu permissions count. Any other level never makes a section
            // visible.
            foreach (var p in await repo.GetMenuPermissionsForPersonAsync(me.Value))
                if (p.Level == MenuAccessLevel.Edit) editKeys.Add(p.MenuKey);
        }
        // Admin, akinek nincs külön Szerkesztés-joga: minden szakasz látszik.
        return (isAdmin && editKeys.Count == 0, editKeys);
    }

    /// <summary>
    /// The scope is only read here. Show-all wins over the key set.
    /// </summary>
    private static bool InScope(string menuKey, ref (bool showAll, HashSet<string> editKeys) scope) =>
        scope.showAll || scope.editKeys.Contains(menuKey);

    /// <summary>Munkajelentések — az előző hónapban jelentést nem leadó aktív hírnökök.</summary>
    private async Task AddFieldServiceReportsAsync(ICongregationRepository repo, DateOnly today)
    {
        // The first day of the current month, moved back one month. A January date gives December
        // of the previous year, because AddMonths handles the year change.
        var lastMonth = new DateOnly(today.Year, today.Month, 1).AddMonths(-1);
        var persons = await repo.GetAllPeopleAsync();
        // Only people who pass FieldServiceRoster.IsPublisher and have Active status are expected
        // to report.
        var active = persons.Where(p => FieldServiceRoster.IsPublisher(p) && p.Status == PersonStatus.Active).ToList();
        var reports = await repo.GetFieldServiceReportsForMonthAsync(lastMonth.Year, lastMonth.Month);
        var reported = reports.Select(r => r.PersonId).ToHashSet();
        // Names are sorted by the default string order. The second line lists at most 12 of them,
        // with an ellipsis if more exist.
        var missing = active.Where(p => !reported.Contains(p.Id))
            .Select(p => p.DisplayName).OrderBy(n => n).ToList();
        // The month name is formatted in Hungarian culture, unlike the invariant-culture dates
        // elsewhere.
        var monthName = lastMonth.ToString("yyyy. MMMM", new System.Globalization.CultureInfo("hu-HU"));
        AddSection($"Munkajelentések – {monthName}", ok: missing.Count == 0,
            missing.Count == 0
                ? new[] { "Minden aktív hírnök leadta a jelentését." }
                : new[] { $"{missing.Count} hírnök nem adott le jelentést", string.Join(", ", missing.Take(12)) + (missing.Count > 12 ? "…" : "") });
    }

    /// <summary>Életünk és szolgálatunk — hiányzó program- és szereplőegységek.</summary>
    private async Task AddLifeAndMinistryAsync(ICongregationRepository repo, DateOnly today)
    {
        // Uses a 70-day look-ahead, shorter than the 90 days used for personal tasks and public
        // talks.
        var meetings = await repo.GetLifeAndMinistryMeetingsInRangeAsync(today, today.AddDays(70));
        var missing = new List<string>();
        foreach (var m in meetings.OrderBy(m => m.WeekStart))
        {
            var when = m.WeekStart.ToString("yyyy. MM. dd", System.Globalization.CultureInfo.InvariantCulture);
            // Each empty role or part becomes one entry, so one meeting can add several. Only the
            // main assignee of a part is checked; a missing assistant is not reported.
            if (m.ChairmanId is null) missing.Add($"{when} (Elnöklő)");
            if (m.OpeningPrayerId is null) missing.Add($"{when} (Kezdő ima)");
            if (m.ClosingPrayerId is null) missing.Add($"{when} (Záró ima)");
            foreach (var p in m.Parts.OrderBy(p => p.Ordinal))
                if (p.AssigneeId is null)
                    missing.Add($"{when} ({Short(p.Title, p.PartType)})");
        }
        // Entries are joined with two spaces, at most 8 are shown, and an ellipsis marks any more.
        AddSection("Életünk és szolgálatunk összejövetel", ok: missing.Count == 0,
            missing.Count == 0
                ? new[] { "Minden programrész be van ütemezve." }
                : new[] { $"{missing.Count} programrész nincs beütemezve", string.Join("  ", missing.Take(8)) + (missing.Count > 8 ? "…" : "") });
    }

    /// <summary>Szántóföldi szolgálati összejövetelek — a heti időpontok alkalmai levezető nélkül (30 nap).</summary>
    private async Task AddFieldServiceMeetingAsync(ICongregationRepository repo, DateOnly today)
    {
        var times = await repo.GetAllFieldServiceMeetingTimesAsync();
        // Slots that have a conductor, keyed by (Date, StartTime). A planned time counts as
        // covered only when both the date and the start time match exactly.
        var assigned = (await repo.GetFieldServiceAssignmentsInRangeAsync(today, today.AddDays(30)))
            .Where(a => a.ConductorId is not null)
            .Select(a => (a.Date, a.StartTime)).ToHashSet();
        var missing = new List<string>();
        // Walks each day from today to today plus 30, inclusive, which is 31 days. Every meeting
        // time with that weekday yields one expected slot, so a time set for one weekday is
        // checked about four or five times.
        for (var d = today; d <= today.AddDays(30); d = d.AddDays(1))
            foreach (var t in times.Where(t => t.DayOfWeek == d.DayOfWeek).OrderBy(t => t.StartTime))
                if (!assigned.Contains((d, t.StartTime)))
                    missing.Add($"{d.ToString("yyyy. MM. dd", System.Globalization.CultureInfo.InvariantCulture)} {t.StartTime:HH\\:mm}");
        AddSection("Szántóföldi szolgálati összejövetelek", ok: missing.Count == 0,
            missing.Count == 0
                ? new[] { "Minden alkalomnak van levezetője." }
                : new[] { $"{missing.Count} alkalomnak nincs levezetője", string.Join("  ", missing.Take(8)) + (missing.Count > 8 ? "…" : "") });
    }

    private async Task AddPublicTalksAsync(ICongregationRepository repo, DateOnly today)
    {
        var meetings = await repo.GetPublicTalkMeetingsInRangeAsync(today, today.AddDays(90));
        // A meeting counts as unscheduled only when all five fields are empty. Any one of a
        // special label, speaker, speaker name override, outline, or outline title override is
        // enough to treat it as scheduled.
        var missing = meetings
            .Where(m => m.SpecialLabel is null && m.SpeakerId is null && string.IsNullOrWhiteSpace(m.SpeakerNameOverride)
                && m.OutlineId is null && string.IsNullOrWhiteSpace(m.OutlineTitleOverride))
            .OrderBy(m => m.Date).Select(m => m.Date.ToString("yyyy. MM. dd", System.Globalization.CultureInfo.InvariantCulture)).ToList();
        AddSection("Nyilvános előadások", ok: missing.Count == 0,
            missing.Count == 0
                ? new[] { "Minden nyilvános előadás be van ütemezve." }
                : new[] { $"{missing.Count} nyilvános előadás nincs beütemezve", string.Join("  ", missing.Take(8)) + (missing.Count > 8 ? "…" : "") });
    }

    private async Task AddTerritoriesAsync(ICongregationRepository repo, DateOnly today)
    {
        var num = (await repo.GetAllTerritoriesAsync()).ToDictionary(t => t.Id, t => t.Number);
        // Unreturned assignments taken out strictly before the date four months back are overdue.
        // The ContainsKey filter guarantees the num[...] lookup finds the key.
        var cutoff = today.AddMonths(-4);
        var overdue = (await repo.GetAllTerritoryAssignmentsAsync())
            .Where(a => a.DateReturned is null && a.DateOut < cutoff && num.ContainsKey(a.TerritoryId))
            .OrderBy(a => a.DateOut).Select(a => num[a.TerritoryId]).ToList();
        AddSection("Területek", ok: overdue.Count == 0,
            overdue.Count == 0 ? new[] { "Nincs lejárt terület (4 hónap)." }
                               : new[] { $"{overdue.Count} lejárt terület (4+ hónapja kint)", string.Join(", ", overdue.Take(15)) + (overdue.Count > 15 ? "…" : "") });
    }

    private async Task AddPersonDataAsync(ICongregationRepository repo, DateOnly today)
    {
        // People with Moved status are ignored. Names keep the order in which the repository
        // returns them, with at most 10 shown.
        var list = (await repo.GetAllPeopleAsync())
            .Where(p => p.Status != PersonStatus.Moved && string.IsNullOrWhiteSpace(p.Address))
            .Select(p => p.DisplayName).ToList();
        AddSection("Személyi adatok", ok: list.Count == 0,
            list.Count == 0 ? new[] { "Minden személynek megvan a címe." }
                            : new[] { $"{list.Count} személynél hiányzik a cím", string.Join(", ", list.Take(10)) + (list.Count > 10 ? "…" : "") });
    }

    /// <summary>
    /// Builds one warning block in TasksContainer. The header gets a check or exclamation mark and
    /// a green or red color from ok, and the detail lines are grey when ok and red otherwise.
    /// </summary>
    private void AddSection(string title, bool ok, IReadOnlyList<string> lines)
    {
        var section = new VerticalStackLayout { Spacing = 2 };
        section.Children.Add(new Label
        {
            Text = (ok ? "✔ " : "❗ ") + title,
            FontAttributes = FontAttributes.Bold, FontSize = FontScale.Get(14.5), TextColor = ok ? OkColor : IssueColor,
        });
        // Blank or whitespace-only lines are skipped, so callers can pass optional lines.
        foreach (var l in lines)
            if (!string.IsNullOrWhiteSpace(l))
                section.Children.Add(new Label { Text = l, FontSize = FontScale.Get(12.5), TextColor = ok ? Color.FromArgb("#555") : IssueColor });
        TasksContainer.Children.Add(section);
    }

    /// <summary>A hosszú programrész-címek rövidítése legfeljebb 22 karakterre.</summary>
    private static string Short(string title, string partType)
    {
        // Falls back to the part type when the title is blank. A 30-character title becomes its
        // first 22 characters plus an ellipsis, 23 characters in all.
        var label = string.IsNullOrWhiteSpace(title) ? partType : title;
        return label.Length <= 22 ? label : label[..22] + "…";
    }

    /// <summary>Gyors lépések — hivatkozások a gyakran használt felületekre (Shell-útvonalak).</summary>
    private void BuildQuickSteps()
    {
        // Built once from the constructor. The list of routes does not depend on the user's
        // permissions.
        QuickSteps.Children.Clear();
        AddQuickStep("Gyülekezeti megosztás (szinkron)", "Sharing");
        AddQuickStep("Életünk és szolgálatunk beütemezése", "LifeAndMinistrySchedule");
        AddQuickStep("Nyilvános előadások beütemezése", "PublicTalkSchedule");
        AddQuickStep("Feladatok beütemezése", "Feladatok");
        AddQuickStep("Takarítás beütemezése", "Takaritas");
        AddQuickStep("Területek kezelése", "Territories");
        AddQuickStep("Heti programterv", "HetiProgramterv");
        AddQuickStep("Nyomtatás / PDF export", "Print");
    }

    /// <summary>
    /// Adds a blue bulleted label that navigates when tapped. The route is prefixed with "//",
    /// which makes it an absolute Shell route.
    /// </summary>
    private void AddQuickStep(string text, string route)
    {
        var row = new Label
        {
            Text = "• " + text,
            FontSize = FontScale.Get(13), TextColor = Color.FromArgb("#1565C0"),
            LineBreakMode = LineBreakMode.WordWrap,
        };
        var tap = new TapGestureRecognizer();
        tap.Tapped += async (_, _) =>
        {
            // Navigation errors, such as a route that is not registered, are swallowed, so a tap
            // never crashes the page.
            try { await Shell.Current.GoToAsync($"//{route}"); }
            catch { /* a route-navigáció best-effort; a kezelő maradjon a helyén */ }
        };
        row.GestureRecognizers.Add(tap);
        QuickSteps.Children.Add(row);
    }
}
