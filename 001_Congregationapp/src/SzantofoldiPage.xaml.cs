/*
 * Builds and edits a schedule of recurring field-service meetings for a window from 28 days back
 * to 120 days ahead. LoadAsync reads people, groups, duty types, fixed weekly times, saved slot
 * assignments and circuit overseer visits from the repository and expands the weekly times day by
 * day into rows. BuildBody then draws those rows as grid cells, and SelectRow fills the header for
 * one row. The pick contexts and role pools built during loading are shared by the occurrence
 * editor and by automatic assignment, which rotates through each pool and saves the slots it
 * changes. After a saved times change, an occurrence edit or automatic assignment, LoadAsync runs
 * again, so rows, cells and lookups are rebuilt from storage rather than patched.
 */
using System.Collections.ObjectModel;
using Congregation.App.Storage;
using Congregation.Core.Entities;
using Congregation.Core.Events;
using Congregation.Core.FieldService;
using Congregation.Core.Scheduling;
using Congregation.Core.Storage;

namespace Congregation.App;

/// <summary>
/// Szántóföldi szolgálati összejövetelek. A fix heti időpontok alapján generált alkalmak listája,
/// alkalmanként három szerepkörrel (Vezető/Vendéglátó/Technikus). Körzetfelvigyázói látogatás idején
/// az alkalmak helyett egy értesítő sor jelenik meg. Automatikus beosztás a kiválasztott alkalomtól.
/// </summary>
public partial class SzantofoldiPage : ContentPage
{
    /// <summary>
    /// Duty types are matched by this exact name, ignoring case, and only in the Tasks section; a
    /// duty type stored under any other name leaves its role pool empty.
    /// </summary>
    internal const string ConductorDutyName = "Szántóföldi összejövetelek vezetése";
    internal const string TechnicianDutyName = "Technikus";
    /// <summary>
    /// The loaded window runs from today minus DaysBack through today plus DaysForward, both ends
    /// included; automatic assignment can only reach rows inside it.
    /// </summary>
    private const int DaysBack = 28;
    private const int DaysForward = 120;

    private readonly CongregationRepositoryProvider _repositoryProvider;

    private List<Person> _people = new();
    private AssignmentConfirmations _confirm = AssignmentConfirmations.Empty;
    private bool _requireConfirm = true;

    private List<ServiceGroup> _groups = new();
    /// <summary>
    /// Group id to name, used when building group labels for rows.
    /// </summary>
    private Dictionary<Guid, string> _groupName = new();
    private List<Person> _hosts = new();
    private List<Person> _conductorPool = new();
    private List<Person> _technicianPool = new();
    private List<FieldServiceMeetingTime> _times = new();

    /// <summary>
    /// Rows of the current window in date order, replaced on every load; notice rows and meeting
    /// rows share this list.
    /// </summary>
    private readonly ObservableCollection<SzantofoldiRow> _rows = new();
    /// <summary>
    /// Saved slot data keyed by date and start time; a row shows people and publish state only when
    /// its Date and StartTime match a key exactly.
    /// </summary>
    private readonly Dictionary<(DateOnly Date, TimeOnly Start), FieldServiceOccurrence> _assignments = new();
    /// <summary>
    /// Each row's labels, used to repaint selection colours and to find a row's Y position for
    /// scrolling; BuildBody rebuilds it, so its keys are always the current row objects.
    /// </summary>
    private readonly Dictionary<SzantofoldiRow, List<Label>> _rowCells = new();
    /// <summary>
    /// The publish cell of each meeting row; notice rows have no entry.
    /// </summary>
    private readonly Dictionary<SzantofoldiRow, Label> _publishCells = new();
    private DutyType? _conductorDuty;
    private DutyType? _technicianDuty;
    private PersonPickContext? _pickContext;
    /// <summary>
    /// Same people, groups, duties and history as _pickContext but with no meeting duty types; it
    /// is handed to the editor for the host role.
    /// </summary>
    private PersonPickContext? _hostPickContext;
    private SzantofoldiRow? _selectedRow;
    /// <summary>
    /// Raised only while SelectRow sets the combined switch, so code reading it can tell that
    /// change from a user's toggle.
    /// </summary>
    private bool _suppressCombinedToggle;

    public SzantofoldiPage(CongregationRepositoryProvider repositoryProvider)
    {
        InitializeComponent();
        _repositoryProvider = repositoryProvider;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            var repo = await _repositoryProvider.GetRepositoryAsync();
            var people = await repo.GetAllPeopleAsync();
            // Only active people are kept, sorted by last name, or by display name when the last
            // name is null.
            _people = people.Where(p => p.Status == PersonStatus.Active)
                .OrderBy(p => p.LastName ?? p.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();
            // Only confirmations stored under the field-service key prefix are loaded.
            var confirmations = await AssignmentConfirmations.LoadAsync(repo, "assign|Field|");
            _confirm = confirmations;

            var profile = await repo.GetCongregationProfileAsync();
            // A missing profile counts as not requiring confirmations, which turns the name
            // markers off.
            _requireConfirm = profile?.RequireAssignmentConfirmations ?? false;

            var groups = await repo.GetAllServiceGroupsAsync();
            _groups = groups.OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            _groupName = _groups.ToDictionary(g => g.Id, g => g.Name);

            var dutyTypes = await repo.GetAllDutyTypesAsync();
            _conductorDuty = dutyTypes.FirstOrDefault(d => d.Section == DutySection.Tasks &&
                                                           string.Equals(d.Name, ConductorDutyName, StringComparison.CurrentCultureIgnoreCase));
            _technicianDuty = dutyTypes.FirstOrDefault(d => d.Section == DutySection.Tasks &&
                                                            string.Equals(d.Name, TechnicianDutyName, StringComparison.CurrentCultureIgnoreCase));

            // Must run after both duty types are looked up, because it reads their names for the
            // history, and before DutyHolders, which returns an empty pool while _pickContext is
            // null.
            await BuildPickContextAsync(repo);
            _hosts = _people.Where(p => p.CanHostFieldService).ToList();
            _conductorPool = DutyHolders(_conductorDuty);
            _technicianPool = DutyHolders(_technicianDuty);

            var times = await repo.GetAllFieldServiceMeetingTimesAsync();
            _times = times.ToList();

            var today = DateOnly.FromDateTime(DateTime.Today);
            var from = today.AddDays(-DaysBack);
            var to = today.AddDays(DaysForward);
            // Cleared first so slots from an earlier window do not linger; if two stored
            // assignments share a date and start time, the later one wins.
            _assignments.Clear();
            foreach (var a in await repo.GetFieldServiceAssignmentsInRangeAsync(from, to))
                _assignments[(a.Date, a.StartTime)] = new FieldServiceOccurrence(a.ConductorId, a.HostId, a.TechnicianId, a.Note, a.Published, a.Combined);
            var coVisits = (await repo.GetAllCongregationEventsAsync()).Where(e => e.Type == CongregationEventType.CircuitOverseerVisit).ToList();

            _rows.Clear();
            var coVisitsAdded = new HashSet<Guid>();
            for (var date = from; date <= to; date = date.AddDays(1))
            {
                // A day inside a circuit overseer visit yields no meeting rows. The first such day
                // adds one notice row for the whole visit, dated at the visit's start, which may
                // lie before the window; the set keeps later days of that visit from adding
                // another.
                var coVisit = CongregationEventRules.CircuitOverseerForDate(coVisits, date);
                if (coVisit is not null)
                {
                    if (coVisitsAdded.Add(coVisit.Id))
                        _rows.Add(new SzantofoldiRow
                        {
                            Date = coVisit.StartDate,
                            StartTime = TimeOnly.MinValue,
                            DateLabel = FormatDate(coVisit.StartDate),
                            TimeLabel = "",
                            Groups = "",
                            IsCoVisitNotice = true,
                            CoVisitMessage = CongregationEventRules.FieldServiceCoVisitNotice(coVisit)
                        });
                    continue;
                }

                var timesOfDay = _times.Where(t => t.DayOfWeek == date.DayOfWeek).ToList();
                // If any time of the day has a saved combined assignment, only the first such time
                // is shown and the day's other times are hidden; for example two morning times
                // with the second combined give one row at the second time, labelled as combined
                // instead of with group names.
                var combinedSlot = timesOfDay.FirstOrDefault(t =>
                    _assignments.TryGetValue((date, t.StartTime), out var combinedOccurrence) && combinedOccurrence.Combined);
                var visibleTimes = combinedSlot is null ? timesOfDay : new List<FieldServiceMeetingTime> { combinedSlot };
                foreach (var time in visibleTimes)
                {
                    _assignments.TryGetValue((date, time.StartTime), out var a);
                    var combined = a.Combined;
                    _rows.Add(new SzantofoldiRow
                    {
                        Date = date,
                        StartTime = time.StartTime,
                        DateLabel = FormatDate(date),
                        TimeLabel = time.StartTime.ToString("H:mm", System.Globalization.CultureInfo.InvariantCulture),
                        Groups = combined ? "Összevont" : GroupsLabel(time.GroupIds),
                        Conductor = NameOrDash(a.ConductorId, AssignmentConfirmations.KeyField(date, time.StartTime, "Conductor")),
                        Host = HostLabel(a.HostId, AssignmentConfirmations.KeyField(date, time.StartTime, "Host")),
                        Technician = NameOrDash(a.TechnicianId, AssignmentConfirmations.KeyField(date, time.StartTime, "Technician"))
                    });
                }
            }

            // The first row dated after today, or today at or after the current clock time; rows
            // are already in date order, so this is the earliest upcoming one. A notice row
            // carries midnight as its time, so one dated today is passed over once the day has
            // begun.
            var now = TimeOnly.FromDateTime(DateTime.Now);
            var next = _rows.FirstOrDefault(r => r.Date > today || (r.Date == today && r.StartTime >= now));
            if (next is not null)
                next.IsNextOccurrence = true;

            BuildBody();
            StatusLabel.Text = _times.Count == 0
                ? "Állíts be időpontokat fent."
                : $"{_rows.Count} alkalom";

            // With nothing upcoming, the last row is selected instead; with no rows at all, the
            // header is reset below.
            var toSelect = next ?? _rows.LastOrDefault();
            if (toSelect is not null)
            {
                SelectRow(toSelect);
                // Scrolling is dispatched so it runs after the current work, when the new cells
                // have a laid-out Y; it keeps a 40-unit margin above the row, and any error while
                // scrolling is ignored.
                Dispatcher.Dispatch(async () =>
                {
                    try
                    {
                        if (_rowCells.TryGetValue(toSelect, out var cells) && cells.Count > 0)
                            await BodyScroll.ScrollToAsync(0, Math.Max(0, cells[0].Y - 40), false);
                    }
                    catch
                    {
                    }
                });
            }
            else
            {
                // No rows: the header shows a prompt, all roles show a dash and editing is
                // disabled.
                _selectedRow = null;
                SelectedLabel.Text = "Válassz egy alkalmat a listából.";
                GroupsDayLabel.Text = "";
                ConductorValue.Text = HostValue.Text = TechnicianValue.Text = "—";
                EditButton.IsEnabled = false;
                CombinedRow.IsVisible = false;
                RolesGrid.IsVisible = true;
            }
        }
        catch (Exception ex)
        {
            StatusLabel.Text = "Hiba: " + ex.Message;
        }
    }

    /// <summary>
    /// Returns the active people who hold the given duty type. If the duty type was not found by
    /// its exact name within the Tasks section (where a duty type saved without a section is stored),
    /// the pool is empty and that role is never
    /// auto-assigned.
    /// </summary>
    private List<Person> DutyHolders(DutyType? duty)
    {
        if (duty is not null && _pickContext is not null)
            return _people.Where(p => _pickContext.DutyTypeIdsByPerson.GetValueOrDefault(p.Id, new HashSet<Guid>()).Contains(duty.Id)).ToList();
        return new List<Person>();
    }

    private async Task BuildPickContextAsync(ICongregationRepository repo)
    {
        // Group names are read again here; a person whose group id matches no stored group gets no
        // group name.
        var groups = await repo.GetAllServiceGroupsAsync();
        var groupName = groups.ToDictionary(g => g.Id, g => g.Name);
        var groupByPerson = new Dictionary<Guid, string>();
        foreach (var p in _people)
            if (p.ServiceGroupId is { } gid && groupName.TryGetValue(gid, out var name))
                groupByPerson[p.Id] = name;

        var assignments = await repo.GetAllPersonDutyTypeAssignmentsAsync();
        // Duty assignments grouped by person; a repeated person and duty pair collapses in the
        // set.
        var dutyByPerson = new Dictionary<Guid, HashSet<Guid>>();
        foreach (var a in assignments)
        {
            if (!dutyByPerson.TryGetValue(a.PersonId, out var set))
            {
                set = new HashSet<Guid>();
                dutyByPerson[a.PersonId] = set;
            }
            set.Add(a.DutyTypeId);
        }

        // Every absence per person as start, end and reason; Restrict treats both ends as
        // inclusive.
        var unavailability = new Dictionary<Guid, List<(DateOnly, DateOnly, string?)>>();
        foreach (var u in await repo.GetAllUnavailabilityAsync())
        {
            if (!unavailability.TryGetValue(u.PersonId, out var list))
            {
                list = new List<(DateOnly, DateOnly, string?)>();
                unavailability[u.PersonId] = list;
            }
            list.Add((u.DateRangeStart, u.DateRangeEnd, u.Reason));
        }

        var today = DateOnly.FromDateTime(DateTime.Today);
        // The history covers two years back to one year ahead, wider than the displayed window, so
        // it also sees slots that are not shown.
        var everything = await repo.GetFieldServiceAssignmentsInRangeAsync(today.AddYears(-2), today.AddYears(1));
        var history = FieldServiceHistory.Build(everything, _conductorDuty?.Name, _technicianDuty?.Name);

        // Only the duty types that were found by name are passed on.
        var meetingDutyTypes = new[] { _conductorDuty, _technicianDuty }.Where(d => d is not null).Cast<DutyType>().ToList();

        _pickContext = new PersonPickContext
        {
            People = _people,
            GroupNameByPerson = groupByPerson,
            DutyTypeIdsByPerson = dutyByPerson,
            MeetingDutyTypes = meetingDutyTypes,
            History = history,
            Unavailability = unavailability
        };
        _hostPickContext = new PersonPickContext
        {
            People = _people,
            GroupNameByPerson = groupByPerson,
            DutyTypeIdsByPerson = dutyByPerson,
            MeetingDutyTypes = Array.Empty<DutyType>(),
            History = history,
            Unavailability = unavailability
        };
    }

    private async void OnEditTimesClicked(object? sender, EventArgs e)
    {
        var repo = await _repositoryProvider.GetRepositoryAsync();
        var allTimes = await repo.GetAllFieldServiceMeetingTimesAsync();
        var dialog = new FieldServiceTimesPage(_repositoryProvider, allTimes, _groups);
        var saved = await dialog.ShowAsync(Navigation);
        // A cancelled dialog keeps the current rows without reloading.
        if (!saved)
            return;
        await LoadAsync();
    }

    private async void OnAutoAssignClicked(object? sender, EventArgs e)
    {
        if (_rows.Count == 0)
        {
            await DisplayAlert("Automatikus beosztás", "Nincs alkalom. Állíts be fix heti időpontokat.", "OK");
            return;
        }

        // The dialog is given the size of each role pool.
        var dialog = new FieldServiceAutoAssignPage(_conductorPool.Count, _hosts.Count, _technicianPool.Count);
        var request = await dialog.ShowAsync(Navigation);
        if (request is null)
            return;

        var assigned = await AutoAssignAsync(request);
        await LoadAsync();
        // Set after the reload, so it replaces the row count that LoadAsync writes.
        StatusLabel.Text = $"{assigned} alkalom automatikusan beosztva.";
    }

    private async Task<int> AutoAssignAsync(FieldServiceAutoAssignResult options)
    {
        // Starts from the selected row's date, even a notice row's, or today, and ends before
        // startDate plus Months; for example one month from the 10th covers through the 9th of the
        // next month.
        var startDate = _selectedRow?.Date ?? DateOnly.FromDateTime(DateTime.Today);
        var endDate = startDate.AddMonths(options.Months);

        // Only existing rows are targeted, so dates beyond the loaded window are never assigned
        // even when Months reaches further.
        var targets = _rows.Where(r => !r.IsCoVisitNotice && r.Date >= startDate && r.Date < endDate)
            .OrderBy(r => r.Date).ThenBy(r => r.StartTime).ToList();

        var repo = await _repositoryProvider.GetRepositoryAsync();
        // One counter per role is shared across all target slots and advances only when someone is
        // picked; each slot takes the counter modulo its own narrowed pool, so counter 4 with
        // three people picks index 1. Because pools differ per day, a counter value does not map
        // to a fixed person.
        int conductorIndex = 0, hostIndex = 0, technicianIndex = 0;
        int count = 0;
        foreach (var row in targets)
        {
            _assignments.TryGetValue((row.Date, row.StartTime), out var a);
            var time = TimeForRow(row);
            var combined = a.Combined;
            // Combined days and times that name no group allow anyone.
            var allowed = AllowedForDay(time, combined);

            var conductor = a.ConductorId;
            var host = a.HostId;
            var technician = a.TechnicianId;

            // With KeepExisting only empty roles are filled, otherwise each selected role is
            // overwritten; an empty narrowed pool leaves the current value.
            if (options.AssignConductor && (!options.KeepExisting || a.ConductorId is null))
            {
                var pool = Restrict(_conductorPool, allowed, row.Date);
                if (pool.Count > 0)
                    conductor = pool[conductorIndex++ % pool.Count].Id;
            }
            if (options.AssignHost && (!options.KeepExisting || a.HostId is null))
            {
                var pool = Restrict(_hosts, allowed, row.Date);
                if (pool.Count > 0)
                    host = pool[hostIndex++ % pool.Count].Id;
            }
            if (options.AssignTechnician && (!options.KeepExisting || a.TechnicianId is null))
            {
                var pool = Restrict(_technicianPool, allowed, row.Date);
                if (pool.Count > 0)
                    technician = pool[technicianIndex++ % pool.Count].Id;
            }

            // Unchanged slots are neither saved nor counted, so the result is the number of slots
            // written.
            if (conductor == a.ConductorId && host == a.HostId && technician == a.TechnicianId)
                continue;

            // Note, published flag and combined flag are carried over unchanged.
            var assignment = new FieldServiceOccurrence(conductor, host, technician, a.Note, a.Published, a.Combined);
            await SaveOccurrenceAsync(row.Date, row.StartTime, assignment, repo);
            count++;
        }
        return count;
    }

    /// <summary>
    /// The pool narrowed to the people allowed that day (a null set means no restriction) and not
    /// away on <paramref name="date"/>.
    /// </summary>
    private List<Person> Restrict(List<Person> pool, IReadOnlySet<Guid>? allowed, DateOnly date) =>
        pool.Where(p => (allowed is null || allowed.Contains(p.Id))
            && !(_pickContext?.Unavailability.GetValueOrDefault(p.Id)?.Any(u => u.Start <= date && date <= u.End) ?? false)).ToList();

    private static string FormatDate(DateOnly d) =>
        d.ToString("yyyy. MM. dd.", System.Globalization.CultureInfo.InvariantCulture) + " " + DayNames[(int)d.DayOfWeek];

    private string GroupsLabel(List<Guid> ids) =>
        ids.Count == 0 ? "—" : FieldServiceGroupLabel.Format(ids, _groups, _groupName);

    private string NameOrDash(Guid? id, string key)
    {
        // Guid.Empty counts as no one, matching the empty id used for an unassigned role in
        // SyncFieldConfirmationsAsync; a person who is not among the active people also shows a
        // dash.
        var person = id is { } v && v != Guid.Empty ? _people.FirstOrDefault(p => p.Id == v) : null;
        return person is null ? "—" : MarkPrefix(key, person.Id) + person.DisplayName;
    }

    /// <summary>The host's name with the address ("Name — Address") where one is set.</summary>
    private string HostLabel(Guid? id, string key)
    {
        var host = id is { } v && v != Guid.Empty ? _people.FirstOrDefault(p => p.Id == v) : null;
        if (host is null)
            return "—";
        var line = string.IsNullOrWhiteSpace(host.Address) ? host.DisplayName : $"{host.DisplayName} — {host.Address}";
        return MarkPrefix(key, host.Id) + line;
    }

    /// <summary>The confirmation marker before a name, only where the congregation asks for confirmations.</summary>
    private string MarkPrefix(string key, Guid personId) =>
        _requireConfirm ? AssignmentConfirmations.Marker(_confirm.Status(key, personId)).Icon + " " : "";

    /// <summary>
    /// Matches the weekly time by weekday and start time.
    /// </summary>
    private FieldServiceMeetingTime? TimeForRow(SzantofoldiRow row) =>
        _times.FirstOrDefault(t => t.DayOfWeek == row.Date.DayOfWeek && t.StartTime == row.StartTime);

    /// <summary>
    /// The people of the time's groups; null (anyone) when the time names no group or the day is
    /// combined (all groups together).
    /// </summary>
    private IReadOnlySet<Guid>? AllowedForDay(FieldServiceMeetingTime? time, bool combined)
    {
        if (time is null || combined || time.GroupIds.Count == 0)
            return null;
        // People whose group is one of the time's groups; people without a group are left out.
        return _people.Where(p => p.ServiceGroupId is { } g && time.GroupIds.Contains(g)).Select(p => p.Id).ToHashSet();
    }

    private Color SecondaryText =>
        AppResource<Color>(Application.Current?.RequestedTheme == AppTheme.Dark ? "TextSecondaryDark" : "TextSecondaryLight");

    /// <summary>One grid row per list row: publish cell, date, time, groups, the three roles; a notice spans them.</summary>
    private void BuildBody()
    {
        // Grid children, row definitions and both cell maps are cleared together, so no cell of an
        // old row survives.
        BodyGrid.Children.Clear();
        BodyGrid.RowDefinitions.Clear();
        _rowCells.Clear();
        _publishCells.Clear();
        for (int i = 0; i < _rows.Count; i++)
        {
            var row = _rows[i];
            BodyGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var cells = new List<Label>();
            if (row.IsCoVisitNotice)
            {
                var notice = BodyCell(row, $"{row.DateLabel} — {row.CoVisitMessage}");
                notice.FontAttributes = FontAttributes.Italic;
                // The notice starts at column 1 and spans six columns, leaving the publish column
                // empty.
                BodyGrid.Add(notice, 1, i);
                Grid.SetColumnSpan(notice, 6);
                cells.Add(notice);
            }
            else
            {
                _assignments.TryGetValue((row.Date, row.StartTime), out var occ);
                var publish = BodyCell(row, occ.Published ? "☑" : "☐");
                publish.TextColor = occ.Published ? AppResource<Color>("Success") : SecondaryText;
                publish.HorizontalTextAlignment = TextAlignment.Center;
                // Removes the select tap that BodyCell added, so tapping this cell only toggles
                // publishing and does not select the row.
                publish.GestureRecognizers.Clear();
                var tap = new TapGestureRecognizer();
                tap.Tapped += async (_, _) => await TogglePublishAsync(row);
                publish.GestureRecognizers.Add(tap);
                _publishCells[row] = publish;
                // Text order matches columns 1 to 6, after the publish cell in column 0.
                string[] texts = { row.DateLabel, row.TimeLabel, row.Groups, row.Conductor, row.Host, row.Technician };
                cells.Add(publish);
                cells.AddRange(texts.Select(t => BodyCell(row, t)));
                for (int c = 0; c < cells.Count; c++)
                    BodyGrid.Add(cells[c], c, i);
            }
            _rowCells[row] = cells;
        }
        EmptyLabel.IsVisible = _rows.Count == 0;
    }

    /// <summary>A table cell in the row's colour; a tap selects the row.</summary>
    private Label BodyCell(SzantofoldiRow row, string text)
    {
        var label = new Label { Text = text, Padding = new Thickness(6, 8), BackgroundColor = row.RowBackground, LineBreakMode = LineBreakMode.TailTruncation };
        label.SetDynamicResource(Label.FontSizeProperty, "Fs13");
        var tap = new TapGestureRecognizer();
        tap.Tapped += (_, _) => SelectRow(row);
        label.GestureRecognizers.Add(tap);
        return label;
    }

    /// <summary>Marks the row selected and shows its date, groups, roles and combined switch in the header.</summary>
    private void SelectRow(SzantofoldiRow row)
    {
        if (_selectedRow is not null)
            _selectedRow.IsSelected = false;
        _selectedRow = row;
        row.IsSelected = true;
        // Every cell is repainted from its row's RowBackground after the flags change, because
        // both the previous and the new selection change.
        foreach (var (r, cells) in _rowCells)
            foreach (var cell in cells)
                cell.BackgroundColor = r.RowBackground;

        SelectedLabel.Text = row.IsCoVisitNotice ? row.DateLabel : $"{row.DateLabel} {row.TimeLabel}";
        GroupsDayLabel.Text = row.IsCoVisitNotice ? row.CoVisitMessage : row.Groups;
        RolesGrid.IsVisible = !row.IsCoVisitNotice;
        CombinedRow.IsVisible = !row.IsCoVisitNotice;
        EditButton.IsEnabled = !row.IsCoVisitNotice;
        ConductorValue.Text = row.Conductor;
        HostValue.Text = row.Host;
        TechnicianValue.Text = row.Technician;
        _assignments.TryGetValue((row.Date, row.StartTime), out var occ);
        _suppressCombinedToggle = true;
        // Shows the selected slot's combined flag.
        CombinedSwitch.IsToggled = occ.Combined;
        _suppressCombinedToggle = false;
    }

    private async void OnEditOccurrence(object? sender, EventArgs e)
    {
        // Works only for a selected meeting row and once both pick contexts have been built.
        if (_selectedRow is not { IsCoVisitNotice: false } row || _pickContext is null || _hostPickContext is null)
            return;
        _assignments.TryGetValue((row.Date, row.StartTime), out var occ);
        // When the day places no group limit, the limit is widened to every active person, so the
        // editor always gets a set.
        var allowed = AllowedForDay(TimeForRow(row), occ.Combined) ?? _people.Select(p => p.Id).ToHashSet();
        var page = new FieldServiceOccurrenceEditPage(_repositoryProvider, row.Date, row.StartTime,
            $"{row.DateLabel} {row.TimeLabel}", row.Groups, _pickContext, _hostPickContext, _conductorDuty,
            _technicianDuty, _hosts, allowed, WeekAssignments(row.Date, row.StartTime), occ);
        await page.ShowAsync(Navigation);
        await LoadAsync();
        // LoadAsync creates new row objects, so the old reference is stale; the slot is found
        // again by date and start time and reselected if it is still in the window.
        var again = _rows.FirstOrDefault(r => r.Date == row.Date && r.StartTime == row.StartTime);
        if (again is not null)
            SelectRow(again);
    }

    /// <summary>Each person's other field-service roles in the same week, for the picker's same-week marks.</summary>
    private Dictionary<Guid, List<string>> WeekAssignments(DateOnly date, TimeOnly time)
    {
        // Weeks begin on Monday; the slot being edited is skipped, and only assignments in the
        // loaded window are seen.
        var monday = WeekPublishState.MondayOf(date);
        var result = new Dictionary<Guid, List<string>>();
        foreach (var ((d, t), o) in _assignments)
        {
            if (WeekPublishState.MondayOf(d) != monday || (d == date && t == time))
                continue;
            // Empty roles are skipped; each entry gives the role, date and start time.
            foreach (var (id, role) in new[] { (o.ConductorId, "Levezető"), (o.HostId, "Helyszín"), (o.TechnicianId, "Technikus") })
                if (id is { } v)
                    (result.TryGetValue(v, out var list) ? list : result[v] = new List<string>())
                        .Add($"{role}: {FormatDate(d)} {t:H:mm}");
        }
        return result;
    }

    /// <summary>Points the three role confirmations of the slot at its people; active only while published.</summary>
    private async Task SyncFieldConfirmationsAsync(ICongregationRepository repo, DateOnly date, TimeOnly time, FieldServiceOccurrence occ)
    {
        (string Role, Guid? Id, string What)[] roles =
        [
            ("Conductor", occ.ConductorId, "Levezető (szántóföldi)"),
            ("Host", occ.HostId, "Helyszín (szántóföldi)"),
            ("Technician", occ.TechnicianId, "Technikus (szántóföldi)"),
        ];
        foreach (var (role, id, what) in roles)
        {
            // One confirmation key per date, start time and role.
            var key = AssignmentConfirmations.KeyField(date, time, role);
            try
            {
                // An unassigned role is passed as Guid.Empty, together with the slot's published
                // flag.
                await AssignmentConfirmations.SetAssignmentAsync(repo, key, id ?? Guid.Empty, what, date,
                    Congregation.App.Onboarding.OnboardingState.MyPersonId, occ.Published);
            }
            catch
            {
                // A failed confirmation does not undo the saved assignment.
            }
            // The local cache is updated even when the storage call failed, so the markers show
            // the new assignment until the next load reads stored confirmations again.
            _confirm.NoteAssigned(key, id ?? Guid.Empty, occ.Published);
        }
    }
}
