/*
 * Lists the circuit overseer visits, which are congregation events of the CircuitOverseerVisit
 * type, and edits one visit at a time in a detail panel. ReloadAsync fills the list, and
 * ShowDetail then builds the editors for the selected or new visit from the visit's days. The day
 * range comes from the date pickers, not the event. Collect copies the editors back into the
 * shared _current object, both before a date change rebuilds the editors and before a save. The
 * _showing flag keeps programmatic picker changes from triggering that rebuild. Saving validates
 * first, then stores, reloads the list and shows the saved object again.
 */
using Congregation.Core.Entities;
using Congregation.Core.Storage;
using Congregation.FieldService.Storage;
using Microsoft.Maui.Controls;

namespace Congregation.FieldService.Pages;

public partial class CircuitOverseerPage : ContentPage
{
    /// <summary>
    /// Indexed by (int)DayOfWeek, where Sunday is 0, so the array must start with Sunday.
    /// </summary>
    private static readonly string[] DayNames = ["vasárnap", "hétfő", "kedd", "szerda", "csütörtök", "péntek", "szombat"];
    /// <summary>
    /// Used both as an action-sheet option and as the host label. PickHostAsync recognises the hall
    /// by comparing the chosen text with this value.
    /// </summary>
    private const string KingdomHall = "Királyságterem";

    private readonly FieldServiceRepositoryProvider _repositoryProvider;
    private readonly AppSettings _settings;
    private List<Person> _people = [];
    private List<CongregationEvent> _visits = [];
    private CongregationProfile? _profile;
    private CongregationEvent? _current;
    /// <summary>
    /// _isNew hides the delete button and blocks deletion. _showing is true only while ShowDetail
    /// sets the pickers.
    /// </summary>
    private bool _isNew, _showing;
    /// <summary>
    /// These lists hold the editors in the same order as their panels' children, and Collect writes
    /// them back in that order.
    /// </summary>
    private readonly List<LunchEditor> _lunch = [];
    private readonly List<OutreachEditor> _outreach = [];
    private readonly List<SlotEditor> _slots = [];
    /// <summary>
    /// Null until BuildFullProgram runs for the first visit shown. Collect treats null as no
    /// meeting.
    /// </summary>
    private SlotEditor? _elders, _pioneer;
    private CheckBox? _eldersCheck, _pioneerCheck;
    private Entry? _serviceTalk, _publicTalk, _concludingTalk;

    /// <summary>
    /// The repository provider and settings are taken as arguments; the visits are read when the
    /// page appears.
    /// </summary>
    public CircuitOverseerPage(
        FieldServiceRepositoryProvider repositoryProvider,
        AppSettings settings)
    {
        _repositoryProvider = repositoryProvider;
        _settings = settings;
        InitializeComponent();
        // Restores the last full-programme choice from the settings.
        FullProgramCheck.IsChecked = _settings.FullCircuitOverseerProgram;
        // A date change alters the visit's days, so the day-bound editors are rebuilt from what
        // was entered so far.
        StartPicker.DateSelected += (_, _) => OnDatesChanged();
        EndPicker.DateSelected += (_, _) => OnDatesChanged();
    }

    private void OnFullProgramToggled(object? sender, CheckedChangedEventArgs e)
    {
        // The choice is persisted, and the talks, elders and pioneer panels are shown or hidden
        // together.
        _settings.FullCircuitOverseerProgram = e.Value;
        FullProgramPanel.IsVisible = EldersPanel.IsVisible = PioneerPanel.IsVisible = e.Value;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        try
        {
            // Each time the page appears, the list is reloaded and the detail panel is closed, so
            // edits that were not saved are dropped.
            await ReloadAsync();
            ShowEmptyState();
        }
        catch (Exception ex)
        {
            Fail(ex.Message);
        }
    }

    private async Task ReloadAsync()
    {
        var repository = await _repositoryProvider.GetRepositoryAsync();
        // Sorted by display name, ignoring case, in the current culture. This order is also the
        // order of the names in the pick lists.
        _people = [.. (await repository.GetAllPeopleAsync()).OrderBy(p => p.DisplayName, StringComparer.CurrentCultureIgnoreCase)];
        _profile = await repository.GetCongregationProfileAsync();
        // Only circuit overseer visits are kept, newest start date first.
        _visits = [.. (await repository.GetAllCongregationEventsAsync())
            .Where(e => e.Type == CongregationEventType.CircuitOverseerVisit)
            .OrderByDescending(e => e.StartDate)];
        // The end falls back to the start when missing, and only its month and day are shown.
        VisitsList.ItemsSource = _visits
            .Select(v => new VisitRow(v.Id, $"{v.StartDate:yyyy.MM.dd.} – {v.EndDate ?? v.StartDate:MM.dd.}", v.CircuitOverseerName ?? ""))
            .ToList();
        StatusLabel.Text = $"{_visits.Count} látogatás";
    }

    private void ShowEmptyState()
    {
        _current = null;
        EmptyStateLabel.IsVisible = true;
        DetailPanel.IsVisible = false;
        ErrorLabel.IsVisible = false;
    }

    private void OnVisitSelected(object? sender, SelectionChangedEventArgs e)
    {
        // Ignores a cleared selection and rows whose visit is no longer in _visits.
        if (e.CurrentSelection.FirstOrDefault() is not VisitRow row || _visits.FirstOrDefault(v => v.Id == row.Id) is not { } visit)
            return;
        _isNew = false;
        ShowDetail(visit);
    }

    private void OnAddClicked(object? sender, EventArgs e)
    {
        // A visit runs Tuesday to Sunday; the next Tuesday is offered.
        var today = DateOnly.FromDateTime(DateTime.Today);
        // (Tuesday − today + 7) % 7 days ahead. On a Wednesday (3) that is (2 − 3 + 7) % 7 = 6
        // days. On a Tuesday it is 0, so today itself is offered.
        var start = today.AddDays(((int)DayOfWeek.Tuesday - (int)today.DayOfWeek + 7) % 7);
        _isNew = true;
        // With the selection cleared, picking any row afterwards, even the one shown before,
        // raises SelectionChanged again.
        VisitsList.SelectedItem = null;
        ShowDetail(new CongregationEvent
        {
            Id = Guid.NewGuid(),
            Type = CongregationEventType.CircuitOverseerVisit,
            Name = "Körzetfelvigyázói látogatás",
            StartDate = start,
            EndDate = start.AddDays(5),
            CircuitOverseerName = _profile?.CircuitOverseerName,
            CircuitOverseerSpouseName = _profile?.CircuitOverseerWifeName,
            UpdatedAt = DateTimeOffset.UtcNow,
            UpdatedBy = Guid.Empty,
        });
    }

    private void ShowDetail(CongregationEvent ev)
    {
        _current = ev;
        EmptyStateLabel.IsVisible = false;
        ErrorLabel.IsVisible = false;
        DetailPanel.IsVisible = true;
        DeleteButton.IsVisible = !_isNew;
        OverseerEntry.Text = ev.CircuitOverseerName;
        SpouseEntry.Text = ev.CircuitOverseerSpouseName;
        // The flag brackets the picker updates, so their DateSelected events do not collect into
        // and rebuild the visit being loaded.
        _showing = true;
        StartPicker.Date = ev.StartDate.ToDateTime(TimeOnly.MinValue);
        EndPicker.Date = (ev.EndDate ?? ev.StartDate).ToDateTime(TimeOnly.MinValue);
        _showing = false;
        // Runs after the pickers hold the visit's dates, because VisitDays reads the pickers
        // rather than ev.
        BuildEditors(ev);
    }

    /// <summary>The visit's days (at most a week) with their labels.</summary>
    private (DayOfWeek Day, string Label)[] VisitDays()
    {
        // A null picker date falls back to today.
        var start = DateOnly.FromDateTime(StartPicker.Date ?? DateTime.Today);
        var end = DateOnly.FromDateTime(EndPicker.Date ?? DateTime.Today);
        var days = new List<(DayOfWeek, string)>();
        // The first day is always added, even when end is before start, and at most seven are
        // taken. Tuesday to Sunday gives six entries, and an end before the start gives only the
        // start day. Capping at seven keeps each DayOfWeek unique in the list.
        for (var d = start; days.Count == 0 || (d <= end && days.Count < 7); d = d.AddDays(1))
            days.Add((d.DayOfWeek, $"{DayNames[(int)d.DayOfWeek]} ({d:MM.dd.})"));
        return [.. days];
    }

    private void BuildEditors(CongregationEvent ev)
    {
        var days = VisitDays();
        BuildFullProgram(ev);

        LunchPanel.Children.Clear();
        _lunch.Clear();
        LunchPanel.Children.Add(new Label { Text = "Ebéd", FontAttributes = FontAttributes.Bold });
        foreach (var (day, label) in days)
        {
            // One lunch editor for each visit day, matched to the stored plan by DayOfWeek. Stored
            // entries for days outside the range get no editor, so the next Collect leaves them
            // out.
            var editor = new LunchEditor(day, label, ev.LunchPlan?.FirstOrDefault(l => l.Day == day)?.PersonId, NameOf, PickPersonAsync);
            _lunch.Add(editor);
            LunchPanel.Children.Add(editor.View);
        }

        OutreachPanel.Children.Clear();
        _outreach.Clear();
        // Outreach and field service slots are rebuilt from the stored plans regardless of the
        // current day range.
        foreach (var slot in ev.OutreachPlan ?? [])
            AddOutreachEditor(slot);

        SlotsPanel.Children.Clear();
        _slots.Clear();
        foreach (var slot in ev.FieldServicePlan ?? [])
            AddSlotEditor(slot);
        // Updates the "no slots" label, which depends on _slots after the rebuild.
        RefreshSlotsEmptyState();
    }

    /// <summary>
    /// The talks and the elders and pioneer meetings; shown only with the full programme.
    /// </summary>
    private void BuildFullProgram(CongregationEvent ev)
    {
        var days = VisitDays();
        FullProgramPanel.Children.Clear();
        _serviceTalk = new Entry { Text = ev.ServiceTalkTitle, Placeholder = "Szolgálati előadás" };
        _publicTalk = new Entry { Text = ev.PublicTalkTitle, Placeholder = "Nyilvános előadás" };
        _concludingTalk = new Entry { Text = ev.ConcludingTalkTitle, Placeholder = "Záró előadás" };
        FullProgramPanel.Children.Add(new Label { Text = "Előadások", FontAttributes = FontAttributes.Bold });
        FullProgramPanel.Children.Add(_serviceTalk);
        FullProgramPanel.Children.Add(_publicTalk);
        FullProgramPanel.Children.Add(_concludingTalk);

        // A missing meeting starts with the check unchecked and defaults of the first visit day,
        // 19:00 and the Kingdom Hall. The pioneer meeting defaults to 14:00 in the same way.
        var elders = ev.EldersMeeting;
        (_eldersCheck, _elders) = MeetingEditor(EldersPanel, "Vének összejövetele", elders is not null,
            new CoFieldServiceSlot(elders?.Day ?? days[0].Day, elders?.Time ?? new TimeOnly(19, 0), elders?.HostId, elders?.HostIsKingdomHall ?? true), days);
        var pioneer = ev.PioneerMeeting;
        (_pioneerCheck, _pioneer) = MeetingEditor(PioneerPanel, "Úttörő-összejövetel", pioneer is not null,
            new CoFieldServiceSlot(pioneer?.Day ?? days[0].Day, pioneer?.Time ?? new TimeOnly(14, 0), pioneer?.HostId, pioneer?.HostIsKingdomHall ?? true), days);
        // The panels follow the full-programme checkbox, which was restored from the settings.
        FullProgramPanel.IsVisible = EldersPanel.IsVisible = PioneerPanel.IsVisible = FullProgramCheck.IsChecked;
    }

    private (CheckBox, SlotEditor) MeetingEditor(Layout panel, string title, bool held, CoFieldServiceSlot slot, (DayOfWeek Day, string Label)[] days)
    {
        panel.Children.Clear();
        // Unchecking only hides the editor, so its values stay. Collect saves the meeting only
        // while the box is checked.
        var check = new CheckBox { IsChecked = held };
        // Meeting editors cannot be removed, only switched off with the checkbox.
        var editor = new SlotEditor(slot, days, PickHostAsync, removable: false) { HostLabel = HostText(slot.HostId, slot.HostIsKingdomHall) };
        editor.View.IsVisible = held;
        check.CheckedChanged += (_, e) => editor.View.IsVisible = e.Value;
        panel.Children.Add(new HorizontalStackLayout { Spacing = 8, Children = { check, new Label { Text = title, FontAttributes = FontAttributes.Bold, VerticalOptions = LayoutOptions.Center } } });
        panel.Children.Add(editor.View);
        return (check, editor);
    }

    private void OnAddOutreachClicked(object? sender, EventArgs e) =>
        AddOutreachEditor(new CoOutreachSlot(VisitDays()[0].Day, new TimeOnly(15, 0), CoOutreachWith.CircuitOverseer, CoOutreachType.Pastoral, null));

    private void AddOutreachEditor(CoOutreachSlot slot)
    {
        var editor = new OutreachEditor(slot, VisitDays(), NameOf, PickPersonAsync, PickPersonAsync);
        // Removing an editor takes it out of both the list and the panel, keeping Collect's order
        // in step with the screen.
        editor.RemoveRequested += () =>
        {
            _outreach.Remove(editor);
            OutreachPanel.Children.Remove(editor.View);
        };
        _outreach.Add(editor);
        OutreachPanel.Children.Add(editor.View);
    }

    private void OnAddSlotClicked(object? sender, EventArgs e)
    {
        // A new slot has no host, so saving is refused until a place is picked.
        AddSlotEditor(new CoFieldServiceSlot(VisitDays()[0].Day, new TimeOnly(9, 30), null));
        RefreshSlotsEmptyState();
    }

    private void AddSlotEditor(CoFieldServiceSlot slot)
    {
        var editor = new SlotEditor(slot, VisitDays(), PickHostAsync) { HostLabel = HostText(slot.HostId, slot.HostIsKingdomHall) };
        editor.RemoveRequested += () =>
        {
            _slots.Remove(editor);
            SlotsPanel.Children.Remove(editor.View);
            RefreshSlotsEmptyState();
        };
        _slots.Add(editor);
        SlotsPanel.Children.Add(editor.View);
    }

    private void RefreshSlotsEmptyState() => NoSlotsLabel.IsVisible = _slots.Count == 0;

    private void OnDatesChanged()
    {
        // Nothing is collected when no visit is open or while ShowDetail is setting the dates.
        if (_current is null || _showing)
            return;
        // Collecting first keeps what was entered, because BuildEditors rebuilds only from the
        // event's stored values.
        Collect(_current);
        BuildEditors(_current);
    }

    /// <summary>Writes what the editors hold into the visit.</summary>
    private void Collect(CongregationEvent ev)
    {
        // Trimmed, or null when the entry has no text. Save rejects a blank name before this runs.
        ev.CircuitOverseerName = OverseerEntry.Text?.Trim();
        // A blank spouse name is stored as null rather than as an empty string.
        ev.CircuitOverseerSpouseName = string.IsNullOrWhiteSpace(SpouseEntry.Text) ? null : SpouseEntry.Text.Trim();
        ev.StartDate = DateOnly.FromDateTime(StartPicker.Date ?? DateTime.Today);
        ev.EndDate = DateOnly.FromDateTime(EndPicker.Date ?? DateTime.Today);
        // Derived from the dates, so a visit with equal start and end counts as one day.
        ev.SingleDay = ev.EndDate == ev.StartDate;
        ev.ServiceTalkTitle = _serviceTalk?.Text;
        ev.PublicTalkTitle = _publicTalk?.Text;
        ev.ConcludingTalkTitle = _concludingTalk?.Text;
        // The generic slot from the editor is copied into the elders meeting type, and only while
        // its checkbox is ticked.
        ev.EldersMeeting = _eldersCheck?.IsChecked == true && _elders?.ToSlot() is { } e ? new CoEldersMeetingSlot(e.Day, e.Time, e.HostId, e.HostIsKingdomHall) : null;
        ev.PioneerMeeting = _pioneerCheck?.IsChecked == true && _pioneer?.ToSlot() is { } p ? new CoPioneerMeetingSlot(p.Day, p.Time, p.HostId, p.HostIsKingdomHall) : null;
        // Each plan is replaced wholesale by what the editors hold, in screen order.
        ev.LunchPlan = [.. _lunch.Select(l => l.ToSlot())];
        ev.OutreachPlan = [.. _outreach.Select(o => o.ToSlot())];
        ev.FieldServicePlan = [.. _slots.Select(s => s.ToSlot())];
    }

    private async void OnSaveClicked(object? sender, EventArgs e)
    {
        if (_current is null)
            return;
        ErrorLabel.IsVisible = false;
        // Each check shows its message and returns before anything is collected, so _current is
        // left unchanged.
        if (string.IsNullOrWhiteSpace(OverseerEntry.Text))
        {
            Fail("Add meg a körzetfelvigyázó nevét.");
            return;
        }
        if (EndPicker.Date < StartPicker.Date)
        {
            Fail("A látogatás vége nem lehet a kezdete előtt.");
            return;
        }
        // Only field service slots need a host; the meeting editors are not checked here.
        if (_slots.Any(s => !s.HasHost))
        {
            Fail("Minden szolgálati alkalomhoz válassz helyszínt.");
            return;
        }
        try
        {
            // The reference is kept because ReloadAsync refills _visits with fresh objects.
            // Showing this object again keeps the edited state on screen.
            var visit = _current;
            Collect(visit);
            visit.UpdatedAt = DateTimeOffset.UtcNow;
            await (await _repositoryProvider.GetRepositoryAsync()).SaveCongregationEventAsync(visit);
            // Cleared before ShowDetail, which reads the flag to show the delete button.
            _isNew = false;
            await ReloadAsync();
            ShowDetail(visit);
            StatusLabel.Text = "Mentve.";
        }
        catch (Exception ex)
        {
            Fail(ex.Message);
        }
    }

    private async void OnDeleteClicked(object? sender, EventArgs e)
    {
        // A visit that has never been saved cannot be deleted.
        if (_current is not { } visit || _isNew)
            return;
        if (!await DisplayAlert("Látogatás törlése", $"Törlöd a(z) {visit.StartDate:yyyy.MM.dd.} kezdetű látogatást?", "Törlés", "Mégse"))
            return;
        try
        {
            await (await _repositoryProvider.GetRepositoryAsync()).DeleteCongregationEventAsync(visit.Id);
            await ReloadAsync();
            // After deletion the detail panel closes, because the deleted visit is no longer
            // listed.
            ShowEmptyState();
        }
        catch (Exception ex)
        {
            Fail(ex.Message);
        }
    }

    private void Fail(string message)
    {
        ErrorLabel.Text = message;
        ErrorLabel.IsVisible = true;
    }

    /// <summary>
    /// A null id or a person not found gives "—".
    /// </summary>
    private string NameOf(Guid? id) => _people.FirstOrDefault(p => p.Id == id)?.DisplayName ?? "—";

    /// <summary>
    /// The Kingdom Hall flag wins over any id. An unknown person gives an empty text, and an
    /// address, when present, is added in parentheses.
    /// </summary>
    private string HostText(Guid? id, bool isKingdomHall) =>
        isKingdomHall ? KingdomHall : _people.FirstOrDefault(p => p.Id == id) is { } p
            ? string.IsNullOrWhiteSpace(p.Address) ? p.DisplayName : $"{p.DisplayName} ({p.Address})"
            : "";

    /// <summary>Picks a person by name; cancelling keeps the current one, "Senki" clears it.</summary>
    private async Task<Guid?> PickPersonAsync(string title, Guid? current)
    {
        // "Senki" is offered only when someone is already set.
        var choice = await DisplayActionSheet(title, "Mégse", current is null ? null : "Senki", [.. _people.Select(p => p.DisplayName)]);
        // Cancelling returns the cancel text, which matches no name, so current is kept. With
        // duplicate display names the first match in sorted order is taken.
        return choice == "Senki" ? null : _people.FirstOrDefault(p => p.DisplayName == choice)?.Id ?? current;
    }

    /// <summary>The Kingdom Hall or one of the people who can host field service; null when cancelled.</summary>
    private async Task<(Guid? Id, bool IsKingdomHall, string LocationDisplay)?> PickHostAsync(Guid? current)
    {
        // Only people marked as able to host field service are offered, after the Kingdom Hall.
        var hosts = _people.Where(p => p.CanHostFieldService).ToList();
        var choice = await DisplayActionSheet("Helyszín", "Mégse", null, [KingdomHall, .. hosts.Select(p => p.DisplayName)]);
        if (choice == KingdomHall)
            return (null, true, KingdomHall);
        // A cancelled or unmatched choice gives null rather than a tuple.
        return hosts.FirstOrDefault(p => p.DisplayName == choice) is { } host ? (host.Id, false, HostText(host.Id, false)) : null;
    }
}
