/*
 * Code-behind for a MAUI view that edits one person's details. The constructor builds the
 * privilege and pioneer chip maps, restores the last tab, attaches control events, and fills the
 * fields when an existing person is given. The caller then awaits LoadAsync, which loads four
 * lists in parallel and only then marks the view as loaded. Edits to fields, checkboxes, radios,
 * pickers and chips end in ScheduleAutoSave. Choosing female disables the elder and ministerial
 * servant chips and downgrades either of those privileges to Publisher.
 */
using Congregation.App.Storage;
using Congregation.Core.Entities;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;

namespace Congregation.App;

public partial class PersonDetailView : ContentView
{
    /// <summary>
    /// Supplied once through the constructor and never reassigned.
    /// </summary>
    private readonly CongregationRepositoryProvider _repositoryProvider;

    private readonly Dictionary<Guid, CheckBox> _dutyTypeChecks = new();
    private readonly Dictionary<DutySection, List<CheckBox>> _sectionChecks = new();
    private readonly List<DutyRow> _dutyRows = new(); // sorrendtartó
    private List<ServiceGroup> _loadedGroups = new();

    // Access-szinkronizáció
    private bool _accessSyncing;

    private Entry _talkNumbersEntry = null!;
    private Entry _talkIntervalEntry = null!;
    private Picker _taskScopePicker = null!;

    // Kapcsolattartók
    private readonly ObservableCollection<EcRow> _emergencyRows = new();
    private EcRow? _selectedEcRow;
    /// <summary>
    /// While true, both contact edit handlers return early, so setting the contact fields from code
    /// neither writes into the selected row nor schedules a save.
    /// </summary>
    private bool _suppressEcEvents;
    private readonly HashSet<Guid> _originalEmergencyContactIds = new();

    private List<Person> _congregationPeople = new();

    // Távollét
    private readonly List<UnavailabilityEntry> _unavailability = new();
    private readonly HashSet<Guid> _originalUnavailabilityIds = new();

    // Státusz chips
    private Dictionary<CongregationPrivilege, Button> _privilegeChips = new();
    private Dictionary<PioneerStatus, Button> _pioneerChips = new();
    /// <summary>
    /// Both selections start at None until a person's values or a chip click change them.
    /// </summary>
    private CongregationPrivilege _selectedPrivilege = CongregationPrivilege.None;
    private PioneerStatus _selectedPioneer = PioneerStatus.None;

    // Fülek
    private DateOnly? _birthDate;
    /// <summary>
    /// Both dates are set to today in WireAutoSave, so the initial absence range covers a single
    /// day.
    /// </summary>
    private DateOnly _unavailStart;
    private DateOnly _unavailEnd;

    /// <summary>
    /// Becomes true only after all four loads in LoadAsync have finished.
    /// </summary>
    private bool _loaded;
    private int _autoSaveGeneration;

    /// <summary>
    /// Taken from the existing person in the constructor; both stay null for a new person.
    /// </summary>
    private string? _lastSavedDisplayName;
    private PersonStatus? _lastSavedStatus;
    private bool _discarded;

    /// <summary>
    /// Initial and maximum count of 1, so at most one holder at a time.
    /// </summary>
    private readonly SemaphoreSlim _saveLock = new(1, 1);

    public event EventHandler? PersonSaved;

    /// Melyik személy van jelenleg megnyitva (újailig még null).
    public Guid? DisplayedPersonId => _existingPerson?.Id;

    public PersonDetailView(CongregationRepositoryProvider repositoryProvider, Person? existingPerson = null)
    {
        InitializeComponent();
        _repositoryProvider = repositoryProvider;
        _existingPerson = existingPerson;

        // The chip maps must exist before any handler can call SetPrivilege.
        InitChips();

        // Utoljára aktív fül visszaállítása
        ActivateTab(s_lastActiveTab, remember: true);

        // Nem/szolga eseményei
        MaleRadio.CheckedChanged += OnEligibilityInputChanged;
        FemaleRadio.CheckedChanged += OnEligibilityInputChanged;
        BaptismDateEntry.TextChanged += OnEligibilityInputChanged;

        LastNameEntry.TextChanged += OnNameInputChanged;
        FirstNameEntry.TextChanged += OnNameInputChanged;

        // Kapcsolattartó lista
        EmergencyContactsList.ItemsSource = _emergencyRows;
        EmergencyContactsList.ItemTemplate = LoadDataTemplate();
        EcNameEntry.TextChanged += OnEcNameChanged;

        // All events are attached before PopulateFields runs.
        WireAutoSave();

        if (existingPerson is not null)
            PopulateFields(existingPerson);

        _lastSavedDisplayName = existingPerson?.DisplayName;
        _lastSavedStatus = existingPerson?.Status;
        // Shows the populated name, or the placeholder for a new person.
        UpdateNameHeader();
    }

    private void WireAutoSave()
    {
        foreach (var e in new[] { LastNameEntry, FirstNameEntry, EmailEntry, MobileEntry, HomePhoneEntry,
            AddressEntry, BaptismDateEntry, ShepherdingVisitEntry })
            e.TextChanged += OnFieldChanged;
        foreach (var ed in new[] { NotesEditor, CongregationNotesEditor, EmergencyNotesEditor })
            ed.TextChanged += OnFieldChanged;
        // Contact detail fields get their own handler so _suppressEcEvents can mute them; the
        // contact name entry is wired in the constructor because it also updates the selected
        // row's text.
        foreach (var e in new[] { EcMobileEntry, EcPhoneEntry, EcEmailEntry, EcRelationshipEntry })
            e.TextChanged += OnEcFieldChanged;
        EcNotesEditor.TextChanged += OnEcFieldChanged;
        foreach (var c in new[] { ElderlyCheck, ChildCheck, DeafCheck, BlindCheck, ImprisonedCheck,
            DisasterLodgingCheck, FieldServiceHostCheck, EmergencyConsentCheck, MovedAwayCheck, AppAccessCheck })
            c.CheckedChanged += OnFieldChanged;
        foreach (var rb in new[] { MaleRadio, FemaleRadio, GroupRoleNoneRadio, GroupRoleOverseerRadio, GroupRoleAssistantRadio })
            rb.CheckedChanged += OnFieldChanged;
        _unavailStart = _unavailEnd = DateOnly.FromDateTime(DateTime.Today);
        UnavailStartButton.Text = FmtDate(_unavailStart);
        UnavailEndButton.Text = FmtDate(_unavailEnd);
        // A dash stands for no birth date, matching _birthDate starting as null.
        BirthDateButton.Text = "—";
        GroupPicker.SelectedIndexChanged += OnFieldChanged;
        FamilyStatusPicker.ItemsSource = FamilyStatusLabels;
        // Index 0 is FamilyStatus.Single, the default before a person's own status is applied.
        FamilyStatusPicker.SelectedIndex = 0;
        FamilyStatusPicker.SelectedIndexChanged += OnFieldChanged;
    }

    private void OnEcNameChanged(object? sender, TextChangedEventArgs e)
    {
        // Without a selected row there is no contact to write the name into, so the edit is
        // ignored.
        if (_suppressEcEvents || _selectedEcRow is null) return;
        _selectedEcRow.Contact.Name = NullIfEmpty(EcNameEntry.Text);
        _selectedEcRow.RefreshDisplay();
        ScheduleAutoSave();
    }

    private void OnEcFieldChanged(object? sender, EventArgs e)
    {
        if (_suppressEcEvents) return;
        ScheduleAutoSave();
    }

    private void OnEligibilityInputChanged(object? sender, EventArgs e)
    {
        // Privilege is adjusted first, so the eligibility pass sees a privilege that may just have
        // been downgraded.
        ApplyGenderToPrivilege();
        ApplyDutyEligibility();
    }

    private void ApplyGenderToPrivilege()
    {
        bool female = FemaleRadio.IsChecked;
        PrivElderBtn.IsEnabled = !female;
        PrivMinServantBtn.IsEnabled = !female;
        // A female person who is an Elder or MinisterialServant is moved to Publisher through
        // SetPrivilege, which also refreshes the chips and schedules a save.
        if (female && _selectedPrivilege is CongregationPrivilege.MinisterialServant or CongregationPrivilege.Elder)
            SetPrivilege(CongregationPrivilege.Publisher);
    }

    private void OnNameInputChanged(object? sender, TextChangedEventArgs e)
        => UpdateNameHeader();

    private void UpdateNameHeader()
    {
        string last = LastNameEntry.Text?.Trim() ?? string.Empty;
        string first = FirstNameEntry.Text?.Trim() ?? string.Empty;
        // Trimmed last name comes before first name; last "A" and first empty give "A", and both
        // empty give an empty string, so the placeholder is shown.
        string name = $"{last} {first}".Trim();
        PersonNameHeader.Text = name.Length > 0 ? name : "Új személy";
    }

    // ── Betöltés a hívó által ──────────────────────────────

    public async Task LoadAsync()
    {
        // The four loads run concurrently; if any fails, awaiting WhenAll throws and _loaded stays
        // false.
        await Task.WhenAll(
            LoadServiceGroupsAsync(),
            LoadDutyTypesAsync(),
            LoadEmergencyContactsAsync(),
            LoadUnavailabilityAsync()
        );
        _loaded = true;
    }

    // ── Fülek ─────────────────────────────────────────────────

    private void ActivateTab(int tab, bool remember = true)
    {
        // With remember false, the stored tab is left unchanged.
        if (remember) s_lastActiveTab = tab;
        // Exactly one panel is visible for a value from 1 to 4; any other value hides all four.
        Tab1Content.IsVisible = tab == 1;
        Tab2Content.IsVisible = tab == 2;
        Tab3Content.IsVisible = tab == 3;
        Tab4Content.IsVisible = tab == 4;
        var active = Color.FromArgb("#297552");
        var inactive = Color.FromArgb("#888");
        Tab1Button.BackgroundColor = tab == 1 ? active : inactive;
        Tab2Button.BackgroundColor = tab == 2 ? active : inactive;
        Tab3Button.BackgroundColor = tab == 3 ? active : inactive;
        Tab4Button.BackgroundColor = tab == 4 ? active : inactive;
    }

    private void OnTab1Clicked(object? sender, EventArgs e) => ActivateTab(1, remember: true);
    private void OnTab2Clicked(object? sender, EventArgs e) => ActivateTab(2, remember: true);
    private void OnTab3Clicked(object? sender, EventArgs e) => ActivateTab(3, remember: true);
    private void OnTab4Clicked(object? sender, EventArgs e) => ActivateTab(4, remember: true);

    // ── Chips ─────────────────────────────────────────────────

    private void InitChips()
    {
        // Both maps are replaced wholesale, so each enum value maps to exactly one button.
        _privilegeChips = new()
        {
            [CongregationPrivilege.None] = PrivNoneBtn,
            [CongregationPrivilege.UnbaptizedPublisher] = PrivUnbaptizedBtn,
            [CongregationPrivilege.Publisher] = PrivPublisherBtn,
            [CongregationPrivilege.MinisterialServant] = PrivMinServantBtn,
            [CongregationPrivilege.Elder] = PrivElderBtn,
        };
        _pioneerChips = new()
        {
            [PioneerStatus.None] = PioneerNoneBtn,
            [PioneerStatus.RegularAuxiliary] = PioneerRegAuxBtn,
            [PioneerStatus.Regular] = PioneerRegularBtn,
            [PioneerStatus.Special] = PioneerSpecialBtn,
        };
        RefreshPrivilegeChips();
        RefreshPioneerChips();
    }

    private void SetPrivilege(CongregationPrivilege p)
    {
        // This repeats the gender rule for direct chip clicks: picking Elder or MinisterialServant
        // while female stores Publisher instead.
        if (FemaleRadio.IsChecked && p is CongregationPrivilege.MinisterialServant or CongregationPrivilege.Elder)
            p = CongregationPrivilege.Publisher;

        _selectedPrivilege = p;
        RefreshPrivilegeChips();
        // The order matters: the group role panel and duty eligibility are refreshed against the
        // new privilege before the save is scheduled.
        UpdateGroupRolePanelVisibility();
        ApplyDutyEligibility();
        ScheduleAutoSave();
    }
}
