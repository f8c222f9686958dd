/*
 * Lets the user create or edit one public-witnessing shift: its location, date, start and end
 * time, and up to three participants. The constructor fills the controls from an existing shift or
 * from presets. OnAppearing loads people, the matching duty type, the pick context and any
 * existing signups from the repository. Participants are added through PersonSelectionPage and
 * removed with row buttons, in memory only. Save writes the shift first and then reconciles its
 * signup records with the in-memory list.
 */
using System.Globalization;
using Congregation.App.Storage;
using Congregation.Core.Entities;
using Congregation.Core.PublicWitnessing;
using Congregation.Core.Storage;

namespace Congregation.App;

/// <summary>
/// Form for one public-witnessing shift (time window + up to 3
/// participants).
/// </summary>
public partial class PublicWitnessingShiftEditPage : ContentPage
{
    /// <summary>
    /// Enforced only when adding (alert, disabled button), not again on save.
    /// </summary>
    private const int MaxParticipants = 3;
    /// <summary>
    /// Matched case-insensitively against field-service duty type names, and passed to
    /// PersonSelectionPage as both of its title texts.
    /// </summary>
    private const string DutyName = "Közterületi tanúskodás";

    private readonly CongregationRepositoryProvider _repositoryProvider;
    private readonly PublicWitnessingShift? _existing;
    private readonly List<PublicWitnessingLocation> _locations;
    /// <summary>
    /// Fixed once, so the shift and its signups saved in OnSaveClicked share the same ID even for a
    /// new shift.
    /// </summary>
    private readonly Guid _shiftId;
    private readonly List<Guid> _participants = new();

    private List<Person> _people = new();
    /// <summary>
    /// Built from all people, not only active ones, so a participant who has since become inactive
    /// still shows a name.
    /// </summary>
    private Dictionary<Guid, string> _personName = new();
    /// <summary>
    /// Stays null until loading in OnAppearing completes; adding participants does nothing before
    /// then.
    /// </summary>
    private PersonPickContext? _pickContext;
    /// <summary>
    /// Null when no matching duty type exists; the candidate list is then left unrestricted.
    /// </summary>
    private DutyType? _duty;
    private DateOnly _date;

    private static readonly string[] DayNames =
        { "Vasárnap", "Hétfő", "Kedd", "Szerda", "Csütörtök", "Péntek", "Szombat" };

    public PublicWitnessingShiftEditPage(
        CongregationRepositoryProvider repositoryProvider,
        PublicWitnessingShift? existing,
        List<PublicWitnessingLocation> activeLocations,
        DateOnly? presetDate = null,
        TimeOnly? presetStart = null)
    {
        InitializeComponent();
        _repositoryProvider = repositoryProvider;
        _existing = existing;
        _locations = activeLocations;
        _shiftId = existing?.Id ?? Guid.NewGuid();

        LocationPicker.ItemsSource = _locations.Select(l => l.Name).ToList();

        if (existing is not null)
        {
            Title = "Időpont szerkesztése";
            TitleLabel.Text = "Időpont szerkesztése";
            // FindIndex gives -1 when the stored location is not among the active ones, leaving
            // the picker empty so save asks for a location.
            LocationPicker.SelectedIndex =
                _locations.FindIndex(l => l.Id == existing.LocationId);
            _date = existing.Date;
            DateButton.Text = FormatDate(_date);
            StartPick.Time = existing.StartTime.ToTimeSpan();
            // A shift without an end time defaults to two hours after start; TimeOnly.AddHours
            // wraps past midnight, so 23:00 becomes 01:00, which save then rejects.
            EndPick.Time = (existing.EndTime ?? existing.StartTime.AddHours(2)).ToTimeSpan();
            DeleteButton.IsVisible = true;
        }
        else
        {
            _date = presetDate ?? DateOnly.FromDateTime(DateTime.Today);
            DateButton.Text = FormatDate(_date);
            var start = presetStart ?? new TimeOnly(9, 0);
            StartPick.Time = start.ToTimeSpan();
            EndPick.Time = start.AddHours(2).ToTimeSpan();
            if (_locations.Count > 0) LocationPicker.SelectedIndex = 0;
        }
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // OnAppearing runs again after the selection and calendar pages close; once the context
        // exists, reloading would append the stored signups to _participants a second time.
        if (_pickContext is not null) return;
        try
        {
            var repo = await _repositoryProvider.GetRepositoryAsync();
            // Only active people are offered for picking.
            _people = (await repo.GetAllPeopleAsync()).Where(p => p.Status == PersonStatus.Active).ToList();
            _personName = (await repo.GetAllPeopleAsync()).ToDictionary(p => p.Id, p => p.DisplayName);

            var duties = await repo.GetAllDutyTypesAsync();
            _duty = duties.FirstOrDefault(d =>
                d.Section == DutySection.FieldService &&
                string.Equals(d.Name, DutyName, StringComparison.CurrentCultureIgnoreCase));

            await BuildPickContextAsync(repo);

            if (_existing is not null)
            {
                var signups = await repo.GetAllPublicWitnessingSignupsAsync();
                _participants.AddRange(signups.Where(s => s.ShiftId == _existing.Id).Select(s => s.PersonId));
            }
            RenderParticipants();
        }
        catch (Exception ex)
        {
            // On failure _pickContext may stay null, which makes the add button a no-op.
            await DisplayAlert("Hiba", ex.Message, "OK");
        }
    }

    /// <summary>
    /// Gathers per-person lookups (group name, duty type IDs, unavailability ranges) and the shift
    /// history into the context that PersonSelectionPage uses to present candidates.
    /// </summary>
    private async Task BuildPickContextAsync(ICongregationRepository repo)
    {
        var groups = (await repo.GetAllServiceGroupsAsync()).ToDictionary(g => g.Id, g => g.Name);
        var groupByPerson = new Dictionary<Guid, string>();
        foreach (var p in _people)
            if (p.ServiceGroupId is { } gid && groups.TryGetValue(gid, out var gn)) groupByPerson[p.Id] = gn;

        var dutyByPerson = new Dictionary<Guid, HashSet<Guid>>();
        foreach (var a in await repo.GetAllPersonDutyTypeAssignmentsAsync())
        {
            // Creates each person's set on first sight; the out variable then refers to the stored
            // set.
            if (!dutyByPerson.TryGetValue(a.PersonId, out var set)) dutyByPerson[a.PersonId] = set = new HashSet<Guid>();
            set.Add(a.DutyTypeId);
        }

        var unavailability = new Dictionary<Guid, List<(DateOnly Start, DateOnly End, string Reason)>>();
        foreach (var u in await repo.GetAllUnavailabilityAsync())
        {
            if (!unavailability.TryGetValue(u.PersonId, out var l))
                unavailability[u.PersonId] = l = new List<(DateOnly, DateOnly, string)>();
            l.Add((u.DateRangeStart, u.DateRangeEnd, u.Reason));
        }

        var today = DateOnly.FromDateTime(DateTime.Today);
        // History covers shifts from two years back to one year ahead of today.
        var histShifts = await repo.GetPublicWitnessingShiftsInRangeAsync(today.AddYears(-2), today.AddYears(1));
        var allSignups = await repo.GetAllPublicWitnessingSignupsAsync();
        var history = PublicWitnessingHistory.Build(histShifts, allSignups);

        _pickContext = new PersonPickContext
        {
            People = _people,
            GroupNameByPerson = groupByPerson,
            DutyTypeIdsByPerson = dutyByPerson,
            MeetingDutyTypes = _duty is null ? new List<DutyType>() : new List<DutyType> { _duty },
            History = history,
            Unavailability = unavailability
        };
    }

    private async void OnAddParticipantClicked(object? sender, EventArgs e)
    {
        if (_pickContext is null) return;
        if (_participants.Count >= MaxParticipants)
        {
            await DisplayAlert("Betelt", $"Egy idősávban legfeljebb {MaxParticipants} testvér lehet.", "OK");
            return;
        }

        var date = _date;
        var duty = _duty;
        // Null means anyone may be picked; otherwise the set holds active people assigned the
        // duty, minus those already in the shift, and can be empty. For example, with duty holders
        // A, B, C and A already added, only B and C are offered.
        var restrict = duty is null
            ? null
            : _people
                .Where(p => _pickContext.DutyTypeIdsByPerson.GetValueOrDefault(p.Id, new HashSet<Guid>()).Contains(duty.Id))
                .Select(p => p.Id)
                .Where(id => !_participants.Contains(id))
                .ToHashSet();

        var picked = await new PersonSelectionPage(_pickContext,
                DutyName, DutyName, date, new Dictionary<Guid, List<string>>(),
                slotLabel: FormatDate(_date),
                restrictToCandidates: restrict)
            .ShowAsync(Navigation);

        // A null result means cancelled; an already-present ID is ignored so no person is listed
        // twice.
        if (picked?.PersonId is { } pid && !_participants.Contains(pid))
        {
            _participants.Add(pid);
            RenderParticipants();
        }
    }

    private void RenderParticipants()
    {
        // Rebuilds every row from _participants, and refreshes the count header and the add button
        // state.
        ParticipantsContainer.Children.Clear();
        ParticipantsHeader.Text = $"Résztvevők ({_participants.Count}/{MaxParticipants})";
        AddParticipantButton.IsEnabled = _participants.Count < MaxParticipants;

        foreach (var pid in _participants)
        {
            // The remove handler closes over this row's person ID.
            var captured = pid;
            var grid = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Star }, new ColumnDefinition { Width = GridLength.Auto } },
                Padding = new Thickness(12, 9),
                BackgroundColor = Application.Current?.RequestedTheme == AppTheme.Dark ? Color.FromArgb("#26263C") : Color.FromArgb("#EEF2F6")
            };
            grid.Add(new Label
            {
                Text = _personName.GetValueOrDefault(pid, "?"),
                FontSize = FontScale.Get(13.5),
                VerticalOptions = LayoutOptions.Center,
                TextColor = Application.Current?.RequestedTheme == AppTheme.Dark ?
                    Color.FromArgb("#EEEEEE") :
                    Color.FromArgb("#222222"),
                LineBreakMode = LineBreakMode.TailTruncation
            }, 0);

            var remove = new Button
            {
                Text = "✕",
                FontSize = FontScale.Get(13d),
                Padding = new Thickness(10, 2),
                BackgroundColor = Colors.Transparent,
                TextColor = Color.FromArgb("#C0392B")
            };
            // Removal is in memory only; the signup is deleted when the shift is saved.
            remove.Clicked += (_, _) => { _participants.Remove(captured); RenderParticipants(); };
            grid.Add(remove, 1, 0);

            ParticipantsContainer.Children.Add(grid);
        }
    }

    private async void OnSaveClicked(object? sender, EventArgs e)
    {
        // Also catches the -1 left when no location is selected.
        if (LocationPicker.SelectedIndex < 0 || LocationPicker.SelectedIndex >= _locations.Count)
        {
            await DisplayAlert("Hiányzó helyszín", "Válassz egy helyszínt.", "OK");
            return;
        }
        // Empty pickers fall back to 09:00 and 11:00.
        var start = TimeOnly.FromTimeSpan(StartPick.Time ?? new TimeSpan(9, 0, 0));
        var end = TimeOnly.FromTimeSpan(EndPick.Time ?? new TimeSpan(11, 0, 0));
        // Times are compared within one day, so a shift crossing midnight, such as 22:00 to 01:00,
        // is rejected.
        if (end <= start)
        {
            await DisplayAlert("Hibás idő", "A befejezés legyen későbbi a kezdésnél.", "OK");
            return;
        }

        // Existing notes are carried over; a new shift gets none.
        var shift = new PublicWitnessingShift
        {
            Id = _shiftId,
            LocationId = _locations[LocationPicker.SelectedIndex].Id,
            Date = _date,
            StartTime = start,
            EndTime = end,
            Notes = _existing?.Notes,
            UpdatedAt = DateTimeOffset.UtcNow,
            UpdatedBy = Guid.Empty
        };

        var repo = await _repositoryProvider.GetRepositoryAsync();
        // The shift is written before its signups.
        await repo.SavePublicWitnessingShiftAsync(shift);

        // Sync signups: add new participants, remove deleted ones.
        var allSignups = await repo.GetAllPublicWitnessingSignupsAsync();
        // Stored signups are diffed against _participants: with stored {A, B} and list [B, C], C
        // is added and A is deleted, while B is left untouched.
        var current = allSignups.Where(s => s.ShiftId == _shiftId).Select(s => s.PersonId).ToHashSet();
        foreach (var pid in _participants.Where(p => !current.Contains(p)))
            await repo.SavePublicWitnessingSignupAsync(
                new PublicWitnessingSignup { ShiftId = _shiftId, PersonId = pid, UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = Guid.Empty });
        foreach (var pid in current.Where(p => !_participants.Contains(p)))
            await repo.DeletePublicWitnessingSignupAsync(_shiftId, pid);

        await Navigation.PopAsync();
    }

    private async void OnDeleteClicked(object? sender, EventArgs e)
    {
        // The delete button is only made visible for an existing shift.
        if (_existing is null) return;
        if (!await DisplayAlert("Időpont törlése", "Biztosan törlöd ezt az időpontot a jelentkezőkkel együtt?", "Törlés", "Mégse"))
            return;

        var repo = await _repositoryProvider.GetRepositoryAsync();
        await repo.DeletePublicWitnessingShiftAsync(_existing.Id);
        await Navigation.PopAsync();
    }

    private async void OnPickDate(object? sender, EventArgs e)
    {
        var picked = await new CalendarModalPage(_date, "Dátum").ShowAsync(Navigation);
        // Null means the calendar was dismissed; the current date is kept.
        if (picked is null) return;
        _date = picked.Value;
        DateButton.Text = FormatDate(_date);
    }

    private async void OnCancelClicked(object? sender, EventArgs e) => await Navigation.PopAsync();

    /// <summary>
    /// DayOfWeek numbers Sunday as 0, matching the order of DayNames, so the cast indexes the right
    /// day name.
    /// </summary>
    private static string FormatDate(DateOnly d) =>
        d.ToString("yyyy. MM. dd.", CultureInfo.InvariantCulture) + " " + DayNames[(int)d.DayOfWeek];
}
