/*
 * Edits one congregation member in a two-tab form. The constructor sets up the privilege and
 * pioneer chip buttons and opens the first tab. When an existing person is passed, it copies that
 * person's fields into the controls. Privilege and pioneer choices live in two selected-value
 * fields, and every change goes through SetPrivilege or SetPioneer, so the chip colours and the
 * group-role panel stay in step. Each time the page appears, service groups and duty types load
 * together from the repository. Each duty type becomes one checkbox, pre-ticked from the person's
 * existing assignments.
 */
using Congregation.Core;
using Congregation.App.Storage;
using Congregation.Core.Entities;
using Congregation.Core.Storage;

namespace Congregation.App;

public partial class PersonDetailPage : ContentPage
{
    private readonly CongregationRepositoryProvider _repositoryProvider;
    /// <summary>
    /// Null means a new person is being created; it decides the title, whether fields are filled in
    /// and whether duty-type assignments are fetched.
    /// </summary>
    private readonly Person? _existingPerson;
    /// <summary>
    /// Holds one checkbox per duty type id so the ticked state can be looked up by id; rebuilt from
    /// scratch on every load.
    /// </summary>
    private readonly Dictionary<Guid, CheckBox> _dutyTypeChecks = new();

    /// <summary>
    /// Both selections start at None, so a new person shows the None chips highlighted.
    /// </summary>
    private CongregationPrivilege _selectedPrivilege = CongregationPrivilege.None;
    private PioneerStatus _selectedPioneer = PioneerStatus.None;
    private List<ServiceGroup> _loadedGroups = [];

    /// <summary>
    /// Empty until InitChips fills them; both refresh methods colour nothing before that.
    /// </summary>
    private Dictionary<CongregationPrivilege, Button> _privilegeChips = [];
    private Dictionary<PioneerStatus, Button> _pioneerChips = [];

    public PersonDetailPage(CongregationRepositoryProvider repositoryProvider, Person? existingPerson = null)
    {
        InitializeComponent();
        _repositoryProvider = repositoryProvider;
        _existingPerson = existingPerson;
        Title = existingPerson is null ? "Új hírnök" : existingPerson.DisplayName;
        // Must run before PopulateFields, because SetPrivilege and SetPioneer colour the buttons
        // through these dictionaries.
        InitChips();
        ActivateTab(true);
        if (existingPerson is not null)
            PopulateFields(existingPerson);
    }

    // ---------- Tabs ----------

    private void ActivateTab(bool tab1)
    {
        // The two tabs exclude each other: exactly one content area is visible at a time.
        Tab1Content.IsVisible = tab1;
        Tab2Content.IsVisible = !tab1;
        var activeColor = Color.FromArgb("#297552");
        var inactiveColor = Color.FromArgb("#888");
        Tab1Button.BackgroundColor = tab1 ? activeColor : inactiveColor;
        Tab2Button.BackgroundColor = tab1 ? inactiveColor : activeColor;
        Tab1Button.TextColor = Tab2Button.TextColor = Colors.White;
    }

    private void OnTab1Clicked(object? sender, EventArgs e) => ActivateTab(true);
    private void OnTab2Clicked(object? sender, EventArgs e) => ActivateTab(false);

    // ---------- Chip init ----------

    private void InitChips()
    {
        _privilegeChips = new()
        {
            [CongregationPrivilege.None]             = PrivNoneBtn,
            [CongregationPrivilege.UnbaptizedPublisher] = PrivUnbaptizedBtn,
            [CongregationPrivilege.Publisher]            = PrivPublisherBtn,
            [CongregationPrivilege.MinisterialServant]  = PrivMinServantBtn,
            [CongregationPrivilege.Elder]               = PrivElderBtn,
        };
        _pioneerChips = new()
        {
            [PioneerStatus.None]               = PioneerNoneBtn,
            [PioneerStatus.RegularAuxiliary]   = PioneerRegAuxBtn,
            [PioneerStatus.Regular]     = PioneerRegularBtn,
            [PioneerStatus.Special]     = PioneerSpecialBtn,
        };
        RefreshPrivilegeChips();
        RefreshPioneerChips();
    }

    private void SetPrivilege(CongregationPrivilege p)
    {
        _selectedPrivilege = p;
        RefreshPrivilegeChips();
        UpdateGroupRolePanelVisibility();
    }

    private void UpdateGroupRolePanelVisibility()
    {
        // A group role applies only to ministerial servants and elders; for any other privilege
        // the panel is hidden and reset to the None radio.
        bool visible = _selectedPrivilege is CongregationPrivilege.MinisterialServant or CongregationPrivilege.Elder;
        GroupRolePanel.IsVisible = visible;
        if (!visible) GroupRoleNoneRadio.IsChecked = true;
    }

    private void SetPioneer(PioneerStatus p)
    {
        _selectedPioneer = p;
        RefreshPioneerChips();
    }

    private void RefreshPrivilegeChips()
    {
        var activeColor   = Color.FromArgb("#297552");
        var inactiveColor = Color.FromArgb("#666");
        // Exactly one chip ends up highlighted, the one whose key equals the current selection;
        // the rest get the inactive colour.
        foreach (var (key, btn) in _privilegeChips)
            btn.BackgroundColor = key == _selectedPrivilege ? activeColor : inactiveColor;
    }

    private void RefreshPioneerChips()
    {
        var activeColor   = Color.FromArgb("#297552");
        var inactiveColor = Color.FromArgb("#666");
        foreach (var (key, btn) in _pioneerChips)
            btn.BackgroundColor = key == _selectedPioneer ? activeColor : inactiveColor;
    }

    private void OnPrivilegeChipClicked(object? sender, EventArgs e)
    {
        if (sender is not Button btn) return;
        // First throws InvalidOperationException if the sender is not in the map, so every button
        // wired to this handler must be registered in InitChips.
        var matched = _privilegeChips.First(kv => kv.Value == btn).Key;
        SetPrivilege(matched);
    }

    private void OnPioneerChipClicked(object? sender, EventArgs e)
    {
        if (sender is not Button btn) return;
        var matched = _pioneerChips.First(kv => kv.Value == btn).Key;
        SetPioneer(matched);
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Both loads start before either is awaited, so they run concurrently; this repeats on
        // every appearance, so returning to the page reloads them.
        await Task.WhenAll(LoadGroupsAsync(), LoadDutyTypesAsync());
    }

    private void PopulateFields(Person p)
    {
        // Names
        if (p.LastName is not null || p.FirstName is not null)
        {
            LastNameEntry.Text  = p.LastName  ?? string.Empty;
            FirstNameEntry.Text = p.FirstName ?? string.Empty;
        }
        else if (p.DisplayName.Contains(' '))
        {
            // Splits at the first space only: a display name of "A B C" gives last name "A" and
            // first name "B C".
            var space = p.DisplayName.IndexOf(' ');
            LastNameEntry.Text  = p.DisplayName[..space];
            FirstNameEntry.Text = p.DisplayName[(space + 1)..];
        }
        else
        {
            // A single-word display name goes entirely into the last name; the first name entry is
            // left as is.
            LastNameEntry.Text = p.DisplayName;
        }

        // Gender
        MaleRadio.IsChecked   = p.Gender == Gender.Male;
        // A Gender that is neither value leaves both radios unchecked.
        FemaleRadio.IsChecked = p.Gender == Gender.Female;

        // Birth date
        if (p.DateOfBirth.HasValue)
        {
            // Stored as midnight of that day; ticking the checkbox keeps the picker enabled.
            // Without a birth date, the picker and checkbox keep their initial state.
            BirthDatePicker.Date    = p.DateOfBirth.Value.ToDateTime(TimeOnly.MinValue);
            BirthDatePicker.IsEnabled = true;
            BirthDateSetCheck.IsChecked = true;
        }

        // Contacts
        EmailEntry.Text    = p.Email       ?? string.Empty;
        MobileEntry.Text   = p.MobilePhone ?? string.Empty;
        HomePhoneEntry.Text = p.PhoneNumber ?? string.Empty;
        AddressEntry.Text  = p.Address     ?? string.Empty;

        // Attributes
        ElderlyCheck.IsChecked    = p.IsElderly;
        ChildCheck.IsChecked      = p.IsChild;
        DeafCheck.IsChecked       = p.IsDeaf;
        BlindCheck.IsChecked      = p.IsBlind;
        ImprisonedCheck.IsChecked = p.IsImprisoned;
        NotesEditor.Text          = p.Notes ?? string.Empty;

        // Privilege — migrate from legacy CongregationRoles
        var privilege = p.Privilege;
        // The stored Privilege wins. The legacy role list is read only when Privilege is None, and
        // the highest role found applies: Elder, then MinisterialServant, then Publisher. Any
        // other roles leave it at None.
        if (privilege == CongregationPrivilege.None && p.CongregationRoles.Count > 0)
        {
            if      (p.CongregationRoles.Contains(CongregationRole.Elder))            privilege = CongregationPrivilege.Elder;
            else if (p.CongregationRoles.Contains(CongregationRole.MinisterialServant)) privilege = CongregationPrivilege.MinisterialServant;
            else if (p.CongregationRoles.Contains(CongregationRole.Publisher))          privilege = CongregationPrivilege.Publisher;
        }
        // SetPrivilege may force the None group-role radio, which is why the stored group role is
        // applied only afterwards.
        SetPrivilege(privilege);

        // Pioneer — migrate from legacy CongregationRoles.RegularPioneer
        var pioneerStatus = p.PioneerStatus;
        // Only RegularPioneer is mapped from the legacy list, and only when no pioneer status is
        // stored.
        if (pioneerStatus == PioneerStatus.None && p.CongregationRoles.Contains(CongregationRole.RegularPioneer))
            pioneerStatus = PioneerStatus.Regular;
        SetPioneer(pioneerStatus);

        // Baptism date
        if (p.BaptismDate.HasValue)
            BaptismDateEntry.Text = p.BaptismDate.Value.ToString("yyyy.MM.dd");
        CongregationNotesEditor.Text = p.CongregationNotes ?? string.Empty;

        // Applied last so that the reset inside SetPrivilege cannot override the stored role. A
        // GroupRole outside these three leaves all radios unchecked.
        GroupRoleNoneRadio.IsChecked      = p.GroupRole == GroupRole.None;
        GroupRoleOverseerRadio.IsChecked  = p.GroupRole == GroupRole.Overseer;
        GroupRoleAssistantRadio.IsChecked = p.GroupRole == GroupRole.Assistant;
    }

    private void OnBirthDateSetChanged(object? sender, CheckedChangedEventArgs e)
    {
        BirthDatePicker.IsEnabled = e.Value;
        // Unticking only disables the picker and keeps its date. Ticking with no date set falls
        // back to a fixed default.
        if (e.Value && BirthDatePicker.Date is null)
            BirthDatePicker.Date = new DateTime(1990, 1, 1);
    }

    private void OnBaptismDateChanged(object? sender, TextChangedEventArgs e) => UpdateBaptismYearsLabel();

    private void UpdateBaptismYearsLabel()
    {
        if (TryParseBaptismDate(BaptismDateEntry.Text?.Trim() ?? string.Empty, out var date))
        {
            // Days divided by 365.25 average out leap years: a 3653-day difference gives 10.0014,
            // shown as 10.0.
            var years = (DateOnly.FromDateTime(DateTime.Today).DayNumber - date.DayNumber) / 365.25;
            // A baptism date after today gives a negative span and clears the label instead of
            // showing it.
            BaptismYearsLabel.Text = years >= 0 ? $"({years:F1} éve)" : string.Empty;
        }
        else
        {
            BaptismYearsLabel.Text = string.Empty;
        }
    }

    private static bool TryParseBaptismDate(string text, out DateOnly result)
    {
        // Accepts a four-digit year and a one- or two-digit month and day, separated by dots. The
        // invariant culture keeps parsing independent of the device locale, and the first format
        // matches how PopulateFields writes the date.
        string[] formats = ["yyyy.MM.dd", "yyyy.M.d", "yyyy.MM.d", "yyyy.M.dd"];
        return DateOnly.TryParseExact(text, formats, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out result);
    }

    private async Task LoadDutyTypesAsync()
    {
        // Clearing both first keeps repeated loads from duplicating rows or leaving stale checkbox
        // entries.
        _dutyTypeChecks.Clear();
        DutyTypesPanel.Clear();
        try
        {
            var repository  = await _repositoryProvider.GetRepositoryAsync();
            var dutyTypes   = await repository.GetAllDutyTypesAsync();
            // A new person gets an empty set, so nothing is pre-ticked.
            var assignedIds = _existingPerson is null
                ? []
                : (await repository.GetDutyTypeAssignmentsForPersonAsync(_existingPerson.Id))
                    .Select(a => a.DutyTypeId).ToHashSet();

            DutyTypesLoadingLabel.IsVisible = false;

            // With no duty types, a single placeholder label replaces the list and no checkboxes
            // exist.
            if (dutyTypes.Count == 0)
            {
                DutyTypesPanel.Add(new Label
                {
                    Text               = "Még nincs felvéve egyetlen megbizatástípus sem.",
                    FontAttributes     = FontAttributes.Italic,
                    TextColor          = Colors.Gray,
                });
                return;
            }

            foreach (var dt in dutyTypes)
            {
                var check = new CheckBox { IsChecked = assignedIds.Contains(dt.Id) };
                // Indexer assignment, so a repeated duty type id replaces the earlier checkbox in
                // the map while both rows still appear in the panel.
                _dutyTypeChecks[dt.Id] = check;

                DutyTypesPanel.Add(new HorizontalStackLayout
                {
                    Spacing  = 8,
                    Children =
                    {
                        check,
                        new Label
                        {
                            Text            = $"{dt.Name}  ({CategoryToHungarian(dt.Category)})",
                            VerticalOptions = LayoutOptions.Center,
                        },
                    },
                });
            }
        }
        catch (Exception ex)
        {
            // On failure, the loading label is shown again with the exception message. Any rows
            // added before the failure stay in the panel.
            DutyTypesLoadingLabel.IsVisible = true;
            DutyTypesLoadingLabel.Text = $"Hiba a megbizatástípusok betöltésekor: {ex.Message}";
        }
    }
}
