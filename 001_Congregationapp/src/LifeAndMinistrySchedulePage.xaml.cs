#nullable enable
using System.Collections.ObjectModel;
using System.Globalization;
using Congregation.App.Storage;
using Congregation.Core.Entities;
using Congregation.Core.LifeAndMinistry;
using Congregation.Core.MeetingWorkbook;
using Congregation.Core.Scheduling;

namespace Congregation.App;

/// <summary>
/// Scheduling screen for Life and Ministry Meeting.
/// </summary>
public partial class LifeAndMinistrySchedulePage : ContentPage
{
    private const int WeeksBack = 8, WeeksForward = 26;

    private readonly CongregationRepositoryProvider _repositoryProvider;
    private AssignmentConfirmations _confirm = AssignmentConfirmations.Empty;
    private bool _requireConfirm;
    private readonly MeetingWorkbookWebImporter _importer;
    private List<Person> _people = new();
    private List<string> _localNeedsTitles = new();
    private IReadOnlyList<CongregationEvent> _events = Array.Empty<CongregationEvent>();
    private PersonPickContext? _pickContext;
    private DateOnly? _selectedWeek;
    private LifeAndMinistryMeeting? _meeting;
    private bool _suppress;
    private bool _currentMidweekPublished;
    private string _weekDateLabel = "";
    private bool _dirty;
    private int _saveGeneration;

    // Months whose weeks are currently expanded in the list.
    private readonly HashSet<(int Year, int Month)> _expanded = new();
    private readonly List<LamWeekItem> _allWeeks = new();
    private readonly ObservableCollection<object> _rows = new();

    private readonly SemaphoreSlim _saveLock = new(1, 1);

    public LifeAndMinistrySchedulePage(
        CongregationRepositoryProvider repositoryProvider,
        MeetingWorkbookWebImporter importer)
    {
        InitializeComponent();
        _repositoryProvider = repositoryProvider;
        _importer = importer;
        // The XAML's templates are empty placeholders; the rows are built in code.
        WeeksList.ItemTemplate = new LamRowTemplateSelector { MonthTemplate = CreateMonthHeaderTemplate(), WeekTemplate = CreateWeekItemTemplate() };
        BindableLayout.SetItemTemplate(TreasuresList, CreatePartRowTemplate());
        BindableLayout.SetItemTemplate(MinistryList, new DataTemplate(LoadPartRowTemplate));
        BindableLayout.SetItemTemplate(LivingList, new DataTemplate(LoadPartRowTemplate));
        WeeksList.ItemsSource = _rows;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await LoadAsync();
    }

    protected override async void OnDisappearing()
    {
        base.OnDisappearing();
        await FlushAsync();
    }

    // --- Loading ---

    private async Task LoadAsync()
    {
        try
        {
            var repo = await _repositoryProvider.GetRepositoryAsync();
            _people = (await repo.GetAllPeopleAsync())
                .OrderBy(p => p.LastName ?? p.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();
            _confirm = await AssignmentConfirmations.LoadAsync(repo);
            var repoProfile = await repo.GetCongregationProfileAsync();
            _requireConfirm = repoProfile?.RequireAssignmentConfirmations ?? false;
            var topics = await repo.GetAllLocalNeedsTopicsAsync();
            _localNeedsTitles = topics.Select(t => t.Title).Where(t => !string.IsNullOrWhiteSpace(t))
                .OrderBy(t => t, StringComparer.CurrentCultureIgnoreCase).ToList();
            var allEvents = await repo.GetAllCongregationEventsAsync();
            _events = allEvents;
            await BuildPickContextAsync(repo);
            // Monday-started weeks: eight weeks back, 26 weeks forward.
            var today = DateOnly.FromDateTime(DateTime.Today);
            // DayOfWeek counts Sunday as 0, so adding 6 mod 7 gives days since Monday; on a Sunday
            // this steps back 6 days, on a Monday 0.
            var thisMonday = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
            // These offsets repeat WeeksBack and WeeksForward as literals, so changing the
            // constants alone does not change the range.
            var first = thisMonday.AddDays(-8 * 7);
            var last = thisMonday.AddDays(26 * 7);
            var meetings = await repo.GetLifeAndMinistryMeetingsInRangeAsync(first, last);
            // ToDictionary throws on a duplicate WeekStart, which the catch below turns into an
            // error line in the status label instead of a list.
            var byDate = meetings.ToDictionary(m => m.WeekStart);
            // Captured before the list is rebuilt so a reload keeps the user on the week they had
            // open rather than jumping back to this week.
            var previously = _selectedWeek ?? thisMonday;

            _allWeeks.Clear();
            // The loop steps from a Monday by whole weeks, so every generated date is a Monday and
            // matches stored WeekStart keys only if those are Mondays too.
            for (var d = first; d <= last; d = d.AddDays(7))
            {
                byDate.TryGetValue(d, out var m);
                var raw = m?.WeekLabel;
                // A stored label that is null or empty falls back to the short date, so every row
                // has visible text.
                var label = raw != null && raw.Length > 0 ? StripReading(raw) : ScheduleFormatting.FormatShortDate(d);
                _allWeeks.Add(new LamWeekItem(d, label, m != null));
            }

            // Initially expand the current month and the next.
            if (_expanded.Count == 0)
            {
                // AddMonths keeps the day where it can, so from a Monday on Jan 31 this lands on
                // Feb 28 or 29 and still names the next calendar month.
                var next = thisMonday.AddMonths(1);
                _expanded.Add((thisMonday.Year, thisMonday.Month));
                _expanded.Add((next.Year, next.Month));
            }
            BuildRows();
            StatusLabel.Text = $"{_allWeeks.Count} hét · {byDate.Count} programmal";
            var importedAt = _importer.LastAutoImportUtc;
            if (importedAt is not null)
            {
                var local = importedAt.Value.ToLocalTime();
                var summary = _importer.LastAutoImportSummary;
                if (!string.IsNullOrEmpty(summary))
                {
                    StatusLabel.Text += $"\nAuto. frissítés ({local:yyyy.MM.dd}): {summary}";
                }
            }
            // Prefer the previously selected week, otherwise the first week from this one on.
            var toSelect = _allWeeks.FirstOrDefault(x => x.WeekStart == previously)
                           ?? _allWeeks.FirstOrDefault(x => x.WeekStart >= thisMonday);
            if (toSelect is not null)
            {
                // The month of the chosen week is forced open, otherwise its row would not exist
                // in the list to be selected.
                _expanded.Add((toSelect.WeekStart.Year, toSelect.WeekStart.Month));
                // The rows are rebuilt after the forced expansion so the selected row is the same
                // object as the one in the collection.
                BuildRows();
                var rowToSelect = _rows.OfType<LamWeekItem>().FirstOrDefault(x => x.WeekStart == toSelect.WeekStart);
                if (rowToSelect is not null)
                {
                    WeeksList.SelectedItem = rowToSelect;
                    // Scrolling is deferred through the dispatcher so it runs after the list has
                    // taken in the rebuilt rows.
                    Dispatcher.Dispatch(() => WeeksList.ScrollTo(rowToSelect, null, ScrollToPosition.Center, false));
                }
            }
        }
        catch (Exception ex)
        {
            StatusLabel.Text = "Hiba: " + ex.Message;
        }
    }

    private async Task BuildPickContextAsync(Congregation.Core.Storage.ICongregationRepository repo)
    {
        var groups = (await repo.GetAllServiceGroupsAsync())
            .ToDictionary(g => g.Id, g => g.Name);
        var groupByPerson = new Dictionary<Guid, string?>();
        foreach (var p in _people)
        {
            // A person whose group id has no matching group gets no entry, which is not the same
            // as an entry holding null.
            if (p.ServiceGroupId is { } gid && groups.TryGetValue(gid, out var name))
                groupByPerson[p.Id] = name;
        }
        var duties = await repo.GetAllPersonDutyTypeAssignmentsAsync();
        var dutyByPerson = new Dictionary<Guid, HashSet<Guid>>();
        foreach (var d in duties)
        {
            if (!dutyByPerson.TryGetValue(d.PersonId, out var set))
            {
                set = new HashSet<Guid>();
                dutyByPerson[d.PersonId] = set;
            }
            set.Add(d.DutyTypeId);
        }
        var dutyTypes = await repo.GetAllDutyTypesAsync();
        // Only the midweek meeting's duties are offered here, ordered by section first and then by
        // name.
        var meetingDuties = dutyTypes
            .Where(d => d.Section is DutySection.MidweekTreasures or DutySection.MidweekMinistry or DutySection.MidweekLiving)
            .OrderBy(d => (int)d.Section).ThenBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        var unavailability = new Dictionary<Guid, List<(DateOnly Start, DateOnly End, string Reason)>>();
        foreach (var u in await repo.GetAllUnavailabilityAsync())
        {
            if (!unavailability.TryGetValue(u.PersonId, out var list))
            {
                list = new List<(DateOnly, DateOnly, string)>();
                unavailability[u.PersonId] = list;
            }
            list.Add((u.DateRangeStart, u.DateRangeEnd, u.Reason));
        }
        var today = DateOnly.FromDateTime(DateTime.Today);
        // The history reaches two years back and one year ahead, which is wider than the visible
        // week range.
        var history = await repo.GetLifeAndMinistryMeetingsInRangeAsync(today.AddYears(-2), today.AddYears(1));
        _pickContext = new PersonPickContext
        {
            People = _people, GroupNameByPerson = groupByPerson, DutyTypeIdsByPerson = dutyByPerson,
            MeetingDutyTypes = meetingDuties,
            History = LifeAndMinistryHistory.Build(history), Unavailability = unavailability,
        };
    }

    private void BuildRows()
    {
        _rows.Clear();
        // GroupBy keeps the first-seen order, so months appear in date order because the weeks are
        // added in date order.
        foreach (var group in _allWeeks.GroupBy(w => (w.WeekStart.Year, w.WeekStart.Month)))
        {
            var open = _expanded.Contains(group.Key);
            // Month is 1 to 12, so subtracting 1 indexes a twelve-entry name table.
            var name = $"{group.Key.Year}. {HungarianMonths[group.Key.Month - 1]}";
            _rows.Add(new LamMonthHeader(group.Key.Year, group.Key.Month, (open ? ChevronDown : ChevronRight) + " " + name, open));
            // A collapsed month shows only its header row.
            if (!open) continue;
            foreach (var w in group) _rows.Add(w);
        }
    }

    // --- Whole-week editing ---

    // Fill every picker / list from a Life and Ministry meeting row.
    private void PopulateEditor(LifeAndMinistryMeeting meeting, LamWeekItem item)
    {
        // The flag is raised while the controls are filled, so change handlers that check it do
        // not treat the loading as a user edit.
        _suppress = true;
        try
        {
            WeekHeader.Text = meeting.WeekLabel is { Length: > 0 } label ? StripReading(label) : item.Label;
            _weekDateLabel = WeekHeader.Text;
            BibleReadingLabel.Text = meeting.BibleReading is { Length: > 0 } reading ? "Heti Bibliaolvasás: " + reading : "";
            BibleReadingLabel.IsVisible = BibleReadingLabel.Text.Length > 0;
            OpeningSongEntry.Text = meeting.OpeningSong?.ToString(CultureInfo.InvariantCulture) ?? "";
            MiddleSongEntry.Text = meeting.MiddleSong?.ToString(CultureInfo.InvariantCulture) ?? "";
            ClosingSongEntry.Text = meeting.ClosingSong?.ToString(CultureInfo.InvariantCulture) ?? "";
            DraftCheck.IsChecked = _currentMidweekPublished;
            ChairmanButton.Text = NameOf(meeting.ChairmanId, AssignmentConfirmations.KeyEletunkRole(meeting.WeekStart, "Chairman"));
            OpeningPrayerButton.Text = NameOf(meeting.OpeningPrayerId, AssignmentConfirmations.KeyEletunkRole(meeting.WeekStart, "OpeningPrayer"));
            ClosingPrayerButton.Text = NameOf(meeting.ClosingPrayerId, AssignmentConfirmations.KeyEletunkRole(meeting.WeekStart, "ClosingPrayer"));
            // Display numbers run across all sections in Ordinal order, so numbering continues
            // from one section into the next instead of restarting.
            var rows = meeting.Parts.OrderBy(p => p.Ordinal).Select((p, i) => MakeRow(p, i + 1)).ToList();
            BindableLayout.SetItemsSource(TreasuresList, rows.Where(r => r.Part.Section == MeetingSection.Treasures).ToList());
            BindableLayout.SetItemsSource(MinistryList, rows.Where(r => r.Part.Section == MeetingSection.Ministry).ToList());
            BindableLayout.SetItemsSource(LivingList, rows.Where(r => r.Part.Section == MeetingSection.ChristianLiving).ToList());
            // Cleared last, so the values set above are not taken as unsaved changes.
            _dirty = false;
        }
        finally
        {
            _suppress = false;
        }
    }

    private LamPartRow MakeRow(LifeAndMinistryPart part, int displayNumber)
    {
        var isLiza = LifeAndMinistryDuties.IsCbs(part);
        // Ministry parts, and parts that IsCbs reports true for, get a second person, labelled as
        // reader for the latter.
        var hasAssistant = part.Section == MeetingSection.Ministry || isLiza;
        var editable = part.Section is MeetingSection.Ministry or MeetingSection.ChristianLiving;
        IReadOnlyList<string>? options = null; int taskIndex = 0;
        if (editable)
        {
            var current = isLiza ? "Gyülekezeti BT" : string.IsNullOrWhiteSpace(part.PartType) ? part.Title : part.PartType;
            var builtins = part.Section == MeetingSection.Ministry ? MinistryTaskTypes : LivingTaskTypes;
            var list = new List<string>();
            // A task type that is not among the built-in types is put first, so the current value
            // can still be shown and chosen.
            if (current.Length > 0 && !builtins.Contains(current, StringComparer.CurrentCultureIgnoreCase))
                list.Add(current);
            list.AddRange(builtins);
            options = list;
            // FindIndex returns -1 when nothing matches, for example when current is empty; Max
            // clamps that to the first option.
            taskIndex = Math.Max(0, list.FindIndex(t => string.Equals(t, current, StringComparison.CurrentCultureIgnoreCase)));
        }

        var isLocalNeeds = IsLocalNeedsPart(part);
        // The known congregation topics, plus the part's current title if it
        // isn't one of them yet (and an "—" option to clear it).
        var localTitles = new List<string> { "—" };
        localTitles.AddRange(_localNeedsTitles);
        var curTopic = (part.Title ?? "").Trim();
        // An empty title or the generic section name counts as no topic and selects the clear
        // option at index 0.
        var noTopic = curTopic.Length == 0
                      || curTopic.Equals("Helyi szükségletek", StringComparison.CurrentCultureIgnoreCase);
        if (!noTopic && !_localNeedsTitles.Contains(curTopic, StringComparer.CurrentCultureIgnoreCase))
            localTitles.Insert(1, curTopic);
        int localIndex = noTopic ? 0 : Math.Max(0, localTitles.FindIndex(t => string.Equals(t, curTopic, StringComparison.CurrentCultureIgnoreCase)));

        var row = new LamPartRow
        {
            Part = part, NumberPrefix = $"{displayNumber}.",
            Header = $"{displayNumber}. {part.Title}",
            Editable = editable, TaskOptions = options,
            MinutesLabel = part.Minutes is { } m ? $"{m} perc" : "",
            MinutesText = part.Minutes?.ToString(CultureInfo.InvariantCulture) ?? "",
            TitleText = part.Title,
            ShowAssistant = hasAssistant, AssistantLabel = isLiza ? "Olvasó" : "Segítő",
            TaskIndex = taskIndex,
            LocalNeedsOptions = localTitles, IsLocalNeeds = isLocalNeeds, LocalNeedsIndex = localIndex,
            AssigneeName = NameOf(part.AssigneeId, PartKey(part, false)),
            AssistantName = NameOf(part.AssistantId, PartKey(part, true)),
        };
        return row;
    }

    private string? PartKey(LifeAndMinistryPart part, bool assistant)
    {
        // Without a loaded meeting there is no week to build a key from, so no confirmation marker
        // can be shown.
        if (_meeting is null) return null;
        // The local-needs assignee is tracked under its own key kind; its assistant keeps the
        // ordinary part key.
        if (IsLocalNeedsPart(part) && !assistant) return AssignmentConfirmations.KeyHelyiSzukseglet(_meeting.WeekStart, part.Id);
        return AssignmentConfirmations.KeyEletunkPart(_meeting.WeekStart, part.Id, assistant);
    }

    private static bool IsLocalNeedsPart(LifeAndMinistryPart part) =>
        part.Section == MeetingSection.ChristianLiving
        && ((part.PartType ?? "").Contains("helyi szükséglet", StringComparison.CurrentCultureIgnoreCase)
            || part.Title.Contains("helyi szükséglet", StringComparison.CurrentCultureIgnoreCase));

    private string NameOf(Guid? id, string? confirmKey = null)
    {
        // An id that matches no loaded person shows the same dash as an empty slot.
        if (id is { } g && _people.FirstOrDefault(x => x.Id == g) is { } p)
        {
            var marker = "";
            // The marker appears only when the congregation requires confirmations and a key is
            // given.
            if (_requireConfirm && confirmKey is not null)
                marker = AssignmentConfirmations.Marker(_confirm.Status(confirmKey, g)).Icon + " ";
            return marker + p.DisplayName;
        }
        return "—";
    }
}
