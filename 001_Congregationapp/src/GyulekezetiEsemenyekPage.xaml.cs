/*
 * Lists congregation events and edits the selected one in a form that saves to the repository on
 * every field change. Each appearance reloads the service groups and events, and RefreshRows
 * rebuilds the list rows. Picking a row calls LoadIntoForm, which copies the event into the
 * controls while _suppress is set. The change handlers then call SaveCurrentAsync, which copies
 * the controls back into _selected, saves it and rebuilds the rows. The type and group pickers
 * share one overlay, and _pickerTarget tells OnPickerItemSelected which index to update.
 */
using Congregation.App.Storage;
using Congregation.Core.Entities;

namespace Congregation.App;

public partial class GyulekezetiEsemenyekPage : ContentPage
{
    private readonly CongregationRepositoryProvider _repositoryProvider;
    private List<ServiceGroup> _groups = new();
    private List<CongregationEvent> _events = new();
    private CongregationEvent? _selected;
    /// <summary>
    /// True while the code itself sets controls or the list selection; SaveCurrentAsync and
    /// OnEventSelected check it so those changes neither save nor replace _selected.
    /// </summary>
    private bool _suppress;
    private readonly List<string> _typeOptions;
    /// <summary>
    /// Entry 0 is "Mindenki" (no group); entry i &gt; 0 is _groups[i - 1], so _groupIndex 0 means
    /// no group and 3 means _groups[2].
    /// </summary>
    private List<string> _groupOptions;
    /// <summary>
    /// Indexes CongregationEventTypes.All and _typeOptions alike; LoadIntoForm can leave it at -1
    /// when the event's type is not in the list.
    /// </summary>
    private int _typeIndex;
    private int _groupIndex;
    /// <summary>
    /// "type" routes a pick to the type index; any other value routes it to the group index.
    /// </summary>
    private string _pickerTarget = "";
    /// <summary>
    /// Hold the form's dates, since the date buttons only show text and the values come from
    /// CalendarModalPage.
    /// </summary>
    private DateOnly _startDate, _endDate;

    public GyulekezetiEsemenyekPage(CongregationRepositoryProvider repositoryProvider)
    {
        // Labels keep the order of CongregationEventTypes.All, so one index is valid for both.
        _typeOptions = CongregationEventTypes.All.Select(t => t.Label).ToList();
        _groupOptions = new List<string> { "Mindenki" };
        InitializeComponent();
        _repositoryProvider = repositoryProvider;
        PickerList.ItemTemplate = BuildCellDataTemplate();
        // Time changes are observed through PropertyChanged; OnTimePickerChanged ignores every
        // property except Time.
        StartTimePicker.PropertyChanged += OnTimePickerChanged;
        EndTimePicker.PropertyChanged += OnTimePickerChanged;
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
            var groups = await repo.GetAllServiceGroupsAsync();
            // Takes the chosen group's Id before _groups is replaced, because _groupIndex points
            // into the old list; index 2 gives the old _groups[1].
            Guid? prevGroupId = _groupIndex > 0 && _groupIndex <= _groups.Count ? _groups[_groupIndex - 1].Id : null;
            _groups = groups.OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            // Group options are rebuilt on every appearance so groups added elsewhere show up;
            // _groupIndex is mapped to the same group's new position.
            _groupOptions = new List<string> { "Mindenki" };
            _groupOptions.AddRange(_groups.Select(g => g.Name));
            if (prevGroupId is Guid gid)
            {
                // A group that no longer exists gives FindIndex -1, so the index becomes 0 and the
                // button shows "Mindenki".
                _groupIndex = _groups.FindIndex(g => g.Id == gid) + 1;
                GroupButton.Text = _groupOptions[_groupIndex];
            }

            var evs = await repo.GetAllCongregationEventsAsync();
            _events = evs.ToList();
            // Swaps in the freshly loaded instance with the same Id so later saves change the
            // object held in _events; it becomes null if the event is gone.
            if (_selected is { } cur) _selected = _events.FirstOrDefault(x => x.Id == cur.Id);
            RefreshRows();
        }
        catch (Exception ex)
        {
            await DisplayAlert("Hiba", ex.Message, "OK");
        }
    }

    private void RefreshRows()
    {
        var selectedId = _selected?.Id;
        // Rows are ordered by start date and titled "[group] name", with the group resolved by
        // GroupName.
        var rows = _events.OrderBy(e => e.StartDate)
            .Select(e => new CongregationEventRow(e.Id, DateLabel(e), $"[{GroupName(e.ServiceGroupId)}] {e.Name}"))
            .ToList();
        // Setting ItemsSource and SelectedItem raises OnEventSelected; the flag keeps that from
        // replacing _selected or reloading the form over current edits.
        _suppress = true;
        EventsList.ItemsSource = rows;
        var selectedRow = selectedId is Guid id ? rows.FirstOrDefault(x => x.Id == id) : null;
        EventsList.SelectedItem = selectedRow;
        // The rows are new objects, so the highlight flag is set again on the row matching the
        // kept Id.
        if (selectedRow != null) selectedRow.IsSelected = true;
        _suppress = false;
    }

    private static string DateLabel(CongregationEvent e)
    {
        var start = e.StartDate.ToString("yyyy. MM. dd.", System.Globalization.CultureInfo.InvariantCulture);
        // A range is shown only for a multi-day event whose end date exists and differs from the
        // start; otherwise only the start date appears.
        if (!e.SingleDay && e.EndDate is DateOnly end && end != e.StartDate)
            return $"{start} - {end.ToString("yyyy. MM. dd.", System.Globalization.CultureInfo.InvariantCulture)}";
        return start;
    }

    private async void OnNew(object? sender, EventArgs e)
    {
        try
        {
            var d = DateOnly.FromDateTime(DateTime.Today);
            // The new event is saved at once with defaults: today, single day, the SpecialEvent
            // type and its label as name.
            var ev = new CongregationEvent
            {
                Id = Guid.NewGuid(),
                Type = CongregationEventType.SpecialEvent,
                Name = CongregationEventTypes.Label(CongregationEventType.SpecialEvent),
                StartDate = d,
                SingleDay = true,
                UpdatedAt = DateTimeOffset.UtcNow,
                UpdatedBy = Guid.Empty
            };
            var repo = await _repositoryProvider.GetRepositoryAsync();
            await repo.SaveCongregationEventAsync(ev);
            // Added to the local list instead of reloading, then selected and loaded so the user
            // can edit it immediately.
            _events.Add(ev);
            _selected = ev;
            RefreshRows();
            LoadIntoForm(ev);
            NameEntry.Focus();
        }
        catch (Exception ex) { await DisplayAlert("Hiba (új)", ex.ToString(), "OK"); }
    }

    private async void OnDelete(object? sender, EventArgs e)
    {
        if (_selected is null) return;
        // An empty name is replaced by "esemény" in the confirmation text.
        bool ok = await DisplayAlert("Törlés",
            $"Biztosan törlöd: {(_selected.Name.Length > 0 ? _selected.Name : "esemény")}?",
            "Törlés", "Mégse");
        if (!ok) return;
        var repo = await _repositoryProvider.GetRepositoryAsync();
        await repo.DeleteCongregationEventAsync(_selected.Id);
        // The local list is pruned and the form hidden, because nothing is selected after the
        // delete.
        _events.RemoveAll(x => x.Id == _selected.Id);
        _selected = null;
        FormPanel.IsVisible = false;
        DeleteButton.IsVisible = false;
        RefreshRows();
    }

    private void OnEventSelected(object? sender, SelectionChangedEventArgs e)
    {
        // Highlight flags are cleared on the old rows and set on the new one even while
        // suppressed, so the list stays in step.
        foreach (var prev in e.PreviousSelection.OfType<CongregationEventRow>())
            prev.IsSelected = false;

        var row = e.CurrentSelection.FirstOrDefault() as CongregationEventRow;
        if (row != null) row.IsSelected = true;
        if (_suppress) return;
        // Maps the row back to its event by Id; a cleared selection hides the form and the delete
        // button.
        _selected = row is null ? null : _events.FirstOrDefault(x => x.Id == row.Id);
        if (_selected is not null) LoadIntoForm(_selected);
        else { FormPanel.IsVisible = false; DeleteButton.IsVisible = false; }
    }

    private async void OnFieldChanged(object? sender, EventArgs e) => await SaveCurrentAsync();
    private async void OnFieldUnfocused(object? sender, FocusEventArgs e) => await SaveCurrentAsync();

    private void OnPickType(object? s, EventArgs e) => ShowPicker("type", "Esemény típusa", _typeOptions, _typeIndex);
    private void OnPickGroup(object? s, EventArgs e) => ShowPicker("group", "Csoport", _groupOptions, _groupIndex);

    private void ShowPicker(string target, string title, List<string> options, int selectedIndex)
    {
        _pickerTarget = target;
        PickerTitle.Text = title;
        PickerList.SelectedItem = null;
        PickerList.ItemsSource = options;
        PickerOverlay.IsVisible = true;
        // A negative index skips scrolling, and any exception from ScrollTo is swallowed so the
        // overlay still opens.
        if (selectedIndex >= 0)
        {
            try { PickerList.ScrollTo(selectedIndex, position: ScrollToPosition.Center, animate: false); } catch { }
        }
    }

    private async void OnPickerItemSelected(object? sender, SelectionChangedEventArgs e)
    {
        if (e.CurrentSelection.FirstOrDefault() is not string chosen) return;
        if (_pickerTarget == "type")
        {
            // Looked up by label, so duplicate labels resolve to the first match.
            _typeIndex = _typeOptions.IndexOf(chosen);
            TypeButton.Text = chosen;
            // The custom name row is shown only for the Other type.
            CustomNameRow.IsVisible = _typeIndex >= 0 &&
                                      CongregationEventTypes.All[_typeIndex].Type == CongregationEventType.Other;
        }
        else
        {
            _groupIndex = _groupOptions.IndexOf(chosen);
            GroupButton.Text = chosen;
        }
        HidePicker();
        await SaveCurrentAsync();
    }

    private void OnPickerCancel(object? sender, EventArgs e) => HidePicker();

    private void HidePicker()
    {
        PickerOverlay.IsVisible = false;
        PickerList.ItemsSource = null;
    }

    private async void OnPickStartDate(object? sender, EventArgs e)
    {
        var picked = await new CalendarModalPage(_startDate, "Kezdő dátum").ShowAsync(Navigation);
        if (picked is null) return;
        _startDate = picked.Value;
        StartDateButton.Text = FormatDate(_startDate);
        // The end date is pulled up to a later start so the range never starts after it ends.
        if (_endDate < _startDate)
        {
            _endDate = _startDate;
            EndDateButton.Text = FormatDate(_endDate);
        }
        await SaveCurrentAsync();
    }

    private async void OnPickEndDate(object? sender, EventArgs e)
    {
        var picked = await new CalendarModalPage(_endDate, "Befejezés dátuma").ShowAsync(Navigation);
        if (picked is null) return;
        _endDate = picked.Value;
        EndDateButton.Text = FormatDate(_endDate);
        await SaveCurrentAsync();
    }

    private static string FormatDate(DateOnly d) =>
        d.ToString("yyyy. MM. dd.", System.Globalization.CultureInfo.InvariantCulture);

    private async void OnSingleDayChanged(object? sender, CheckedChangedEventArgs e)
    {
        // The end date stays in _endDate while disabled, so unchecking single day brings it back.
        EndDateButton.IsEnabled = !SingleDayCheck.IsChecked;
        await SaveCurrentAsync();
    }

    private async void OnShowStartTimeChanged(object? sender, CheckedChangedEventArgs e)
    {
        StartTimePicker.IsVisible = ShowStartTimeCheck.IsChecked;
        await SaveCurrentAsync();
    }

    private async void OnShowEndTimeChanged(object? sender, CheckedChangedEventArgs e)
    {
        EndTimePicker.IsVisible = ShowEndTimeCheck.IsChecked;
        await SaveCurrentAsync();
    }

    private async void OnTimePickerChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != TimePicker.TimeProperty.PropertyName) return;
        await SaveCurrentAsync();
    }

    private async Task SaveCurrentAsync()
    {
        // Does nothing while the form is being filled or when no event is selected.
        if (_suppress || _selected is null) return;
        try { await SaveCurrentCoreAsync(); }
        catch (Exception ex) { await DisplayAlert("Hiba (mentés)", ex.ToString(), "OK"); }
    }

    private async Task SaveCurrentCoreAsync()
    {
        // Clamps a -1 index to 0, so an unknown type is saved as the first entry of
        // CongregationEventTypes.All.
        var typeIdx = Math.Max(0, _typeIndex);
        _selected!.Type = CongregationEventTypes.All[typeIdx].Type;
        // Only Other keeps the typed name, trimmed, or "Egyéb" if blank; every other type takes
        // its label and drops the typed text.
        _selected.Name = _selected.Type == CongregationEventType.Other
            ? (NameEntry.Text?.Trim() is { Length: > 0 } n ? n : "Egyéb")
            : CongregationEventTypes.All[typeIdx].Label;
        _selected.Description = NullIfBlank(DescEditor.Text);
        _selected.Link = NullIfBlank(LinkEntry.Text);
        _selected.StartDate = _startDate;
        _selected.SingleDay = SingleDayCheck.IsChecked;
        // A picker without a time gives midnight; an unchecked box stores no time.
        _selected.StartTime = ShowStartTimeCheck.IsChecked ? TimeOnly.FromTimeSpan(StartTimePicker.Time ?? TimeSpan.Zero) : null;
        // A single-day event stores no end date, whatever _endDate holds.
        _selected.EndDate = SingleDayCheck.IsChecked ? null : _endDate;
        _selected.EndTime = ShowEndTimeCheck.IsChecked ? TimeOnly.FromTimeSpan(EndTimePicker.Time ?? TimeSpan.Zero) : null;
        // Index 0 stores null, which GroupName shows as "Mindenki".
        _selected.ServiceGroupId = _groupIndex <= 0 ? null : _groups[_groupIndex - 1].Id;
        _selected.UpdatedAt = DateTimeOffset.UtcNow;

        var repo = await _repositoryProvider.GetRepositoryAsync();
        await repo.SaveCongregationEventAsync(_selected);
        // Rows are rebuilt because the name, dates or group may have changed the label or the
        // order.
        RefreshRows();
    }

    private string GroupName(Guid? groupId) =>
        groupId is Guid id && _groups.FirstOrDefault(g => g.Id == id) is { } group ? group.Name : "Mindenki";

    /// <summary>Fills every control from the event and shows the form; its change events save nothing meanwhile.</summary>
    private void LoadIntoForm(CongregationEvent ev)
    {
        _suppress = true;
        _typeIndex = Array.FindIndex(CongregationEventTypes.All, t => t.Type == ev.Type);
        TypeButton.Text = _typeIndex >= 0 ? _typeOptions[_typeIndex] : CongregationEventTypes.Label(ev.Type);
        CustomNameRow.IsVisible = ev.Type == CongregationEventType.Other;
        NameEntry.Text = ev.Name;
        DescEditor.Text = ev.Description ?? "";
        LinkEntry.Text = ev.Link ?? "";
        _startDate = ev.StartDate;
        // Without an end date the end button shows the start date, which also serves as its
        // starting value.
        _endDate = ev.EndDate ?? ev.StartDate;
        StartDateButton.Text = FormatDate(_startDate);
        EndDateButton.Text = FormatDate(_endDate);
        SingleDayCheck.IsChecked = ev.SingleDay;
        EndDateButton.IsEnabled = !ev.SingleDay;
        ShowStartTimeCheck.IsChecked = ev.StartTime is not null;
        StartTimePicker.IsVisible = ev.StartTime is not null;
        // With no start time the hidden picker is preset to 9:00, and the end picker below to
        // 17:00, so ticking the checkbox saves that default.
        StartTimePicker.Time = (ev.StartTime ?? new TimeOnly(9, 0)).ToTimeSpan();
        ShowEndTimeCheck.IsChecked = ev.EndTime is not null;
        EndTimePicker.IsVisible = ev.EndTime is not null;
        EndTimePicker.Time = (ev.EndTime ?? new TimeOnly(17, 0)).ToTimeSpan();
        // A missing group Id gives 0 through FindIndex -1 + 1, so the form shows "Mindenki".
        _groupIndex = ev.ServiceGroupId is Guid gid ? _groups.FindIndex(g => g.Id == gid) + 1 : 0;
        GroupButton.Text = _groupIndex > 0 ? _groupOptions[_groupIndex] : "Mindenki";
        FormPanel.IsVisible = true;
        DeleteButton.IsVisible = true;
        _suppress = false;
    }

    /// <summary>
    /// Blank or whitespace text becomes null; any other text is stored trimmed.
    /// </summary>
    private static string? NullIfBlank(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();
}
