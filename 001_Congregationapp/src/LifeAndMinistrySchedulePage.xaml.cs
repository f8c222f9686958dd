/*
 * Lists Monday-started weeks under month headers that can be expanded and collapsed, and edits the
 * selected week's midweek meeting: songs, chairman, prayers and the parts of each section with
 * their assignees. On appearing, LoadAsync loads people, confirmations, local-needs topics,
 * events, the person-picker context and the meetings in range, then builds the week rows and
 * reselects a week. Selecting a week flushes pending edits, loads the stored meeting or starts a
 * new one, and fills the editor. Edit handlers change _meeting in place and call MarkDirty, which
 * schedules a delayed save. FlushAsync saves at once before switching weeks, toggling the
 * published state, importing or leaving the page. _suppress keeps editor refills from counting as
 * edits.
 */
#nullable enable
using System.Collections.ObjectModel;
using System.Globalization;
using Congregation.App.Storage;
using Congregation.Core.Entities;
using Congregation.Core.LifeAndMinistry;
using Congregation.Core.MeetingWorkbook;
using Congregation.Core.Scheduling;
using Congregation.App.Onboarding;
using System;
using System.Collections.Generic;
using System.Linq;
using Congregation.Core.Events;
using Congregation.Core.Storage;
using Microsoft.Maui.Controls;
using Congregation.App.Controls;
using Microsoft.Maui;
using Microsoft.Maui.Graphics;
using Microsoft.Data.Sqlite;
using Microsoft.Maui.ApplicationModel;
using Congregation.Core;

namespace Congregation.App;

/// <summary>
/// Scheduling screen for Life and Ministry Meeting.
/// </summary>
public partial class LifeAndMinistrySchedulePage : ContentPage
{
    private const int WeeksBack = 8, WeeksForward = 26;

    /// <summary>
    /// Every load and save awaits GetRepositoryAsync on this provider instead of keeping a
    /// repository in a field.
    /// </summary>
    private readonly CongregationRepositoryProvider _repositoryProvider;
    /// <summary>
    /// Confirmation statuses loaded by LoadAsync and reloaded after a publish toggle; NameOf reads
    /// them for the marker and SyncOneConfirmationAsync records new assignments into them.
    /// </summary>
    private AssignmentConfirmations _confirm = AssignmentConfirmations.Empty;
    /// <summary>
    /// Taken from the congregation profile, false when there is none; while false, NameOf shows
    /// bare names with no confirmation marker.
    /// </summary>
    private bool _requireConfirm;
    private readonly MeetingWorkbookWebImporter _importer;
    /// <summary>
    /// Sorted by last name, or by display name where the last name is null; the same list is handed
    /// to the person picker as its candidates.
    /// </summary>
    private List<Person> _people = new();
    /// <summary>
    /// Local-needs topic titles with blanks dropped, sorted; MakeRow offers them after a leading
    /// "—" choice.
    /// </summary>
    private List<string> _localNeedsTitles = new();
    /// <summary>
    /// Checked on week selection; a week that has a convention makes the editor read-only.
    /// </summary>
    private IReadOnlyList<CongregationEvent> _events = Array.Empty<CongregationEvent>();
    /// <summary>
    /// Built by each LoadAsync; while it is null, OpenPickerAsync returns null and no assignment
    /// can be picked.
    /// </summary>
    private PersonPickContext? _pickContext;
    /// <summary>
    /// Kept across reloads so LoadAsync can select the same week again.
    /// </summary>
    private DateOnly? _selectedWeek;
    /// <summary>
    /// The meeting being edited and the object that saves write whole. It is null when no week is
    /// selected or the week is a convention week, and then every edit handler and MarkDirty return
    /// early.
    /// </summary>
    private LifeAndMinistryMeeting? _meeting;
    /// <summary>
    /// Set while PopulateEditor writes into controls, so the change events those writes raise are
    /// not taken as user edits.
    /// </summary>
    private bool _suppress;
    /// <summary>
    /// Published state of the selected week's midweek module; it drives DraftCheck and decides
    /// whether new confirmations are sent as active.
    /// </summary>
    private bool _currentMidweekPublished;
    /// <summary>
    /// The header text of the selected week, passed to the person picker as its date label.
    /// </summary>
    private string _weekDateLabel = "";
    /// <summary>
    /// True between an edit and the next successful save; FlushAsync and DoSaveAsync do nothing
    /// while it is false.
    /// </summary>
    private bool _dirty;
    /// <summary>
    /// Raised by every MarkDirty and by FlushAsync; a delayed autosave runs only if the value it
    /// captured is still current.
    /// </summary>
    private int _saveGeneration;

    // Months whose weeks are currently expanded in the list.
    private readonly HashSet<(int Year, int Month)> _expanded = new();
    /// <summary>
    /// Every week in the loaded range, in ascending order; _rows is rebuilt from it.
    /// </summary>
    private readonly List<LamWeekItem> _allWeeks = new();
    /// <summary>
    /// Mixed LamMonthHeader and LamWeekItem objects; the template selector picks the template by
    /// type.
    /// </summary>
    private readonly ObservableCollection<object> _rows = new();

    /// <summary>
    /// Lets only one DoSaveAsync run at a time, so an autosave and a flush cannot write the meeting
    /// concurrently.
    /// </summary>
    private readonly SemaphoreSlim _saveLock = new(1, 1);

    public LifeAndMinistrySchedulePage(
        CongregationRepositoryProvider repositoryProvider,
        MeetingWorkbookWebImporter importer)
    {
        // Must run first so the named controls used below exist.
        InitializeComponent();
        _repositoryProvider = repositoryProvider;
        _importer = importer;
        // The XAML's templates are empty placeholders; the rows are built in code.
        WeeksList.ItemTemplate = new LamRowTemplateSelector { MonthTemplate = CreateMonthHeaderTemplate(), WeekTemplate = CreateWeekItemTemplate() };
        // Treasures rows use the simpler three-column template, while Ministry and Living rows use
        // the editable template with task picker, title, minutes and assistant.
        BindableLayout.SetItemTemplate(TreasuresList, CreatePartRowTemplate());
        BindableLayout.SetItemTemplate(MinistryList, new DataTemplate(LoadPartRowTemplate));
        BindableLayout.SetItemTemplate(LivingList, new DataTemplate(LoadPartRowTemplate));
        // Bound once; BuildRows clears and refills this same collection instead of replacing it.
        WeeksList.ItemsSource = _rows;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Reloads on every appearance so data changed elsewhere shows; _expanded and _selectedWeek
        // survive, so the view comes back as it was left.
        await LoadAsync();
    }

    protected override async void OnDisappearing()
    {
        base.OnDisappearing();
        // Writes pending edits right away instead of leaving them to the 600 ms autosave, which
        // may not fire once the page is gone.
        await FlushAsync();
    }

    // --- Loading ---

    private async Task LoadAsync()
    {
        // Any failure in the steps below skips the rest and shows its message in the status label,
        // which can leave the week list empty.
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
            // Must follow the _people assignment because BuildPickContextAsync reads _people.
            await BuildPickContextAsync(repo);
            // Monday-started weeks: eight weeks back, 26 weeks forward.
            var today = DateOnly.FromDateTime(DateTime.Today);
            // Days back to Monday: Sunday (0) gives (0+6)%7 = 6, Wednesday (3) gives 2, Monday (1)
            // gives 0.
            var thisMonday = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
            // With last set 26 weeks ahead, the inclusive loop below yields 8 + 1 + 26 = 35 weeks.
            var first = thisMonday.AddDays(-8 * 7);
            var last = thisMonday.AddDays(26 * 7);
            var meetings = await repo.GetLifeAndMinistryMeetingsInRangeAsync(first, last);
            // Keyed by week start; two stored meetings with the same WeekStart would make
            // ToDictionary throw, which ends in the catch below.
            var byDate = meetings.ToDictionary(m => m.WeekStart);
            // The week selected before this reload, or this Monday on the first load.
            var previously = _selectedWeek ?? thisMonday;

            _allWeeks.Clear();
            for (var d = first; d <= last; d = d.AddDays(7))
            {
                byDate.TryGetValue(d, out var m);
                var raw = m?.WeekLabel;
                // A stored, non-empty week label is used after StripReading; otherwise the short
                // date of that Monday is shown.
                var label = raw != null && raw.Length > 0 ? StripReading(raw) : ScheduleFormatting.FormatShortDate(d);
                _allWeeks.Add(new LamWeekItem(d, label, m != null));
            }

            // Initially expand the current month and the next.
            if (_expanded.Count == 0)
            {
                // Done only while nothing is expanded, so a reload keeps the months the user
                // opened or closed.
                var next = thisMonday.AddMonths(1);
                _expanded.Add((thisMonday.Year, thisMonday.Month));
                _expanded.Add((next.Year, next.Month));
            }
            // The first build has to happen before the status text is set and before the selection
            // is searched in _rows below.
            BuildRows();
            StatusLabel.Text = $"{_allWeeks.Count} hét · {byDate.Count} programmal";
            // An auto-import line is appended only when the importer has a timestamp and a
            // non-empty summary.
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
            // When neither the previous week nor any week from this Monday on is in range, nothing
            // is selected.
            if (toSelect is not null)
            {
                // The chosen week's month is expanded and the rows rebuilt so its row exists in
                // _rows and can be selected.
                _expanded.Add((toSelect.WeekStart.Year, toSelect.WeekStart.Month));
                BuildRows();
                // Looked up in _rows because the CollectionView selects by the instance it
                // displays.
                var rowToSelect = _rows.OfType<LamWeekItem>().FirstOrDefault(x => x.WeekStart == toSelect.WeekStart);
                if (rowToSelect is not null)
                {
                    WeeksList.SelectedItem = rowToSelect;
                    // Dispatched so the scroll runs after the list has taken in the rebuilt rows.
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
        // Group names by id; ToDictionary throws on a duplicate group id.
        var groups = (await repo.GetAllServiceGroupsAsync())
            .ToDictionary(g => g.Id, g => g.Name);
        var groupByPerson = new Dictionary<Guid, string?>();
        foreach (var p in _people)
        {
            // People with no group, or whose group id is not found, get no entry.
            if (p.ServiceGroupId is { } gid && groups.TryGetValue(gid, out var name))
                groupByPerson[p.Id] = name;
        }
        var duties = await repo.GetAllPersonDutyTypeAssignmentsAsync();
        var dutyByPerson = new Dictionary<Guid, HashSet<Guid>>();
        // Collects duty type ids per person; the HashSet absorbs a repeated person and duty pair.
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
        // Each person's unavailable date ranges with their reasons, in the order the repository
        // returns them.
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
        // The assignment history covers two years back and one year ahead of today, a window
        // separate from the 35-week list.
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
        // The rows are rebuilt from scratch on every call, so expand and collapse only need to
        // change _expanded and call this.
        _rows.Clear();
        // GroupBy keeps first-appearance order, and _allWeeks is ascending, so months appear in
        // date order.
        foreach (var group in _allWeeks.GroupBy(w => (w.WeekStart.Year, w.WeekStart.Month)))
        {
            var open = _expanded.Contains(group.Key);
            // Month names are indexed by month - 1, so March (3) reads HungarianMonths[2].
            var name = $"{group.Key.Year}. {HungarianMonths[group.Key.Month - 1]}";
            // A header is added for every month, but its weeks are added only when it is open; a
            // closed March shows only its header row.
            _rows.Add(new LamMonthHeader(group.Key.Year, group.Key.Month, (open ? ChevronDown : ChevronRight) + " " + name, open));
            if (!open) continue;
            foreach (var w in group) _rows.Add(w);
        }
    }

    // --- Whole-week editing ---

    // Fill every picker / list from a Life and Ministry meeting row.
    private void PopulateEditor(LifeAndMinistryMeeting meeting, LamWeekItem item)
    {
        // Every control write below raises a change event; _suppress makes those handlers return
        // without marking the page dirty.
        _suppress = true;
        try
        {
            // Prefers the meeting's own label with the reading stripped; otherwise the list item's
            // label is used.
            WeekHeader.Text = meeting.WeekLabel is { Length: > 0 } label ? StripReading(label) : item.Label;
            _weekDateLabel = WeekHeader.Text;
            BibleReadingLabel.Text = meeting.BibleReading is { Length: > 0 } reading ? "Heti Bibliaolvasás: " + reading : "";
            // The reading line is hidden when the meeting has no Bible reading.
            BibleReadingLabel.IsVisible = BibleReadingLabel.Text.Length > 0;
            // Songs are shown with the invariant culture, matching ParseSong, and a null song
            // shows as an empty entry.
            OpeningSongEntry.Text = meeting.OpeningSong?.ToString(CultureInfo.InvariantCulture) ?? "";
            MiddleSongEntry.Text = meeting.MiddleSong?.ToString(CultureInfo.InvariantCulture) ?? "";
            ClosingSongEntry.Text = meeting.ClosingSong?.ToString(CultureInfo.InvariantCulture) ?? "";
            // The box is checked when the week is published; DoSaveAsync stores IsDraft as its
            // inverse.
            DraftCheck.IsChecked = _currentMidweekPublished;
            // Each role button gets a confirmation key built from the week and the role, so NameOf
            // can add the status marker.
            ChairmanButton.Text = NameOf(meeting.ChairmanId, AssignmentConfirmations.KeyEletunkRole(meeting.WeekStart, "Chairman"));
            OpeningPrayerButton.Text = NameOf(meeting.OpeningPrayerId, AssignmentConfirmations.KeyEletunkRole(meeting.WeekStart, "OpeningPrayer"));
            ClosingPrayerButton.Text = NameOf(meeting.ClosingPrayerId, AssignmentConfirmations.KeyEletunkRole(meeting.WeekStart, "ClosingPrayer"));
            // Numbers run across all sections in Ordinal order; three Treasures parts followed by
            // three Ministry parts number 1–3 and 4–6.
            var rows = meeting.Parts.OrderBy(p => p.Ordinal).Select((p, i) => MakeRow(p, i + 1)).ToList();
            BindableLayout.SetItemsSource(TreasuresList, rows.Where(r => r.Part.Section == MeetingSection.Treasures).ToList());
            BindableLayout.SetItemsSource(MinistryList, rows.Where(r => r.Part.Section == MeetingSection.Ministry).ToList());
            BindableLayout.SetItemsSource(LivingList, rows.Where(r => r.Part.Section == MeetingSection.ChristianLiving).ToList());
            // A freshly filled editor has nothing to save.
            _dirty = false;
        }
        finally
        {
            // Reset in finally so one failed fill cannot leave every edit handler ignored.
            _suppress = false;
        }
    }

    private LamPartRow MakeRow(LifeAndMinistryPart part, int displayNumber)
    {
        // CBS parts and Ministry parts show the assistant column, and for CBS parts it is labelled
        // "Olvasó".
        var isCbs = LifeAndMinistryDuties.IsCbs(part);
        var hasAssistant = part.Section == MeetingSection.Ministry || isCbs;
        // Treasures parts get no task options, and OnTaskChanged returns when it sees null
        // options.
        var editable = part.Section is MeetingSection.Ministry or MeetingSection.ChristianLiving;
        IReadOnlyList<string>? options = null; int taskIndex = 0;
        if (editable)
        {
            // For a CBS part the task text is fixed; otherwise PartType, or the title when
            // PartType is blank.
            var current = isCbs ? "Gyülekezeti BT" : string.IsNullOrWhiteSpace(part.PartType) ? part.Title : part.PartType;
            var builtins = part.Section == MeetingSection.Ministry ? MinistryTaskTypes : LivingTaskTypes;
            var list = new List<string>();
            // A task text that is not one of the built-in types is put first so the picker can
            // still show it.
            if (current.Length > 0 && !builtins.Contains(current, StringComparer.CurrentCultureIgnoreCase))
                list.Add(current);
            list.AddRange(builtins);
            options = list;
            // PartType "Beszéd" in Ministry gives index 4; an unknown "X" gives ["X", …] and index
            // 0; an empty text finds nothing and falls back to 0.
            taskIndex = Math.Max(0, list.FindIndex(t => string.Equals(t, current, StringComparison.CurrentCultureIgnoreCase)));
        }

        var isLocalNeeds = IsLocalNeedsPart(part);
        // The known congregation topics, plus the part's current title if it
        // isn't one of them yet (and an "—" option to clear it).
        var localTitles = new List<string> { "—" };
        localTitles.AddRange(_localNeedsTitles);
        var curTopic = (part.Title ?? "").Trim();
        // An empty title or the generic "Helyi szükségletek" title counts as no topic chosen.
        var noTopic = curTopic.Length == 0
                      || curTopic.Equals("Helyi szükségletek", StringComparison.CurrentCultureIgnoreCase);
        // An unlisted topic is inserted at index 1, right after "—", so the picker can show it.
        if (!noTopic && !_localNeedsTitles.Contains(curTopic, StringComparer.CurrentCultureIgnoreCase))
            localTitles.Insert(1, curTopic);
        // No topic selects "—" at index 0; with topics ["A","B"] and title "B", the list is
        // ["—","A","B"] and the index is 2.
        int localIndex = noTopic ? 0 : Math.Max(0, localTitles.FindIndex(t => string.Equals(t, curTopic, StringComparison.CurrentCultureIgnoreCase)));

        // AssigneeName and AssistantName come from NameOf with the part's confirmation key, so the
        // marker matches the stored status.
        return new LamPartRow
        {
            Part = part, NumberPrefix = $"{displayNumber}.",
            Header = $"{displayNumber}. {part.Title}",
            Editable = editable, TaskOptions = options,
            MinutesLabel = part.Minutes is { } m ? $"{m} perc" : "",
            MinutesText = part.Minutes?.ToString(CultureInfo.InvariantCulture) ?? "",
            TitleText = part.Title,
            ShowAssistant = hasAssistant, AssistantLabel = isCbs ? "Olvasó" : "Segítő",
            TaskIndex = taskIndex,
            LocalNeedsOptions = localTitles, IsLocalNeeds = isLocalNeeds, LocalNeedsIndex = localIndex,
            AssigneeName = NameOf(part.AssigneeId, PartKey(part, false)),
            AssistantName = NameOf(part.AssistantId, PartKey(part, true)),
        };
    }

    private string? PartKey(LifeAndMinistryPart part, bool assistant)
    {
        // Without a loaded meeting there is no week to build a key from, so nothing is confirmed.
        if (_meeting is null) return null;
        // The assignee of a local-needs part uses its own key kind; its assistant still uses the
        // ordinary part key.
        if (IsLocalNeedsPart(part) && !assistant) return AssignmentConfirmations.KeyHelyiSzukseglet(_meeting.WeekStart, part.Id);
        return AssignmentConfirmations.KeyEletunkPart(_meeting.WeekStart, part.Id, assistant);
    }

    /// <summary>
    /// A Christian Living part counts as local needs when its type or its title contains the
    /// phrase, ignoring case under the current culture.
    /// </summary>
    private static bool IsLocalNeedsPart(LifeAndMinistryPart part) =>
        part.Section == MeetingSection.ChristianLiving
        && ((part.PartType ?? "").Contains("helyi szükséglet", StringComparison.CurrentCultureIgnoreCase)
            || part.Title.Contains("helyi szükséglet", StringComparison.CurrentCultureIgnoreCase));

    private string NameOf(Guid? id, string? confirmKey = null)
    {
        // A missing id, or an id with no matching person, shows as "—".
        if (id is { } g && _people.FirstOrDefault(x => x.Id == g) is { } p)
        {
            var marker = "";
            // The marker appears only when confirmations are required and a key was given.
            if (_requireConfirm && confirmKey is not null)
                marker = AssignmentConfirmations.Marker(_confirm.Status(confirmKey, g)).Icon + " ";
            return marker + p.DisplayName;
        }
        return "—";
    }

    private async Task<PersonSelectionResult?> OpenPickerAsync(string slotTitle, string dutyName, Guid? currentId, string? currentNote)
    {
        // Returns null, as a cancelled pick does, when the pick context or the meeting is missing.
        if (_pickContext is null || _meeting is null) return null;
        var weekAssignments = BuildWeekAssignments();
        // The person's own entry for this slot is removed so the picker does not report them as
        // already busy in the slot being edited; this works because callers pass the same label
        // that BuildWeekAssignments uses.
        if (currentId is { } cur && weekAssignments.TryGetValue(cur, out var own))
            own.Remove(slotTitle); // a saját helye nem zavaró
        // The picker receives the week, the other assignments of this week, the current person and
        // the note, and a null result means the user cancelled.
        var page = new PersonSelectionPage(_pickContext, slotTitle, dutyName, _meeting.WeekStart,
            weekAssignments, currentId, currentNote, _weekDateLabel);
        return await page.ShowAsync(Navigation);
    }

    private Dictionary<Guid, List<string>> BuildWeekAssignments()
    {
        // Maps each person to the slot labels they hold this week; a person holding two slots gets
        // two labels.
        var map = new Dictionary<Guid, List<string>>();
        void Add(Guid? id, string slot)
        {
            // Empty slots are skipped.
            if (id is not { } g) return;
            if (!map.TryGetValue(g, out var list)) map[g] = list = [];
            list.Add(slot);
        }
        if (_meeting is not null)
        {
            // These labels match the slot titles the role pick handlers pass to OpenPickerAsync.
            Add(_meeting.ChairmanId, "Elnöklő");
            Add(_meeting.OpeningPrayerId, "Kezdő ima");
            Add(_meeting.ClosingPrayerId, "Záró ima");
            foreach (var p in _meeting.Parts)
            {
                // Part labels come from PartSlotLabel, the same function the part pick handlers
                // use for their slot titles.
                Add(p.AssigneeId, PartSlotLabel(p, assistant: false));
                Add(p.AssistantId, PartSlotLabel(p, assistant: true));
            }
        }
        return map;
    }

    /// <summary>
    /// Falls back from PartType to the title and then to the generic "Programrész".
    /// </summary>
    private static string DisplayType(LifeAndMinistryPart part) =>
        string.IsNullOrWhiteSpace(part.PartType) ? (string.IsNullOrWhiteSpace(part.Title) ? "Programrész" : part.Title) : part.PartType;

    /// <summary>
    /// An assistant slot reads "Olvasó" or "Segítő"; an assignee slot with Number 4 and type
    /// "Beszéd" reads "4. Beszéd", and without a number just the type.
    /// </summary>
    private static string PartSlotLabel(LifeAndMinistryPart part, bool assistant) =>
        assistant
            ? (LifeAndMinistryDuties.IsCbs(part) ? "Olvasó" : "Segítő")
            : (part.Number is not null ? $"{part.Number}. {DisplayType(part)}" : DisplayType(part));

    private async Task SyncOneConfirmationAsync(string? key, Guid? personId, string? title)
    {
        if (_meeting is null) return;
        var by = OnboardingState.MyPersonId;
        var active = _currentMidweekPublished; // csak a már kiküldött hétnél értesítünk
        // A cleared slot is passed on as Guid.Empty rather than null.
        var pid = personId ?? Guid.Empty;
        var repo = await _repositoryProvider.GetRepositoryAsync();
        // A failed write of the confirmation is swallowed; the in-memory note below is applied
        // either way.
        try
        {
            await AssignmentConfirmations.SetAssignmentAsync(repo, key, pid,
                title, _meeting.WeekStart, by, active);
        }
        catch { /* nem kötelező */ }
        // Keeps _confirm current so the NameOf call that follows shows the new status without a
        // reload.
        _confirm.NoteAssigned(key, pid, active);
    }

    private async void OnPickChairman(object sender, EventArgs e)
    {
        if (_meeting is null) return;
        // Order matters: the meeting is changed first, then the confirmation is synced, and only
        // then is the button text built so its marker reflects the sync.
        var r = await OpenPickerAsync("Elnöklő", "Elnöklő", _meeting.ChairmanId, _meeting.ChairmanNote);
        if (r is null) return;
        _meeting.ChairmanId = r.PersonId;
        _meeting.ChairmanNote = r.Note;
        // The key must match the one PopulateEditor uses for this button, or the marker would read
        // a different entry.
        var confirmKey = AssignmentConfirmations.KeyEletunkRole(_meeting.WeekStart, "Chairman");
        await SyncOneConfirmationAsync(confirmKey, r.PersonId, "Elnöklő");
        ChairmanButton.Text = NameOf(r.PersonId, confirmKey);
        // Schedules the delayed save of the changed meeting.
        MarkDirty();
    }

    private async void OnPickOpeningPrayer(object sender, EventArgs e)
    {
        if (_meeting is null) return;
        // Both prayer slots use the same "Imák" duty for the picker but have separate slot titles
        // and confirmation keys.
        var r = await OpenPickerAsync("Kezdő ima", "Imák", _meeting.OpeningPrayerId, _meeting.OpeningPrayerNote);
        if (r is null) return;
        _meeting.OpeningPrayerId = r.PersonId;
        _meeting.OpeningPrayerNote = r.Note;
        var confirmKey = AssignmentConfirmations.KeyEletunkRole(_meeting.WeekStart, "OpeningPrayer");
        await SyncOneConfirmationAsync(confirmKey, r.PersonId, "Kezdő ima");
        OpeningPrayerButton.Text = NameOf(r.PersonId, confirmKey);
        MarkDirty();
    }

    private async void OnPickClosingPrayer(object sender, EventArgs e)
    {
        if (_meeting is null) return;
        var r = await OpenPickerAsync("Záró ima", "Imák", _meeting.ClosingPrayerId, _meeting.ClosingPrayerNote);
        if (r is null) return;
        _meeting.ClosingPrayerId = r.PersonId;
        _meeting.ClosingPrayerNote = r.Note;
        var confirmKey = AssignmentConfirmations.KeyEletunkRole(_meeting.WeekStart, "ClosingPrayer");
        await SyncOneConfirmationAsync(confirmKey, r.PersonId, "Záró ima");
        ClosingPrayerButton.Text = NameOf(r.PersonId, confirmKey);
        MarkDirty();
    }

    private async void OnPickAssignee(object sender, EventArgs e)
    {
        // The button's BindingContext is the LamPartRow it was created for, so one handler serves
        // every part row in every list.
        if (sender is not Button { BindingContext: LamPartRow row } || _meeting is null) return;
        // The duty name tells the picker which qualified people to offer for this kind of part.
        var duty = LifeAndMinistryDuties.DutyNameForPart(row.Part);
        var title = PartSlotLabel(row.Part, assistant: false);
        var r = await OpenPickerAsync(title, duty, row.Part.AssigneeId, row.Part.AssigneeNote);
        if (r is null) return;
        row.Part.AssigneeId = r.PersonId;
        row.Part.AssigneeNote = r.Note;
        // The key differs for local-needs parts, see PartKey.
        var confirmKey = PartKey(row.Part, assistant: false);
        if (confirmKey is not null) await SyncOneConfirmationAsync(confirmKey, r.PersonId, title);
        row.AssigneeName = NameOf(r.PersonId, confirmKey);
        MarkDirty();
    }

    private async void OnPickAssistant(object sender, EventArgs e)
    {
        if (sender is not Button { BindingContext: LamPartRow row } || _meeting is null) return;
        // Same flow as the assignee pick, with the assistant duty, label and key.
        var duty = LifeAndMinistryDuties.DutyNameForPart(row.Part, assistant: true);
        var title = PartSlotLabel(row.Part, assistant: true);
        var r = await OpenPickerAsync(title, duty, row.Part.AssistantId, row.Part.AssistantNote);
        if (r is null) return;
        row.Part.AssistantId = r.PersonId;
        row.Part.AssistantNote = r.Note;
        var confirmKey = PartKey(row.Part, assistant: true);
        if (confirmKey is not null) await SyncOneConfirmationAsync(confirmKey, r.PersonId, title);
        row.AssistantName = NameOf(r.PersonId, confirmKey);
        MarkDirty();
    }

    private void OnTaskChanged(object? sender, EventArgs e)
    {
        // Ignores refills, rows without options (Treasures) and pickers bound to something else.
        if (_suppress || sender is not Picker { BindingContext: LamPartRow row } picker || row.TaskOptions is null) return;
        // An index outside the options, such as -1 while the picker is being reset, changes
        // nothing.
        if (picker.SelectedIndex < 0 || picker.SelectedIndex >= row.TaskOptions.Count) return;
        row.Part.PartType = row.TaskOptions[picker.SelectedIndex];
        // Helyi szükségletek: a helyi körülményeink szerinti téma kerül a címhez.
        var isLocalNeeds = row.Part.PartType.Contains("helyi szükséglet", StringComparison.OrdinalIgnoreCase);
        // On switching into a local-needs type, the topic picker is preselected from the current
        // title using the same rules as MakeRow.
        if (isLocalNeeds && !row.IsLocalNeeds)
        {
            var cur = (row.Part.Title ?? "").Trim();
            row.LocalNeedsIndex = cur.Length == 0 || cur.Equals("Helyi szükségletek", StringComparison.OrdinalIgnoreCase)
                ? 0 : Math.Max(0, row.LocalNeedsOptions.FindIndex(t => string.Equals(t, cur, StringComparison.OrdinalIgnoreCase)));
        }
        // Drives the visibility of the topic picker for this row.
        row.IsLocalNeeds = isLocalNeeds;
        MarkDirty();
    }

    private void OnLocalNeedsTopicChanged(object? sender, EventArgs e)
    {
        // Refills are ignored so building the rows does not rewrite titles.
        if (_suppress || sender is not Picker { BindingContext: LamPartRow row } picker) return;
        var i = picker.SelectedIndex;
        // Index 0 ("—") or an out-of-range index clears the topic to an empty title.
        var topic = i <= 0 || i >= row.LocalNeedsOptions.Count ? "" : row.LocalNeedsOptions[i];
        row.Part.Title = topic;
        // Choosing a topic also forces the part's type to the local-needs type.
        row.Part.PartType = "Helyi szükségletek"; // fix típus
        // Mirrors the new title into the row so the title entry shows it.
        row.TitleText = topic;
        MarkDirty();
    }

    private void OnTitleChanged(object? sender, TextChangedEventArgs e)
    {
        if (_suppress || sender is not Entry { BindingContext: LamPartRow row }) return;
        // A null text is stored as an empty title.
        row.Part.Title = e.NewTextValue ?? string.Empty;
        MarkDirty();
    }

    private void OnMinutesChanged(object? sender, TextChangedEventArgs e)
    {
        if (_suppress || sender is not Entry { BindingContext: LamPartRow row }) return;
        var txt = (e.NewTextValue ?? "").Trim();
        // "15" gives 15, while "0", "-3", "" and "abc" all give null, clearing the minutes.
        row.Part.Minutes = int.TryParse(txt, NumberStyles.Integer, CultureInfo.InvariantCulture, out var m) && m > 0 ? m : null;
        MarkDirty();
    }

    /// <summary>
    /// The song entries have no own handler that writes the meeting; DoSaveAsync reads them at save
    /// time, so this only has to schedule a save.
    /// </summary>
    private void OnHeaderChanged(object? sender, EventArgs e) => MarkDirty();

    private async void OnKikuldhetoToggled(object? sender, CheckedChangedEventArgs e)
    {
        if (_suppress || _meeting is null) return;
        // Set before flushing, so the save writes IsDraft from the checkbox as the user just left
        // it.
        _currentMidweekPublished = e.Value;
        try
        {
            // Typed songs are saved before the editor is refilled from the meeting below.
            await FlushAsync();
            // The publish state and the confirmation release or hold are keyed by the Monday of
            // the meeting's week.
            var monday = WeekPublishState.MondayOf(_meeting.WeekStart);
            var repo = await _repositoryProvider.GetRepositoryAsync();
            var by = OnboardingState.MyPersonId;
            // The Id is built from the Monday and the module, so saving again for the same week
            // overwrites its single state.
            await repo.SaveWeekPublishStateAsync(new WeekPublishState
            {
                Id = WeekPublishState.MakeId(monday, ScheduleModule.Midweek),
                WeekStart = monday,
                Module = ScheduleModule.Midweek,
                Published = e.Value,
                UpdatedAt = DateTimeOffset.UtcNow,
                UpdatedBy = by,
            });
            var duties = await repo.GetAllDutyTypesAsync();
            // Publishing releases the held confirmations for the week's midweek duties, and
            // unpublishing holds them again.
            if (e.Value)
                await AssignmentConfirmations.ReleaseForModuleAsync(repo, monday, ScheduleModule.Midweek, duties, by);
            else
                await AssignmentConfirmations.HoldForModuleAsync(repo, monday, ScheduleModule.Midweek, duties, by);
            // Reloaded because release or hold changed the stored statuses.
            _confirm = await AssignmentConfirmations.LoadAsync(repo);
            // The editor is filled again so the markers show the new statuses; PopulateEditor
            // clears _dirty, and MarkDirty then schedules a save so the meeting's IsDraft follows
            // the checkbox.
            if (_selectedWeek is { } w)
            {
                var item = _allWeeks.FirstOrDefault(x => x.WeekStart == w);
                if (item is not null) PopulateEditor(_meeting, item);
            }
            MarkDirty();
        }
        catch (Exception ex)
        {
            // The error is shown, but _currentMidweekPublished keeps the new value.
            ShowError("Nem sikerült a kiküldhető állapot mentése: " + ex.Message);
        }
    }

    private void MarkDirty()
    {
        // Edits made during a refill or with no meeting loaded schedule nothing.
        if (_suppress || _meeting is null) return;
        _dirty = true;
        // Debounce: three edits within 600 ms get generations 5, 6 and 7; the saves for 5 and 6
        // find the counter changed and stop, and only 7 writes.
        var gen = ++_saveGeneration;
        _ = AutoSaveAsync(gen);
    }

    private async Task AutoSaveAsync(int generation)
    {
        // Any edit during the 600 ms wait raises _saveGeneration, which cancels this save.
        try { await Task.Delay(600); } catch { return; }
        if (generation != _saveGeneration) return;
        await DoSaveAsync();
    }

    /// <summary>Biztosítja, hogy minden függő módosítás leírásra kerüljön.</summary>
    public async Task FlushAsync()
    {
        // Returns at once when nothing is pending, so it can be called before any step without
        // extra writes.
        if (!_dirty || _meeting is null) return;
        // Raising the generation drops any autosave still waiting, so the flush is the only write
        // for these edits.
        _saveGeneration++;
        await DoSaveAsync();
    }

    private async Task DoSaveAsync()
    {
        // Waits for a running save to finish instead of overlapping it.
        await _saveLock.WaitAsync();
        try
        {
            // Checked again inside the lock because a save that just finished may already have
            // written these edits.
            if (!_dirty || _meeting is null) return;
            // Songs are parsed from the entries at save time rather than on each keystroke.
            _meeting.OpeningSong = ParseSong(OpeningSongEntry.Text);
            _meeting.MiddleSong = ParseSong(MiddleSongEntry.Text);
            _meeting.ClosingSong = ParseSong(ClosingSongEntry.Text);
            // The stored draft flag is the inverse of the published checkbox.
            _meeting.IsDraft = !DraftCheck.IsChecked;
            _meeting.UpdatedAt = DateTimeOffset.UtcNow;
            var repo = await _repositoryProvider.GetRepositoryAsync();
            await repo.SaveLifeAndMinistryMeetingAsync(_meeting);
            _dirty = false;

            // A heti lista jelölése is frissül.
            var idx = _allWeeks.FindIndex(x => x.WeekStart == _meeting.WeekStart);
            // A newly saved week is marked in _allWeeks so the next BuildRows shows its meeting
            // dot; LamWeekItem is replaced through a with expression.
            if (idx >= 0 && !_allWeeks[idx].HasMeeting)
                _allWeeks[idx] = _allWeeks[idx] with { HasMeeting = true };
            // Replaces the status text, including any import summary set by LoadAsync.
            StatusLabel.Text = "Mentve: " + ScheduleFormatting.FormatShortDate(_meeting.WeekStart);
        }
        catch (Exception ex)
        {
            ShowError("Hiba a mentés közben: " + ex.Message);
        }
        finally
        {
            // Released in finally so a failed save does not block every later save.
            _saveLock.Release();
        }
    }

    /// <summary>
    /// " 12 " gives 12, while "0", "" and "x" give null, so an invalid song clears the song.
    /// </summary>
    private static int? ParseSong(string? text) =>
        int.TryParse((text ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) && v > 0 ? v : null;

    private static string StripReading(string label)
    {
        // Cuts from the last '(': "Week X (reading)" gives "Week X". A label that starts with '('
        // (index 0) or has none stays whole.
        var idx = label.LastIndexOf('(');
        return idx > 0 ? label[..idx].TrimEnd() : label;
    }

    private async void OnImportClicked(object? sender, EventArgs e)
    {
        // Today is captured before the dialog and used as the import's reference day.
        var today = DateOnly.FromDateTime(DateTime.Today);
        var confirm = await DisplayAlert("Importálás munkafüzetből",
            $"Letöltöm az összes jelenleg elérhető (mostani és jövőbeli) Életünk és szolgálatunk munkafüzetet, és feltöltöm a heti programokat? A már beírt hozzárendelések megmaradnak.",
            "Importálás", "Mégse");
        if (!confirm) return;

        // Pending edits are saved before the import writes meetings, so the import works on stored
        // data.
        await FlushAsync();

        StatusLabel.Text = "Munkafüzetek letöltése…";
        try
        {
            var repo = await _repositoryProvider.GetRepositoryAsync();
            // Run on a worker thread so the download and parsing do not block the UI; LoadAsync
            // afterwards runs back on the page.
            var result = await Task.Run(() => _importer.ImportAllAvailableAsync(repo, today));
            // Reloads the list so imported weeks show their labels and meeting dots.
            await LoadAsync();
            await DisplayAlert("Importálás munkafüzetből", result.Message, "OK");
        }
        catch (Exception ex)
        {
            ShowError("Hiba az importáláskor: " + ex.Message);
        }
    }

    private void ShowError(string message)
    {
        // The error label is only set and shown here.
        ErrorLabel.Text = message;
        ErrorLabel.IsVisible = true;
    }

	/// <summary>
	/// The order here is the order of the task picker; MakeRow may put one unlisted type in front.
	/// </summary>
	private static readonly string[] MinistryTaskTypes =
		["Kezdj el beszélgetni!", "Ápold az érdeklődést!", "Képezz tanítványokat!", "Magyarázd el a hiedelmeidet!", "Beszéd", "Nincs"];

	/// <summary>
	/// "Gyülekezeti BT" is also the fixed task text MakeRow uses for CBS parts.
	/// </summary>
	private static readonly string[] LivingTaskTypes =
		["Életünk program", "Helyi szükségletek", "Gyülekezeti BT", "Nincs"];

	/// <summary>
	/// Indexed by month - 1 in BuildRows.
	/// </summary>
	private static readonly string[] HungarianMonths =
		["január", "február", "március", "április", "május", "június", "július", "augusztus",
		 "szeptember", "október", "november", "december"];

	/// <summary>
	/// Prefix of expanded month headers; ChevronRight below marks collapsed ones.
	/// </summary>
	private static readonly string ChevronDown = char.ConvertFromUtf32(0x25BE);

	private static readonly string ChevronRight = char.ConvertFromUtf32(0x25B8);

	/// <summary>Adds <paramref name="label"/> to the list kept for <paramref name="id"/>; empty or missing ids are skipped.</summary>
	private static void AddLabel(Dictionary<Guid, List<string>> map, Guid? id, string label)
	{
		if (id is not { } personId || personId == Guid.Empty)
			return;

		if (!map.TryGetValue(personId, out var labels))
		{
			labels = new List<string>();
			map[personId] = labels;
		}

		labels.Add(label);
	}

	// ---- selecting a month or a week in the list ----

	private async void OnWeekSelectionChanged(object? sender, SelectionChangedEventArgs e)
	{
		// The list holds at most one selected row here, so only the first item matters.
		var selected = e.CurrentSelection.FirstOrDefault();
		if (selected is LamMonthHeader header)
		{
			// Remove returns false when the month was closed, which makes the tap open it instead.
			if (!_expanded.Remove((header.Year, header.Month)))
				_expanded.Add((header.Year, header.Month));
			BuildRows();
			// The header selection is cleared so no header stays highlighted and the same header
			// can be tapped again.
			WeeksList.SelectedItem = null;
			return;
		}

		// Saves the previous week's edits while _meeting still points to that week.
		await FlushAsync();

		if (selected is not LamWeekItem week)
		{
			// With no week selected, the editor is hidden and the edit handlers no longer have a
			// meeting.
			_selectedWeek = null;
			_meeting = null;
			EmptyStateLabel.Text = "Válassz egy hetet a bal oldali listából.";
			EmptyStateLabel.IsVisible = true;
			EditorScroll.IsVisible = false;
			return;
		}

		_selectedWeek = week.WeekStart;
		// A convention week has no meeting, so the editor stays hidden and _meeting null keeps
		// every edit from saving.
		var convention = CongregationEventRules.ConventionForWeek(_events, week.WeekStart);
		if (convention is not null)
		{
			_meeting = null;
			EditorScroll.IsVisible = false;
			EmptyStateLabel.Text = CongregationEventTypes.Label(convention.Type) + " ezen a héten (" + convention.Name + ") — nincs összejövetel, nem szerkeszthető.";
			EmptyStateLabel.IsVisible = true;
			return;
		}

		try
		{
			var repository = await _repositoryProvider.GetRepositoryAsync();
			// Called without a cancellation token.
			var existing = await repository.FindLifeAndMinistryMeetingAsync(week.WeekStart, default);
			// A week with no stored meeting gets a new in-memory meeting, which is written only
			// after the first edit marks it dirty.
			_meeting = existing ?? new LifeAndMinistryMeeting
			{
				WeekStart = week.WeekStart,
				UpdatedAt = DateTimeOffset.UtcNow,
				UpdatedBy = Guid.Empty,
			};
			// The published state is loaded fresh on each selection, so toggles made elsewhere are
			// picked up.
			var published = await PublishGate.LoadPublishedAsync(repository, default);
			_currentMidweekPublished = PublishGate.IsPublished(published, week.WeekStart, ScheduleModule.Midweek);
			// _currentMidweekPublished is set before this call because PopulateEditor copies it
			// into DraftCheck.
			PopulateEditor(_meeting, week);
			EmptyStateLabel.IsVisible = false;
			EditorScroll.IsVisible = true;
		}
		catch (Exception ex)
		{
			// The editor visibility is left as it was when loading fails.
			ShowError("Hiba a betöltéskor: " + ex.Message);
		}
	}

    /// <summary>
    /// Resolves the page's services (the repository provider and the workbook importer) from the
    /// app's services; the page opens on the current week.
    /// </summary>
    public LifeAndMinistrySchedulePage() : this(MauiProgram.Services.GetRequiredService<CongregationRepositoryProvider>(),
                                                MauiProgram.Services.GetRequiredService<MeetingWorkbookWebImporter>())
    {
    }

    /// <summary>
    /// Template for a single part row: header, assignee button and minutes label
    /// </summary>
    private DataTemplate CreatePartRowTemplate() => new(() =>
    {
        // Three columns: part header, assignee button at 200 and minutes at 80; Treasures rows
        // have no task, title or assistant controls.
        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(new GridLength(200)),
                new ColumnDefinition(new GridLength(80))
            },
            Padding = new Thickness(10, 5),
            ColumnSpacing = 10,
            MinimumHeightRequest = 38
        };
        // White row background in the light theme and a dark one in the dark theme.
        grid.SetAppThemeColor(VisualElement.BackgroundColorProperty, Colors.White, Color.FromArgb("#1A1A2A"));

        var headerLabel = new Label
        {
            VerticalOptions = LayoutOptions.Center,
            LineBreakMode = LineBreakMode.NoWrap
        };
        // Header reads "n. title" as MakeRow built it.
        headerLabel.SetBinding(Label.TextProperty, nameof(LamPartRow.Header));
        headerLabel.SetDynamicResource(Label.FontSizeProperty, "Fs13");
        headerLabel.SetAppThemeColor(Label.TextColorProperty, ResourceColor("TextPrimaryLight"), ResourceColor("TextPrimaryDark"));
        grid.Add(headerLabel, 0);

        var assigneeButton = new Button
        {
            Padding = new Thickness(10, 4),
            HorizontalOptions = LayoutOptions.Fill,
            HeightRequest = 34
        };
        assigneeButton.SetBinding(Button.TextProperty, nameof(LamPartRow.AssigneeName));
        // Shares OnPickAssignee with the editable rows; the row comes from the button's
        // BindingContext.
        assigneeButton.Clicked += OnPickAssignee;
        assigneeButton.SetDynamicResource(Button.FontSizeProperty, "Fs13");
        assigneeButton.SetAppThemeColor(VisualElement.BackgroundColorProperty, ResourceColor("PersonButtonLight"), ResourceColor("PersonButtonDark"));
        assigneeButton.SetAppThemeColor(Button.TextColorProperty, ResourceColor("TextPrimaryLight"), ResourceColor("TextPrimaryDark"));
        grid.Add(assigneeButton, 1);

        var minutesLabel = new Label
        {
            VerticalOptions = LayoutOptions.Center
        };
        // Shows "n perc", or nothing when the part has no minutes.
        minutesLabel.SetBinding(Label.TextProperty, nameof(LamPartRow.MinutesLabel));
        minutesLabel.SetDynamicResource(Label.FontSizeProperty, "Fs12");
        minutesLabel.SetAppThemeColor(Label.TextColorProperty, ResourceColor("TextMutedLight"), ResourceColor("TextMutedDark"));
        grid.Add(minutesLabel, 2);

        return grid;
    });

    /// <summary>
    /// Expects the key to exist in the application resources and hold a Color; the indexer or the
    /// cast fails otherwise.
    /// </summary>
    private static Color ResourceColor(string key) => (Color)Application.Current!.Resources[key];

    private object LoadPartRowTemplate()
    {
        // Six columns: number, task picker, title or topic, assignee, minutes, and assistant.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(new GridLength(44)),
                new ColumnDefinition(new GridLength(270)),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(new GridLength(200)),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto)),
            Padding = new Thickness(10, 5),
            ColumnSpacing = 8,
            MinimumHeightRequest = 40
        };
        grid.SetAppThemeColor(VisualElement.BackgroundColorProperty, Colors.White, Color.FromArgb("#1A1A2A"));

        var numberLabel = new Label
        {
            VerticalOptions = LayoutOptions.Center,
            LineBreakMode = LineBreakMode.NoWrap,
            FontAttributes = FontAttributes.Bold
        };
        Grid.SetColumn(numberLabel, 0);
        numberLabel.SetBinding(Label.TextProperty, nameof(LamPartRow.NumberPrefix));
        numberLabel.SetDynamicResource(Label.FontSizeProperty, "Fs13");
        numberLabel.SetAppTheme(Label.TextColorProperty, FindThemeResource("TextSecondaryLight"), FindThemeResource("TextSecondaryDark"));
        grid.Children.Add(numberLabel);

        // Items come from TaskOptions, which is null for non-editable parts.
        var taskPicker = new MenuPicker();
        Grid.SetColumn(taskPicker, 1);
        taskPicker.SetDynamicResource(Picker.FontSizeProperty, "Fs13");
        taskPicker.SetBinding(Picker.ItemsSourceProperty, nameof(LamPartRow.TaskOptions));
        // TwoWay so the picker's index is written back into row.TaskIndex.
        taskPicker.SetBinding(Picker.SelectedIndexProperty, nameof(LamPartRow.TaskIndex), BindingMode.TwoWay);
        // These rows are created while PopulateEditor sets the items source under _suppress, so
        // the index applied by the binding is not taken as an edit.
        taskPicker.SelectedIndexChanged += OnTaskChanged;
        grid.Children.Add(taskPicker);

        var titleEntry = new Entry
        {
            Placeholder = "Téma / cím"
        };
        Grid.SetColumn(titleEntry, 2);
        titleEntry.SetDynamicResource(Entry.FontSizeProperty, "Fs13");
        // The title entry and the topic picker share column 2; TitleVisible and IsLocalNeeds
        // decide which one is shown.
        titleEntry.SetBinding(VisualElement.IsVisibleProperty, nameof(LamPartRow.TitleVisible));
        titleEntry.SetBinding(Entry.TextProperty, nameof(LamPartRow.TitleText), BindingMode.TwoWay);
        titleEntry.TextChanged += OnTitleChanged;
        grid.Children.Add(titleEntry);

        var localNeedsPicker = new MenuPicker
        {
            Title = "Válassz témát"
        };
        Grid.SetColumn(localNeedsPicker, 2);
        localNeedsPicker.SetDynamicResource(Picker.FontSizeProperty, "Fs13");
        // Visible only for local-needs rows, which choose their title from the topic list instead
        // of typing it.
        localNeedsPicker.SetBinding(VisualElement.IsVisibleProperty, nameof(LamPartRow.IsLocalNeeds));
        localNeedsPicker.SetBinding(Picker.ItemsSourceProperty, nameof(LamPartRow.LocalNeedsOptions));
        localNeedsPicker.SetBinding(Picker.SelectedIndexProperty, nameof(LamPartRow.LocalNeedsIndex), BindingMode.TwoWay);
        localNeedsPicker.SelectedIndexChanged += OnLocalNeedsTopicChanged;
        grid.Children.Add(localNeedsPicker);

        var assigneeButton = new Button
        {
            Padding = new Thickness(10, 4),
            HorizontalOptions = LayoutOptions.Fill,
            HeightRequest = 34
        };
        Grid.SetColumn(assigneeButton, 3);
        assigneeButton.SetBinding(Button.TextProperty, nameof(LamPartRow.AssigneeName));
        assigneeButton.Clicked += OnPickAssignee;
        assigneeButton.SetDynamicResource(Button.FontSizeProperty, "Fs13");
        assigneeButton.SetAppTheme(VisualElement.BackgroundColorProperty, FindThemeResource("PersonButtonLight"), FindThemeResource("PersonButtonDark"));
        assigneeButton.SetAppTheme(Button.TextColorProperty, FindThemeResource("TextPrimaryLight"), FindThemeResource("TextPrimaryDark"));
        grid.Children.Add(assigneeButton);

        var minutesLayout = new HorizontalStackLayout
        {
            Spacing = 4,
            VerticalOptions = LayoutOptions.Center
        };
        Grid.SetColumn(minutesLayout, 4);

        var minutesEntry = new Entry
        {
            WidthRequest = 46,
            Keyboard = Keyboard.Numeric
        };
        // TwoWay binding to MinutesText; OnMinutesChanged parses the text into Part.Minutes.
        minutesEntry.SetBinding(Entry.TextProperty, nameof(LamPartRow.MinutesText), BindingMode.TwoWay);
        minutesEntry.SetDynamicResource(Entry.FontSizeProperty, "Fs12");
        // The numeric keyboard does not limit what can be typed; invalid text becomes null minutes
        // in the handler.
        minutesEntry.TextChanged += OnMinutesChanged;
        minutesLayout.Children.Add(minutesEntry);

        var minutesLabel = new Label
        {
            Text = "perc",
            VerticalOptions = LayoutOptions.Center
        };
        minutesLabel.SetDynamicResource(Label.FontSizeProperty, "Fs12");
        minutesLabel.SetAppTheme(Label.TextColorProperty, FindThemeResource("TextMutedLight"), FindThemeResource("TextMutedDark"));
        minutesLayout.Children.Add(minutesLabel);
        grid.Children.Add(minutesLayout);

        var assistantLayout = new HorizontalStackLayout
        {
            Spacing = 6,
            VerticalOptions = LayoutOptions.Center
        };
        Grid.SetColumn(assistantLayout, 5);
        // Hidden for parts without an assistant, that is, anything other than Ministry and CBS
        // parts.
        assistantLayout.SetBinding(VisualElement.IsVisibleProperty, nameof(LamPartRow.ShowAssistant));

        var assistantLabel = new Label
        {
            VerticalOptions = LayoutOptions.Center
        };
        assistantLabel.SetBinding(Label.TextProperty, nameof(LamPartRow.AssistantLabel));
        assistantLabel.SetDynamicResource(Label.FontSizeProperty, "Fs12");
        assistantLabel.SetAppTheme(Label.TextColorProperty, FindThemeResource("TextSecondaryLight"), FindThemeResource("TextSecondaryDark"));
        assistantLayout.Children.Add(assistantLabel);

        var assistantButton = new Button
        {
            WidthRequest = 200,
            Padding = new Thickness(10, 4),
            HeightRequest = 34
        };
        assistantButton.SetBinding(Button.TextProperty, nameof(LamPartRow.AssistantName));
        // Same row lookup as the assignee button, for the assistant slot.
        assistantButton.Clicked += OnPickAssistant;
        assistantButton.SetDynamicResource(Button.FontSizeProperty, "Fs13");
        assistantButton.SetAppTheme(VisualElement.BackgroundColorProperty, FindThemeResource("PersonButtonLight"), FindThemeResource("PersonButtonDark"));
        assistantButton.SetAppTheme(Button.TextColorProperty, FindThemeResource("TextPrimaryLight"), FindThemeResource("TextPrimaryDark"));
        assistantLayout.Children.Add(assistantButton);
        grid.Children.Add(assistantLayout);

        return grid;
    }

    private object FindThemeResource(string key)
    {
        // Page resources are searched first, then application resources; null when neither has the
        // key.
        if (Resources.TryGetValue(key, out var value))
            return value;
        if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
            return value;
        return null;
    }

    private DataTemplate CreateMonthHeaderTemplate()
    {
        return new DataTemplate(() =>
        {
            var label = new Label
            {
                FontAttributes = FontAttributes.Bold,
                Padding = new Thickness(10, 9)
            };
            // Typed binding to the header's Title, which already carries the chevron prefix.
            label.SetBinding(Label.TextProperty, static (LamMonthHeader header) => header.Title);
            label.SetDynamicResource(Label.FontSizeProperty, "Fs13_5");
            label.SetAppThemeColor(VisualElement.BackgroundColorProperty,
                Color.FromArgb("#E2E6EE"), Color.FromArgb("#222238"));
            // The light-theme text colour comes from the "Info" resource, and the dark theme uses
            // a fixed colour.
            label.SetAppThemeColor(Label.TextColorProperty,
                FindColorResource("Info"), Color.FromArgb("#9CC"));
            return label;
        });
    }

    private Color? FindColorResource(string key)
    {
        // A value that is not a Color yields null rather than throwing.
        if (Resources.TryGetValue(key, out var local))
            return local as Color;
        var app = Application.Current;
        if (app != null && app.Resources.TryGetValue(key, out var global))
            return global as Color;
        return null;
    }

    /// <summary>
    /// Item template for the week list: the week label, plus a dot for weeks
    /// that have a meeting. The selected row gets a theme-dependent highlight.
    /// </summary>
    private DataTemplate CreateWeekItemTemplate()
    {
        return new DataTemplate(() =>
        {
            // The left padding of 22 indents week rows under their month header.
            var grid = new Grid
            {
                Padding = new Thickness(22, 8, 12, 8),
                MinimumHeightRequest = 36,
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                }
            };

            // Selected row highlight: pale yellow in light theme, dark olive in dark theme.
            var selectedBackground = Application.Current?.RequestedTheme == AppTheme.Dark
                ? Color.FromArgb("#4A471E")
                : Color.FromArgb("#FFF3B0");

            // The colour was chosen once when this row was built, from the theme in effect then.
            var selectedState = new VisualState { Name = "Selected" };
            selectedState.Setters.Add(new Setter
            {
                Property = VisualElement.BackgroundColorProperty,
                Value = selectedBackground
            });

            // The "Normal" state, which has no setters, lets the row return to its default
            // background when it is deselected.
            var commonStates = new VisualStateGroup { Name = "CommonStates" };
            commonStates.States.Add(new VisualState { Name = "Normal" });
            commonStates.States.Add(selectedState);
            VisualStateManager.GetVisualStateGroups(grid).Add(commonStates);

            // Week label.
            var weekLabel = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                LineBreakMode = LineBreakMode.NoWrap
            };
            weekLabel.SetBinding(Label.TextProperty, nameof(LamWeekItem.Label));
            weekLabel.SetDynamicResource(Label.FontSizeProperty, "Fs13");
            weekLabel.SetAppThemeColor(
                Label.TextColorProperty,
                FindPageResource("TextPrimaryLight") as Color,
                FindPageResource("TextPrimaryDark") as Color);
            grid.Add(weekLabel, 0);

            // Meeting indicator.
            var meetingDot = new Label
            {
                Text = "●",
                VerticalOptions = LayoutOptions.Center,
                TextColor = FindPageResource("Success") as Color
            };
            // The dot shows only for weeks that have a stored meeting; DoSaveAsync sets that flag
            // after the first save of a week.
            meetingDot.SetBinding(VisualElement.IsVisibleProperty, nameof(LamWeekItem.HasMeeting));
            meetingDot.SetDynamicResource(Label.FontSizeProperty, "Fs11");
            grid.Add(meetingDot, 1);

            return grid;
        });
    }

    private object? FindPageResource(string key)
    {
        if (Resources.TryGetValue(key, out var value))
            return value;

        // Falls back to application resources; null when the key is found in neither.
        return Application.Current?.Resources.TryGetValue(key, out value) == true ? value : null;
    }
}
