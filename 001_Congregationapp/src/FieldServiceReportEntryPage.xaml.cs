using System.Collections.ObjectModel;
using Congregation.App.Onboarding;
using Congregation.App.Storage;
using Congregation.Core.Entities;
using Congregation.Core.Reporting;
using Congregation.Core.Storage;

namespace Congregation.App;

// --- Mobile monthly report entry page ----------------------------------------
// Month + (group/publisher) filter. The rows come from FieldServiceRoster; when a
// single publisher is picked, only that publisher's row is shown. Saving an empty
// report deletes it.
public partial class FieldServiceReportEntryPage : ContentPage
{
    private const string AllGroupsLabel = "Minden csoport";
    private const string AllPeopleLabel = "Mindenki";

    private static readonly string[] HungarianMonths =
        { "január", "február", "március", "április", "május", "június", "július", "augusztus", "szeptember", "október", "november", "december" };

    private readonly CongregationRepositoryProvider _repositoryProvider;
    public ObservableCollection<ReportRowVm> Rows { get; } = new();

    private List<Person> _people = new();
    private List<ServiceGroup> _groups = new();
    private IReadOnlyList<Person> _pickerPeople = Array.Empty<Person>();
    private Dictionary<Guid, FieldServiceReport> _reportsByPerson = new();
    private List<string> _groupOptions = new();   // first = "All groups"
    private List<string> _personOptions = new();  // first = "Everyone"

    /// <summary>
    /// Must stay within _groupOptions. LoadReferenceDataAsync clamps it after every reload.
    /// </summary>
    private int _groupIndex;   // 0 = "All groups", otherwise _groups[index-1]
    private int _personIndex;  // 0 = "Everyone", otherwise _pickerPeople[index-1]

    private int _year;
    private int _month;
    private bool _suppressFilterEvents;

    // Dirty rows of the current month — autosave before month-switch/leaving.
    private readonly HashSet<ReportRowVm> _dirty = new();
    /// <summary>
    /// Only one flush runs at a time. Autosave and leaving the page can overlap, and the lock makes
    /// them save one after the other.
    /// </summary>
    private readonly SemaphoreSlim _saveLock = new(1, 1);
    private int _saveGeneration;

    // Picker (custom full-screen dropdown as a Grid overlay).
    private string _pickerMode = "";  // "group" | "person"

    public FieldServiceReportEntryPage(CongregationRepositoryProvider repositoryProvider)
    {
        InitializeComponent();
        _repositoryProvider = repositoryProvider;
        // The item templates are built in code (ReportMonthItemTemplate, ReportRowTemplate, CreateTextRowTemplate).
        MonthsList.ItemTemplate = new DataTemplate(new ReportMonthItemTemplate().LoadDataTemplate);
        PickerList.ItemTemplate = CreateTextRowTemplate();
        BindableLayout.SetItemTemplate(RowsHost, new DataTemplate(new ReportRowTemplate().LoadDataTemplate));
        RowsHost.BindingContext = this;
        BuildMonthList();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        try { await LoadReferenceDataAsync(); }
        catch (Exception ex) { await DisplayAlert("Hiba", ex.Message, "OK"); return; }
        // The default (current) month is selected only the first time — the month the user
        // browsed earlier is kept when returning from another page.
        if (MonthsList.SelectedItem == null)
        {
            // Select the matching item of the ItemsSource by reference; OnMonthSelected then
            // loads that month.
            if (MonthsList.ItemsSource is IReadOnlyList<ReportMonthItem> months && months.Count > 0)
            {
                DateOnly today = DateOnly.FromDateTime(DateTime.Today);
                // Falls back to the newest listed month if today isn't in the list.
                ReportMonthItem? current = months.FirstOrDefault(m => m.Year == today.Year && m.Month == today.Month)
                    ?? months[0];
                MonthsList.SelectedItem = current;
            }
        }
    }

    protected override async void OnDisappearing()
    {
        base.OnDisappearing();
        // Save any edits the user is leaving behind.
        await FlushAsync();
    }

    // --- Init: month list, reference data ------------------------------------

    /// <summary>Newest first: 36 months going back from August of the current service year.</summary>
    private void BuildMonthList()
    {
        DateOnly today = DateOnly.FromDateTime(DateTime.Today);
        int serviceYear = ServiceYear.FromMonth(today.Year, today.Month);
        // The list starts at August of the service year and goes back 36 months. For example,
        // service year 2025 gives Aug 2025 first and Sep 2022 last.
        DateOnly serviceYearStart = new(serviceYear, 8, 1);
        var months = new List<ReportMonthItem>(36);
        for (int offset = 0; offset < 36; offset++)
        {
            DateOnly m = serviceYearStart.AddMonths(-offset);
            // Always the Hungarian month name, never culture-dependent.
            var item = new ReportMonthItem(m.Year, m.Month, $"{m.Year}. {HungarianMonths[m.Month - 1]}");
            months.Add(item);
        }

        MonthsList.ItemsSource = months;
        // The default selection (current month) is set in OnAppearing.
    }

    /// <summary>Switching the month loads the month's reports — after the autosave of the
    /// previous, still dirty rows.</summary>
    private async void OnMonthSelected(object? sender, SelectionChangedEventArgs e)
    {
        object? selected = e.CurrentSelection.FirstOrDefault();
        if (selected is not ReportMonthItem item)
        {
            return;  // selection cleared (e.g. ItemsSource re-set) — nothing to do.
        }

        await FlushAsync();
        _year = item.Year;
        _month = item.Month;
        MonthTitleLabel.Text = item.Label;
        try { await LoadMonthAsync(); }
        catch (Exception ex) { await DisplayAlert("Hiba", ex.Message, "OK"); }
    }

    /// <summary>People + service groups; group and picker options (picker options: "All" + actual order).</summary>
    private async Task LoadReferenceDataAsync()
    {
        ICongregationRepository repo = await _repositoryProvider.GetRepositoryAsync();

        IReadOnlyList<Person> people = await repo.GetAllPeopleAsync();
        _people = people.ToList();

        IReadOnlyList<ServiceGroup> groups = await repo.GetAllServiceGroupsAsync();
        _groups = groups.OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase).ToList();

        // Person picker: the whole roster, inactive people included.
        _pickerPeople = FieldServiceRoster.Roster(_people, true);

        _groupOptions = new List<string> { AllGroupsLabel }
            .Concat(_groups.Select(g => g.Name)).ToList();
        _personOptions = new List<string> { AllPeopleLabel }
            .Concat(_pickerPeople.Select(p => p.DisplayName)).ToList();

        // The people and groups may have shrunk since the last visit. An index past the end resets
        // to the "all" entry instead of throwing.
        if (_groupIndex < 0 || _groupIndex >= _groupOptions.Count)
        {
            _groupIndex = 0;
        }

        if (_personIndex < 0 || _personIndex >= _personOptions.Count)
        {
            _personIndex = 0;
        }

        GroupButton.Text = _groupOptions[_groupIndex];
        PersonButton.Text = _personOptions[_personIndex];
    }

    // --- Filter bar (Picker modal + switches) --------------------------------

    private void OnPickGroup(object? sender, EventArgs e)
    {
        ShowPicker("group", "Csoport", _groupOptions);
    }

    private void OnPickPerson(object? sender, EventArgs e)
    {
        ShowPicker("person", "Hírnök", _personOptions);
    }

    private void ShowPicker(string mode, string title, List<string> options)
    {
        _pickerMode = mode;
        PickerTitle.Text = title;
        // Clear the old selection: if it's the same value again, SelectionChanged
        // wouldn't fire.
        PickerList.SelectedItem = null;
        PickerList.ItemsSource = options;
        PickerOverlay.IsVisible = true;
    }

    private void OnPickerItemSelected(object? sender, SelectionChangedEventArgs e)
    {
        if (e.CurrentSelection.FirstOrDefault() is not string text)
        {
            return;
        }

        if (_pickerMode == "group")
        {
            // Selection is matched by text. If two groups or people share a name, the first one in
            // the list is picked.
            int idx = _groupOptions.IndexOf(text);
            if (idx >= 0)
            {
                _groupIndex = idx;
                GroupButton.Text = text;
            }
        }
        else
        {
            int idx = _personOptions.IndexOf(text);
            if (idx >= 0)
            {
                _personIndex = idx;
                PersonButton.Text = text;
            }
        }

        HidePicker();
        RebuildRows();
    }

    private void OnPickerCancel(object? sender, EventArgs e)
    {
        HidePicker();
    }

    private void HidePicker()
    {
        PickerOverlay.IsVisible = false;
        // Detaching the options means the next ShowPicker starts with an empty list before its own
        // items are assigned.
        PickerList.ItemsSource = null;
    }

    // --- Month load / rebuild ------------------------------------------------

    private async Task LoadMonthAsync()
    {
        // _year stays 0 until a month has been selected. A load before that has no month to query.
        if (_year == 0)
        {
            return;
        }

        ICongregationRepository repo = await _repositoryProvider.GetRepositoryAsync();
        IReadOnlyList<FieldServiceReport> reports =
            await repo.GetFieldServiceReportsForMonthAsync(_year, _month);
        // Only one report per person is kept. If the store returns duplicates, the first one wins.
        _reportsByPerson = reports.GroupBy(r => r.PersonId).ToDictionary(g => g.Key, g => g.First());

        RebuildRows();
    }

    private void RebuildRows()
    {
        // Picker index -> entity: 0 = no filter ("All groups"/"Everyone"); otherwise the
        // option list's order.
        Guid? groupFilter = _groupIndex <= 0 ? null : _groups[_groupIndex - 1].Id;
        Guid? personFilter = _personIndex <= 0 ? null : _pickerPeople[_personIndex - 1].Id;
        bool includeInactive = IncludeInactiveSwitch.IsToggled;

        // Person picker takes precedence (a single row for that person, inactive or not);
        // otherwise the roster of the selected group with the inactive switch.
        IReadOnlyList<Person> targets = personFilter.HasValue
            ? FieldServiceRoster.Roster(_people, true, null, personFilter.Value)
            : FieldServiceRoster.Roster(_people, includeInactive, groupFilter);

        // The rows are rebuilt from scratch, so the pending edits of the old row objects are
        // saved first.
        _ = FlushAsync();
        Rows.Clear();
        foreach (Person person in targets)
        {
            _reportsByPerson.TryGetValue(person.Id, out FieldServiceReport? existing);
            var row = new ReportRowVm(person, existing);
            // Each new row is subscribed once. The old rows are discarded with Rows.Clear, so
            // their events no longer reach the page's set.
            row.Edited += OnRowEdited;
            Rows.Add(row);
        }
    }

    private void OnFilterChanged(object? sender, EventArgs e)
    {
        // While set, switch changes don't rebuild the rows.
        if (_suppressFilterEvents)
        {
            return;
        }

        RebuildRows();
    }

    // --- Saving (autosave debounced + on leaving; last save wins) ------------

    private void OnRowEdited(object? sender, EventArgs e)
    {
        if (sender is not ReportRowVm row)
        {
            return;
        }

        _dirty.Add(row);
        // Each edit takes a new generation. Only the delay whose generation is still current when
        // it wakes flushes, so a burst of typing ends in a single save about 600 ms after the last
        // keystroke.
        int gen = ++_saveGeneration;
        _ = AutoSaveAfterDelayAsync(gen);
    }

    private async Task AutoSaveAfterDelayAsync(int generation)
    {
        try
        {
            // Not cancellable, so the catch only covers an unexpected failure of the wait itself.
            await Task.Delay(600);
        }
        catch
        {
            return;  // the wait was aborted.
        }

        if (generation != _saveGeneration)
        {
            return;  // a newer edit came in — that one saves.
        }

        await FlushAsync();
    }

    /// <summary>Saves the current month's dirty rows: empty row -> deletion, otherwise
    /// upsert (empty rows are not stored).</summary>
    public async Task FlushAsync()
    {
        if (_dirty.Count == 0)
        {
            return;
        }

        // Bumping the generation here makes any autosave already waiting see a mismatch and skip,
        // so a flush on leaving or on a month switch isn't repeated 600 ms later.
        _saveGeneration++;

        await _saveLock.WaitAsync();
        try
        {
            // Re-check inside the lock: another flush might have emptied the queue due to the wait.
            ReportRowVm[] pending = _dirty.ToArray();
            // Clearing before the awaits lets edits made during the save land in a fresh set for
            // the next flush instead of being lost.
            _dirty.Clear();
            if (pending.Length == 0)
            {
                return;
            }

            ICongregationRepository repo = await _repositoryProvider.GetRepositoryAsync();
            // The author falls back to the local user id when no own person is linked yet.
            Guid by = OnboardingState.MyPersonId != Guid.Empty
                ? OnboardingState.MyPersonId
                : OnboardingState.LocalUserId;
            int year = _year;
            // Captured once inside the lock, so every pending row is saved to the same month.
            // OnMonthSelected awaits the flush before it changes _year and _month.
            int month = _month;
            // The cache of the month being saved; a month switch during the awaits replaces the field.
            Dictionary<Guid, FieldServiceReport> cache = _reportsByPerson;

            foreach (ReportRowVm row in pending)
            {
                FieldServiceReport report = row.ToReport(year, month, by);
                if (report.IsEmpty)
                {
                    // An empty report is never upserted. The deletion is keyed by the report id
                    // from ToReport, and the cache entry goes too, so a later rebuild shows the
                    // row blank.
                    await repo.DeleteFieldServiceReportAsync(report.Id);
                    cache.Remove(report.PersonId);
                }
                else
                {
                    await repo.SaveFieldServiceReportAsync(report);
                    // Keeps the cache in step with the store so a filter change rebuilds rows from
                    // what was just saved, without reloading the month.
                    cache[report.PersonId] = report;
                }
            }
        }
        finally
        {
            _saveLock.Release();
        }
    }
}
