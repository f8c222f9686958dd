/*
 * Edits the staffing of one field service occurrence, identified by date and start time, as a
 * modal page. The user assigns a conductor, a host and a technician through PersonSelectionPage.
 * Each pick updates the page's working copy, saves or deletes the stored assignment, syncs one
 * confirmation record per role, and then rebuilds the button labels. Those labels can carry
 * confirmation markers. A caller awaits ShowAsync, and its task completes once with a
 * FieldServiceOccurrence built from the working copy when the page closes.
 */
using Congregation.App.Storage;
using Congregation.Core.Entities;
using Congregation.Core.Scheduling;
using Congregation.Core.Storage;

namespace Congregation.App;

/// <summary>
/// Egy szántóföldi szolgálati alkalom (dátum + időpont) beosztása: levezető, helyszín és technikus.
/// Minden választás azonnal mentődik, és a megbízás-jóváhagyások is ehhez igazodnak.
/// </summary>
public partial class FieldServiceOccurrenceEditPage : ContentPage
{
    private readonly CongregationRepositoryProvider _repositoryProvider;
    private readonly DateOnly _date;
    private readonly TimeOnly _time;
    private readonly string _dateLabel;

    /// <summary>
    /// Provides the picker context for the conductor and technician, and also the people list used
    /// to resolve every displayed name, including the host's.
    /// </summary>
    private readonly PersonPickContext _dutyCtx;
    /// <summary>
    /// Used only by the host picker.
    /// </summary>
    private readonly PersonPickContext _hostCtx;
    private readonly DutyType? _conductorDuty;
    private readonly DutyType? _technicianDuty;
    /// <summary>
    /// The host picker is restricted to these candidates; an empty list blocks host picking
    /// entirely.
    /// </summary>
    private readonly IReadOnlyList<Person> _hosts;
    /// <summary>
    /// Host labels are also looked up here, so a host missing from this list shows as a dash.
    /// </summary>
    private readonly IReadOnlyList<Person> _people;

    /// <summary>
    /// The allowed set and the conflicts map are passed unchanged to every PersonSelectionPage.
    /// </summary>
    private readonly IReadOnlySet<Guid> _allowed;
    private readonly IReadOnlyDictionary<Guid, List<string>> _conflicts;

    /// <summary>
    /// The working copy, seeded from the current occurrence; ShowAsync's result is built from these
    /// fields.
    /// </summary>
    private Guid? _conductorId;
    private Guid? _hostId;
    private Guid? _technicianId;
    /// <summary>
    /// A single note shared by all three roles: each picker receives it and overwrites it with its
    /// result.
    /// </summary>
    private string? _note;
    /// <summary>
    /// Never changed on this page; it decides whether synced confirmations are active.
    /// </summary>
    private bool _published;
    private bool _combined;

    // Megbízás-jóváhagyás: a levezető/helyszín/technikus visszajelzése.
    private AssignmentConfirmations _confirm = AssignmentConfirmations.Empty;
    /// <summary>
    /// Stays true until LoadConfirmAsync finishes, which replaces it with the profile setting, or
    /// false when there is no profile.
    /// </summary>
    private bool _requireConfirm = true;

    private readonly TaskCompletionSource<FieldServiceOccurrence> _tcs = new();
    /// <summary>
    /// Guards the task so that its result is set only once.
    /// </summary>
    private bool _completed;

    public FieldServiceOccurrenceEditPage(
        CongregationRepositoryProvider repositoryProvider, DateOnly date, TimeOnly time,
        string dateLabel, string groupsDayText,
        PersonPickContext dutyCtx, PersonPickContext hostCtx, DutyType? conductorDuty,
        DutyType? technicianDuty, IReadOnlyList<Person> hosts,
        IReadOnlySet<Guid> allowed, IReadOnlyDictionary<Guid, List<string>> conflicts,
        FieldServiceOccurrence current)
    {
        InitializeComponent();

        _repositoryProvider = repositoryProvider;
        _date = date;
        _time = time;
        _dateLabel = dateLabel;
        _dutyCtx = dutyCtx;
        _hostCtx = hostCtx;
        _conductorDuty = conductorDuty;
        _technicianDuty = technicianDuty;
        _hosts = hosts;
        _people = dutyCtx.People;
        _allowed = allowed;
        _conflicts = conflicts;
        _conductorId = current.ConductorId;
        _hostId = current.HostId;
        _technicianId = current.TechnicianId;
        _note = current.Note;
        _published = current.Published;
        _combined = current.Combined;

        // Must run after InitializeComponent, which creates the labels and buttons.
        DateTitleLabel.Text = dateLabel;
        GroupsLabel.Text = groupsDayText;
        RefreshButtons();
        // Not awaited, so the buttons are first drawn against the empty confirmation set and then
        // redrawn when loading ends.
        LoadConfirmAsync();
    }

    /// <summary>Megnyitja modálisan; bezáráskor a beállított <see cref="FieldServiceOccurrence"/>-t adja vissza.</summary>
    public Task<FieldServiceOccurrence> ShowAsync(INavigation navigation)
    {
        // The push is not awaited; the returned task finishes only when Complete runs.
        navigation.PushModalAsync(this);
        return _tcs.Task;
    }

    // Bármilyen eltűnéskor lezárjuk a visszatérési feltételt.
    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // A close from outside the page still completes the task, so a caller awaiting ShowAsync
        // is released; a person picker opened over the page leaves it open.
        if (!Navigation.ModalStack.Contains(this))
            Complete();
    }

    // ---- Személyválasztók ----

    private void RefreshButtons()
    {
        // Keys combine the date, the time and a role name, and they match those written in
        // SyncConfirmationsAsync, so markers line up with saved records.
        ConductorButton.Text =
            NameOrDash(_conductorId, AssignmentConfirmations.KeyField(_date, _time, "Conductor"));
        HostButton.Text = HostLabel(_hostId, AssignmentConfirmations.KeyField(_date, _time, "Host"));
        TechnicianButton.Text =
            NameOrDash(_technicianId, AssignmentConfirmations.KeyField(_date, _time, "Technician"));
    }

    // A megbízás-jóváhagyásokat és a gyülekezeti beállítást lap-nyitáskor egyszer töltjük be.
    private async Task LoadConfirmAsync()
    {
        ICongregationRepository repo = await _repositoryProvider.GetRepositoryAsync();
        // Reads only confirmations whose keys fall under the field service prefix.
        AssignmentConfirmations c = await AssignmentConfirmations.LoadAsync(repo, "assign|Field|");
        _confirm = c;
        CongregationProfile? prof = await repo.GetCongregationProfileAsync();
        _requireConfirm = prof?.RequireAssignmentConfirmations ?? false;
        RefreshButtons();
    }

    private async void OnPickConductor(object? sender, EventArgs e)
    {
        // Without a conductor duty type the picker is never opened.
        if (_conductorDuty is null)
        {
            await DisplayAlert("Levezető", "Nincs „Szántóföldi összejövetelek vezetése” megbízatás-típus.", "OK");
            return;
        }

        // Passes no candidate list, unlike the host picker, which limits choices to _hosts.
        PersonSelectionResult? result = await new PersonSelectionPage(
                _dutyCtx, "Levezető", _conductorDuty.Name, _date, _conflicts,
                currentPersonId: _conductorId, currentNote: _note, dateLabel: _dateLabel, candidates: null, _allowed).ShowAsync(Navigation);
        // A null result means the picker was cancelled, so nothing is changed or saved.
        if (result is null)
        {
            return;
        }

        // The state is updated before SaveAsync, and labels are refreshed after it, so the new
        // confirmation status shows.
        _conductorId = result.PersonId;
        _note = result.Note;
        await SaveAsync();
        RefreshButtons();
    }

    private async void OnPickHost(object? sender, EventArgs e)
    {
        // With no marked hosts there is nothing to choose from, so only an alert is shown.
        if (_hosts.Count == 0)
        {
            await DisplayAlert("Helyszín", "Nincs bejelölt gazda. A személyeknél jelöld be: „Lehet nála szántóföldi összejövetelt tartani”.", "OK");
            return;
        }

        PersonSelectionResult? result = await new PersonSelectionPage(
                _hostCtx, "Helyszín", "Helyszín", _date, _conflicts,
                currentPersonId: _hostId, currentNote: _note, dateLabel: _dateLabel, candidates: _hosts, _allowed).ShowAsync(Navigation);
        if (result is null)
        {
            return;
        }

        _hostId = result.PersonId;
        _note = result.Note;
        await SaveAsync();
        RefreshButtons();
    }

    private async void OnPickTechnician(object? sender, EventArgs e)
    {
        // Without a technician duty type the picker is never opened.
        if (_technicianDuty is null)
        {
            await DisplayAlert("Technikus", "Nincs „Technikus” megbízatás-típus. Indítsd újra az alkalmazást, hogy létrejöjjön.", "OK");
            return;
        }

        PersonSelectionResult? result = await new PersonSelectionPage(
                _dutyCtx, "Technikus", _technicianDuty.Name, _date, _conflicts,
                currentPersonId: _technicianId, currentNote: _note, dateLabel: _dateLabel, candidates: null, _allowed).ShowAsync(Navigation);
        if (result is null)
        {
            return;
        }

        _technicianId = result.PersonId;
        _note = result.Note;
        await SaveAsync();
        RefreshButtons();
    }

    private async Task SaveAsync()
    {
        ICongregationRepository repo = await _repositoryProvider.GetRepositoryAsync();
        // When nothing is assigned, for example all three ids are null, the note is null and the
        // occurrence is not combined, the stored row is deleted rather than saved empty.
        // Confirmations are still synced so each role is cleared.
        if (_conductorId is null && _hostId is null && _technicianId is null && _note is null && !_combined)
        {
            await repo.DeleteFieldServiceAssignmentAsync(_date, _time);
            await SyncConfirmationsAsync(repo);
            return;
        }

        // Loads the stored row for this day and start time so that its GroupId and Combined values
        // carry over into the save.
        FieldServiceAssignment? existing =
            (await repo.GetFieldServiceAssignmentsInRangeAsync(_date, _date)).FirstOrDefault(x => x.StartTime == _time);
        await repo.SaveFieldServiceAssignmentAsync(new FieldServiceAssignment
        {
            Date = _date, StartTime = _time, ConductorId = _conductorId, HostId = _hostId,
            TechnicianId = _technicianId, Note = _note, GroupId = existing?.GroupId, Combined = existing?.Combined ?? false, Published = _published,
            UpdatedAt = DateTimeOffset.UtcNow, UpdatedBy = Guid.Empty,
        });
        // Runs after every save so the confirmation records follow the new assignment.
        await SyncConfirmationsAsync(repo);
    }

    // A megbízás-jóváhagyások igazítása a beosztáshoz: szerepenként egy kulcs (nap + óra + szerep).
    private async Task SyncConfirmationsAsync(ICongregationRepository repo)
    {
        // The current user's person id is recorded as the one making each change.
        Guid by = Congregation.App.Onboarding.OnboardingState.MyPersonId;
        // Csak a publikált alkalom megbízása aktív.
        bool active = _published;
        (string Key, Guid? PersonId, string What)[] items =
        [
            (AssignmentConfirmations.KeyField(_date, _time, "Conductor"), _conductorId, "Levezető (szántóföldi)"),
            (AssignmentConfirmations.KeyField(_date, _time, "Host"), _hostId, "Helyszín (szántóföldi)"),
            (AssignmentConfirmations.KeyField(_date, _time, "Technician"), _technicianId, "Technikus (szántóföldi)"),
        ];

        // Runs once per role; an empty role is passed as Guid.Empty.
        foreach ((string key, Guid? personId, string what) in items)
        {
            // Each role has its own try, so a failure for one role still lets the others and the
            // in-memory update run.
            try
            {
                await AssignmentConfirmations.SetAssignmentAsync(
                    repo, key, personId ?? Guid.Empty, what, _date,
                    by, active);
            }
            catch
            {
                // A jóváhagyás mentésének hibája nem akadályozza a beosztást.
            }

            // Keeps the loaded confirmation set in step with the new assignment, so RefreshButtons
            // shows fresh markers without reloading.
            _confirm.NoteAssigned(key, personId ?? Guid.Empty, active);
        }
    }

    /// <summary>
    /// Closing through the button both sets the result and pops the page.
    /// </summary>
    private void OnCloseClicked(object? sender, EventArgs e) => Complete(pop: true);

    /// <summary>
    /// Egyszer állítja be a visszatérési értéket; kérésre bezárja a modális lapot.
    /// </summary>
    private void Complete(bool pop = false)
    {
        // A repeated call leaves the result unchanged but can still pop the page.
        if (!_completed)
        {
            _completed = true;
            _tcs.TrySetResult(new FieldServiceOccurrence(_conductorId, _hostId, _technicianId, _note, _published, _combined));
        }

        if (pop)
        {
            // Popping raises OnDisappearing, whose Complete call then does nothing because
            // _completed is already set.
            Navigation.PopModalAsync();
        }
    }

    private string NameOrDash(Guid? id, string? confirmKey = null)
    {
        // Guid.Empty counts as unassigned, as does a null id or an id that is not found; all of
        // these show a dash.
        Person? person = id is { } current && current != Guid.Empty
            ? _people.FirstOrDefault(p => p.Id == current)
            : null;
        // A marker is added only when a person was actually found.
        return person is null ? "—" : $"{MarkPrefix(confirmKey, id ?? Guid.Empty)}{person.DisplayName}";
    }

    private string HostLabel(Guid? id, string? confirmKey = null)
    {
        Person? host = id is { } current && current != Guid.Empty
            ? _people.FirstOrDefault(p => p.Id == current)
            : null;
        if (host is null)
        {
            return "—";
        }

        // The address is appended after a dash only when it is not blank.
        string line = string.IsNullOrWhiteSpace(host.Address) ? host.DisplayName : $"{host.DisplayName} — {host.Address}";
        return $"{MarkPrefix(confirmKey, id ?? Guid.Empty)}{line}";
    }

    // Gomb-felirat jelzés a jóváhagyás állapota szerint (csak ha a gyülekezet megköveteli).
    private string MarkPrefix(string? confirmKey, Guid personId)
    {
        // No marker is shown when the congregation does not require confirmations or when no key
        // is given.
        if (!_requireConfirm || confirmKey is null)
        {
            return "";
        }

        (string text, _) = AssignmentConfirmations.Marker(_confirm.Status(confirmKey, personId));
        // The trailing space separates the marker from the name that follows.
        return $"{text} ";
    }
}
