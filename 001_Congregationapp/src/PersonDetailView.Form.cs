/*
 * Keeps the person detail form in step with a Person record and its related data. PopulateFields
 * copies a Person into the controls, then ApplyDutyEligibility enables or disables duty checkboxes
 * based on the selected privilege, gender and baptism date. Chip buttons and their recolouring
 * track _selectedPrivilege and _selectedPioneer. Emergency contacts and unavailability entries are
 * edited in in-memory lists; each loader also records the ids that exist in storage, so the
 * matching Save method can save kept rows and delete those that were dropped. A Load*Async call
 * must run before its Save*Async counterpart, or deletions will be missed.
 */
using System.Linq;
using Congregation.Core.Entities;
using Congregation.Core.Scheduling;
using Congregation.Core.Storage;

namespace Congregation.App;

public partial class PersonDetailView
{
    /// <summary>
    /// Works out three flags once, then maps each row's rule onto one of them, and any other rule
    /// counts as eligible. A brothers-only name check can still veto a row afterwards. Ineligible
    /// rows are disabled, dimmed and unchecked. With no rows, nothing is touched.
    /// </summary>
    private void ApplyDutyEligibility()
    {
        if (_dutyRows.Count == 0) return;

        bool isElder        = _selectedPrivilege == CongregationPrivilege.Elder;
        bool isElderOrServant = _selectedPrivilege is CongregationPrivilege.Elder or CongregationPrivilege.MinisterialServant;
        // Male and either holding a publisher-or-higher privilege or having a baptism date that
        // parses. For example, a male with privilege None and the text "2010.5.3" qualifies, but a
        // female never does.
        bool isBaptisedMale = MaleRadio.IsChecked &&
                              ((_selectedPrivilege is CongregationPrivilege.Publisher or CongregationPrivilege.MinisterialServant or CongregationPrivilege.Elder)
                               || HasBaptismDate());

        // If Application.Current is null, the comparison is false and the light-theme dark text is
        // used.
        var normalColor = Application.Current?.RequestedTheme == AppTheme.Dark
            ? Color.FromArgb("#EEE")
            : Color.FromArgb("#222");
        var dimColor = Color.FromArgb("#BBB");

        foreach (var row in _dutyRows)
        {
            bool eligible = row.Rule switch
            {
                DutyEligibility.ElderOnly        => isElder,
                DutyEligibility.ElderOrServant   => isElderOrServant,
                DutyEligibility.BaptizedMale     => isBaptisedMale,
                DutyEligibility.Male             => MaleRadio.IsChecked,
                _                                => true,
            };
            // This gate reads the row's label text rather than its rule, so even a row whose rule
            // is true by default is disabled unless Male is checked, including when neither gender
            // radio is checked.
            if (eligible && !MaleRadio.IsChecked && RoleRules.IsBrothersOnly(row.NameLabel.Text))
                eligible = false;

            row.Check.IsEnabled = eligible;
            row.NameLabel.TextColor = eligible ? normalColor : dimColor;
            // Unchecks rows that lose eligibility so a disabled box cannot carry a checked state
            // into the saved data.
            if (!eligible && row.Check.IsChecked) row.Check.IsChecked = false;
        }
    }

    /// <summary>
    /// Uses the same parser as the years label, so blank or malformed text counts as no baptism
    /// date.
    /// </summary>
    private bool HasBaptismDate() =>
        TryParseBaptismDate(BaptismDateEntry.Text?.Trim() ?? string.Empty, out _);

    private void OnGroupSelectionChanged(object? sender, EventArgs e)
    {
        UpdateNoGroupLabel();
    }

    private void UpdateNoGroupLabel()
    {
        // The label shows when nothing is selected or the selected item is not a ServiceGroup.
        NoGroupLabel.IsVisible = GroupPicker.SelectedItem is not ServiceGroup;
    }

    private void UpdateGroupRolePanelVisibility()
    {
        bool show = _selectedPrivilege is CongregationPrivilege.Elder or CongregationPrivilege.MinisterialServant;
        GroupRolePanel.IsVisible = show;

        // Clear any stale selection when the relevant privilege no longer applies —
        // otherwise hidden radios can still carry a non-None state and be saved.
        if (!show)
            GroupRoleNoneRadio.IsChecked = true;
    }

    // ── Pioneer chips ─────────────────────────────────────────────────────────

    private void SetPioneer(PioneerStatus p)
    {
        // PopulateFields also goes through here, so loading a person schedules an auto-save as
        // well.
        _selectedPioneer = p;
        RefreshPioneerChips();
        ScheduleAutoSave();
    }

    private void RefreshPrivilegeChips()
    {
        // Colours the chip matching the current privilege green and all others grey; if the
        // selection is not a key in _privilegeChips, every chip is grey.
        var active   = Color.FromArgb("#297552");
        var inactive = Color.FromArgb("#666");
        foreach (var (priv, btn) in _privilegeChips)
            btn.BackgroundColor = priv == _selectedPrivilege ? active : inactive;
    }

    private void RefreshPioneerChips()
    {
        var active   = Color.FromArgb("#297552");
        var inactive = Color.FromArgb("#666");
        foreach (var (p, btn) in _pioneerChips)
            btn.BackgroundColor = p == _selectedPioneer ? active : inactive;
    }

    private void OnPrivilegeChipClicked(object? sender, EventArgs e)
    {
        // Finds the privilege by the clicked button's reference; First throws if the button is not
        // in the dictionary.
        if (sender is Button btn)
            SetPrivilege(_privilegeChips.First(kv => kv.Value == btn).Key);
    }

    private void OnPioneerChipClicked(object? sender, EventArgs e)
    {
        if (sender is Button btn)
            SetPioneer(_pioneerChips.First(kv => kv.Value == btn).Key);
    }

    // ── Populate form from person ─────────────────────────────────────────────

    private void PopulateFields(Person p)
    {
        // Name split: use dedicated LastName/FirstName if present, else split DisplayName on first space.
        if (p.LastName is null && p.FirstName is null)
        {
            // Only the first space splits the name, for example "Smith John Paul" gives LastName
            // "Smith" and FirstName "John Paul". Without a space the whole name becomes the last
            // name and FirstNameEntry is not changed.
            if (p.DisplayName.Contains(' '))
            {
                int idx = p.DisplayName.IndexOf(' ');
                LastNameEntry.Text  = p.DisplayName[..idx];
                FirstNameEntry.Text = p.DisplayName[(idx + 1)..];
            }
            else
            {
                LastNameEntry.Text = p.DisplayName;
            }
        }
        else
        {
            // Once either part is stored, both stored parts are used and a missing one becomes
            // empty.
            LastNameEntry.Text  = p.LastName  ?? string.Empty;
            FirstNameEntry.Text = p.FirstName ?? string.Empty;
        }

        MaleRadio.IsChecked       = p.Gender == Gender.Male;
        FemaleRadio.IsChecked     = p.Gender == Gender.Female;
        _birthDate = p.DateOfBirth;
        // _birthDate stays null when no date is stored, and the button shows a dash placeholder.
        BirthDateButton.Text      = p.DateOfBirth is { } d ? FmtDate(d) : "—";
        // Casts the enum straight to an index, so the picker items must be in the same order as
        // the FamilyStatus values.
        FamilyStatusPicker.SelectedIndex = (int)p.FamilyStatus;
        EmailEntry.Text          = p.Email          ?? string.Empty;
        MobileEntry.Text         = p.MobilePhone    ?? string.Empty;
        HomePhoneEntry.Text      = p.PhoneNumber    ?? string.Empty;
        AddressEntry.Text        = p.Address        ?? string.Empty;

        // Both access checkboxes show the single underlying record's share state.
        AppAccessCheck.IsChecked    = p.IsSharedPerson || p.CanUseMobileApp;
        MobileAccessCheck.IsChecked = AppAccessCheck.IsChecked;

        ElderlyCheck.IsChecked    = p.IsElderly;
        ChildCheck.IsChecked      = p.IsChild;
        DeafCheck.IsChecked       = p.IsDeaf;
        BlindCheck.IsChecked      = p.IsBlind;
        ImprisonedCheck.IsChecked = p.IsImprisoned;
        NotesEditor.Text          = p.Notes ?? string.Empty;

        // Privilege: fall back to the legacy CongregationRoles when no privilege is set.
        var priv = p.Privilege;
        // Legacy roles are read only when no privilege is stored. Elder wins over MinisterialServant,
        // which wins over Publisher.
        if (priv == CongregationPrivilege.None && p.CongregationRoles.Count > 0)
        {
            if (p.CongregationRoles.Contains(CongregationRole.Elder))               priv = CongregationPrivilege.Elder;
            else if (p.CongregationRoles.Contains(CongregationRole.MinisterialServant)) priv = CongregationPrivilege.MinisterialServant;
            else if (p.CongregationRoles.Contains(CongregationRole.Publisher))      priv = CongregationPrivilege.Publisher;
        }
        SetPrivilege(priv);

        var pioneer = p.PioneerStatus;
        // The legacy RegularPioneer role is used only when no pioneer status is stored; other
        // legacy roles are not mapped.
        if (pioneer == PioneerStatus.None && p.CongregationRoles.Contains(CongregationRole.RegularPioneer))
            pioneer = PioneerStatus.Regular;
        SetPioneer(pioneer);

        // Dates are written in yyyy.MM.dd, which TryParseBaptismDate accepts, so they round-trip.
        // When a date is missing, the entry text is left as it was.
        if (p.BaptismDate is { } bd) BaptismDateEntry.Text = bd.ToString("yyyy.MM.dd");
        if (p.ShepherdingVisitDate is { } svd) ShepherdingVisitEntry.Text = svd.ToString("yyyy.MM.dd");
        CongregationNotesEditor.Text = p.CongregationNotes ?? string.Empty;
        // When GroupRole is one of these three values, exactly the matching radio ends up checked.
        GroupRoleNoneRadio.IsChecked      = p.GroupRole == GroupRole.None;
        GroupRoleOverseerRadio.IsChecked  = p.GroupRole == GroupRole.Overseer;
        GroupRoleAssistantRadio.IsChecked = p.GroupRole == GroupRole.Assistant;

        EmergencyNotesEditor.Text           = p.EmergencyNotes ?? string.Empty;
        DisasterLodgingCheck.IsChecked      = p.CanHostDisasterVictims;
        FieldServiceHostCheck.IsChecked     = p.CanHostFieldService;
        EmergencyConsentCheck.IsChecked     = p.EmergencyContactConsent;
        // The Moved checkbox reflects only PersonStatus.Moved; other statuses show it unchecked.
        MovedAwayCheck.IsChecked            = p.Status == PersonStatus.Moved;
    }

    private void OnBaptismDateChanged(object? sender, TextChangedEventArgs e)
    {
        UpdateBaptismYearsLabel();
    }

    private void UpdateBaptismYearsLabel()
    {
        if (TryParseBaptismDate(BaptismDateEntry.Text?.Trim() ?? string.Empty, out var baptismDate))
        {
            // Divides the day difference by 365.25. For example, 3653 days gives 10.0 and shows
            // "(10.0 éve)". A future date gives a negative value and the label is cleared. F1
            // formats with the current culture, so the decimal separator can vary.
            double years = (DateOnly.FromDateTime(DateTime.Today).DayNumber - baptismDate.DayNumber) / 365.25;
            BaptismYearsLabel.Text = years >= 0 ? $"({years:F1} éve)" : string.Empty;
        }
        else
        {
            BaptismYearsLabel.Text = string.Empty;
        }
    }

    private void OnAccessCheckChanged(object? sender, CheckedChangedEventArgs e)
    {
        // Setting the other checkbox raises this handler again; the flag makes that nested call
        // return, so the two boxes mirror each other without recursion.
        if (_accessSyncing) return;
        _accessSyncing = true;
        AppAccessCheck.IsChecked    = e.Value;
        MobileAccessCheck.IsChecked = e.Value;
        _accessSyncing = false;
    }

    /// <summary>
    /// Allows one- or two-digit month and day separated by dots under the invariant culture. Other
    /// separators and surrounding spaces fail, which is why callers trim first.
    /// </summary>
    private static bool TryParseBaptismDate(string text, out DateOnly result) =>
        // Accept yyyy.MM.dd | yyyy.M.d | yyyy.M.dd | yyyy.MM.d
        DateOnly.TryParseExact(text,
            new[] { "yyyy.MM.dd", "yyyy.M.d", "yyyy.MM.d", "yyyy.M.dd" },
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None,
            out result);

    // ── Emergency contacts ────────────────────────────────────────────────────

    private async Task LoadEmergencyContactsAsync()
    {
        // Any failure is swallowed part-way through. For example, if the contact query fails after
        // the roster loads, the picker still works but the contact list stays empty.
        try
        {
            var repository = await _repositoryProvider.GetRepositoryAsync();

            // Cache the congregation roster for the optional picker — other people only.
            var everyone = await repository.GetAllPeopleAsync();
            // The current person is excluded. Picker indices line up with this list, and
            // OnAddEmergencyContactFromCongregation relies on that to map SelectedIndex back to a
            // Person.
            _congregationPeople = everyone
                .Where(p => _existingPerson is null || p.Id != _existingPerson.Id)
                .OrderBy(p => p.DisplayName, StringComparer.CurrentCulture)
                .ToList();
            AddFromCongregationPicker.ItemsSource = _congregationPeople
                .Select(p => p.DisplayName).ToList();
            AddFromCongregationPicker.SelectedIndex = -1;

            // A Person is a single shared record, so both the add and edit flows read its
            // contacts from the shared database (the one true Contacts store).
            _emergencyRows.Clear();
            // These ids are the baseline that SaveEmergencyContactsAsync diffs against to decide
            // which stored contacts to delete; a new person starts with none.
            _originalEmergencyContactIds.Clear();
            if (_existingPerson is not null)
            {
                var contacts = await repository.GetEmergencyContactsForPersonAsync(_existingPerson.Id);
                foreach (var c in contacts)
                {
                    _emergencyRows.Add(new EcRow(c));
                    _originalEmergencyContactIds.Add(c.Id);
                }
            }
        }
        catch
        {
            // Non-critical — form is still usable without emergency contacts.
        }
    }

    // ── Emergency contact list interactions ───────────────────────────────────

    private void OnEmergencyContactSelected(object? sender, SelectionChangedEventArgs e)
    {
        // LoadEcForm raises this flag while it fills the editor, so selection events during that
        // time are ignored. Otherwise the outgoing row is committed before the new one is shown.
        if (_suppressEcEvents) return;

        // Save the outgoing form before switching.
        CommitEcForm();

        _selectedEcRow = e.CurrentSelection.FirstOrDefault() as EcRow;
        LoadEcForm(_selectedEcRow);
    }

    private void OnAddBlankEmergencyContact(object? sender, EventArgs e)
    {
        // Commits first so unsaved edits land on the previously selected row, not the new one.
        // PersonId and OrderIndex are provisional; SaveEmergencyContactsAsync overwrites both.
        CommitEcForm();

        // Both add and edit flow append to the same in-memory list; the contact is
        // committed to the shared database on the next Save (SaveEmergencyContactsAsync
        // diffs the list and persists added/changed/removed rows against Person.Id).
        var row = new EcRow(new EmergencyContact
        {
            Id       = Guid.NewGuid(),
            PersonId = _existingPerson?.Id ?? Guid.Empty,
            OrderIndex = _emergencyRows.Count,
        });
        _emergencyRows.Add(row);
        EmergencyContactsList.SelectedItem = row;
        EcNameEntry.Focus();
        ScheduleAutoSave();
    }

    private void OnAddEmergencyContactFromCongregation(object? sender, EventArgs e)
    {
        var idx = AddFromCongregationPicker.SelectedIndex;
        // SelectedIndex is -1 when nothing is picked; the upper bound guards against a stale
        // index.
        if (idx < 0 || idx >= _congregationPeople.Count) return;

        var person = _congregationPeople[idx];
        CommitEcForm();

        // Shared database — same path for both add and edit flows (committed on Save).
        var row = new EcRow(new EmergencyContact
        {
            Id = Guid.NewGuid(),
            PersonId = _existingPerson?.Id ?? Guid.Empty,
            Name = person.DisplayName,
            Mobile = person.MobilePhone,
            Phone = person.PhoneNumber,
            Email = person.Email,
            IsCongregationMember = true,
            LinkedPersonId = person.Id,
            OrderIndex = _emergencyRows.Count,
        });
        _emergencyRows.Add(row);

        // Resets the picker after copying the member's name, phones and email into a linked
        // contact row.
        AddFromCongregationPicker.SelectedIndex = -1;
        EmergencyContactsList.SelectedItem = row;
        ScheduleAutoSave();
    }

    private void OnRemoveEmergencyContact(object? sender, EventArgs e)
    {
        // Removes the row only from memory; the stored contact is deleted on the next save because
        // its id is still among the originals.
        if (_selectedEcRow is null) return;
        _emergencyRows.Remove(_selectedEcRow);
        _selectedEcRow = null;
        EmergencyContactsList.SelectedItem = null;
        LoadEcForm(null);
        ScheduleAutoSave();
    }

    private void LoadEcForm(EcRow? row)
    {
        // A null row clears every field and disables the editor and the remove button.
        _suppressEcEvents = true;

        EmergencyContactEditor.IsEnabled = row is not null;
        RemoveEmergencyContactButton.IsEnabled = row is not null;

        var c = row?.Contact;
        EcNameEntry.Text         = c?.Name         ?? string.Empty;
        EcMobileEntry.Text       = c?.Mobile        ?? string.Empty;
        EcPhoneEntry.Text        = c?.Phone         ?? string.Empty;
        EcEmailEntry.Text        = c?.Email         ?? string.Empty;
        EcRelationshipEntry.Text = c?.Relationship  ?? string.Empty;
        EcNotesEditor.Text       = c?.Notes         ?? string.Empty;
        EcIsCongregationCheck.IsChecked = c?.IsCongregationMember ?? false;

        _suppressEcEvents = false;
    }

    /// <summary>
    /// Writes the EC form fields back into the currently selected EcRow's Contact object
    /// and refreshes the list display label.
    /// </summary>
    private void CommitEcForm()
    {
        // Does nothing when no row is selected, so it is safe to call before any switch, add or
        // save.
        if (_selectedEcRow is null) return;
        var c = _selectedEcRow.Contact;
        c.Name         = NullIfEmpty(EcNameEntry.Text);
        c.Mobile       = NullIfEmpty(EcMobileEntry.Text);
        c.Phone        = NullIfEmpty(EcPhoneEntry.Text);
        c.Email        = NullIfEmpty(EcEmailEntry.Text);
        c.Relationship = NullIfEmpty(EcRelationshipEntry.Text);
        c.Notes        = NullIfEmpty(EcNotesEditor.Text);
        // IsCongregationMember and LinkedPersonId are set explicitly by the picker flow
        // (OnAddEmergencyContactFromCongregation) and should not be flipped by the manual toggle.
        _selectedEcRow.RefreshDisplay();
    }

    private async Task SaveEmergencyContactsAsync(ICongregationRepository repository, Guid personId)
    {
        // Saves rows in list order, renumbering OrderIndex from zero and stamping personId, then
        // deletes originals that are no longer present. For example, originals {A,B} and list
        // [B,C] save B as 0 and C as 1, delete A, and the baseline becomes {B,C}.
        CommitEcForm(); // flush the open form into the selected row first

        var keptIds = new HashSet<Guid>();
        int order = 0;
        foreach (var row in _emergencyRows)
        {
            var c = row.Contact;
            c.PersonId = personId;
            c.OrderIndex = order++;
            keptIds.Add(c.Id);
            await repository.SaveEmergencyContactAsync(c);
        }

        foreach (var originalId in _originalEmergencyContactIds)
        {
            if (!keptIds.Contains(originalId))
                await repository.DeleteEmergencyContactAsync(originalId);
        }

        // Resetting the baseline to the kept ids stops a later save from deleting the same contact
        // again or missing one added now.
        _originalEmergencyContactIds.Clear();
        foreach (var id in keptIds) _originalEmergencyContactIds.Add(id);
    }

    // ── Unavailability ────────────────────────────────────────────────────────

    private async Task LoadUnavailabilityAsync()
    {
        try
        {
            // Entries come back ordered by start date, and the panel is rebuilt even when there
            // are none, such as for a new person.
            _unavailability.Clear();
            _originalUnavailabilityIds.Clear();

            if (_existingPerson != null)
            {
                var repository = await _repositoryProvider.GetRepositoryAsync();
                var entries = await repository.GetUnavailabilityForPersonAsync(_existingPerson.Id);
                foreach (var e in entries.OrderBy(u => u.DateRangeStart))
                {
                    _unavailability.Add(e);
                    _originalUnavailabilityIds.Add(e.Id);
                }
            }

            RefreshUnavailabilityPanel();
        }
        catch
        {
            // Non-critical — the section simply stays empty.
        }
    }

    private void RefreshUnavailabilityPanel()
    {
        UnavailabilityPanel.Clear();
        foreach (var entry in _unavailability)
        {
            // Each remove button's handler holds its own entry, so a click removes exactly that
            // entry and rebuilds the panel.
            var captured = entry;
            string text = $"{entry.DateRangeStart:yyyy.MM.dd} – {entry.DateRangeEnd:yyyy.MM.dd}";
            if (!string.IsNullOrWhiteSpace(entry.Reason))
                text += "  (" + entry.Reason + ")";

            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                }
            };
            grid.Add(new Label
            {
                Text = text,
                VerticalOptions = LayoutOptions.Center,
                FontSize = FontScale.Get(13),
            }, 0, 0);

            var removeBtn = new Button
            {
                Text = "×",
                FontSize = FontScale.Get(14),
                Padding = 0,
                WidthRequest = 30,
                HeightRequest = 30,
                BackgroundColor = Colors.Transparent,
                TextColor = Color.FromArgb("#B00020")
            };
            removeBtn.Clicked += (_, _) =>
            {
                // Removal is in memory only; SaveUnavailabilityAsync deletes the stored entry
                // through the original-id diff.
                _unavailability.Remove(captured);
                RefreshUnavailabilityPanel();
                ScheduleAutoSave();
            };
            grid.Add(removeBtn, 1, 0);

            UnavailabilityPanel.Add(grid);
        }
    }

    private async void OnPickBirthDate(object? sender, EventArgs e)
    {
        // The calendar opens at the stored birth date or today; cancelling returns null and
        // changes nothing.
        var picked = await new CalendarModalPage(
            _birthDate ?? DateOnly.FromDateTime(DateTime.Today),
            "Születési dátum").ShowAsync(Navigation);
        if (picked is not { } d) return;
        _birthDate = d;
        BirthDateButton.Text = FmtDate(d);
        OnFieldChanged(sender, e);
    }

    private async void OnPickUnavailStart(object? sender, EventArgs e)
    {
        var picked = await new CalendarModalPage(_unavailStart, "Kezdő dátum").ShowAsync(Navigation);
        if (picked is not { } d) return;
        _unavailStart = d;
        UnavailStartButton.Text = FmtDate(d);
        // Choosing a start later than the end pushes the end forward to match. The end picker does
        // no such adjustment, so OnAddUnavailability rejects a reversed range.
        if (_unavailEnd < _unavailStart) { _unavailEnd = _unavailStart; UnavailEndButton.Text = FmtDate(_unavailEnd); }
    }

    private async void OnPickUnavailEnd(object? sender, EventArgs e)
    {
        var picked = await new CalendarModalPage(_unavailEnd, "Záró dátum").ShowAsync(Navigation);
        if (picked is not { } d) return;
        _unavailEnd = d;
        UnavailEndButton.Text = FmtDate(d);
    }

    /// <summary>
    /// Shows dates with spaces and a trailing dot, unlike the yyyy.MM.dd entry format, so this text
    /// would not pass TryParseBaptismDate.
    /// </summary>
    private static string FmtDate(DateOnly d) =>
        d.ToString("yyyy. MM. dd.", System.Globalization.CultureInfo.InvariantCulture);

    private void OnAddUnavailability(object? sender, EventArgs e)
    {
        UnavailErrorLabel.IsVisible = false;

        var start = _unavailStart;
        var end = _unavailEnd;

        // A reversed range shows the error and adds nothing; equal start and end is accepted as a
        // single day.
        if (end < start)
        {
            UnavailErrorLabel.Text = "A záró dátum nem lehet korábbi a kezdőnél.";
            UnavailErrorLabel.IsVisible = true;
            return;
        }

        // No Reason is set here, so entries added through the form show dates only in the panel.
        _unavailability.Add(new UnavailabilityEntry
        {
            Id = Guid.NewGuid(),
            PersonId = _existingPerson?.Id ?? Guid.Empty,
            DateRangeStart = start,
            DateRangeEnd = end
        });
        RefreshUnavailabilityPanel();
        ScheduleAutoSave();
    }

    /// <summary>
    /// Uses the same save, delete and reset-baseline diff as the emergency contacts, without
    /// renumbering, and does not rebuild the panel.
    /// </summary>
    private async Task SaveUnavailabilityAsync(ICongregationRepository repository, Guid personId)
    {
        var keptIds = new HashSet<Guid>();
        foreach (var entry in _unavailability)
        {
            entry.PersonId = personId;
            keptIds.Add(entry.Id);
            await repository.SaveUnavailabilityEntryAsync(entry);
        }
        foreach (var originalId in _originalUnavailabilityIds)
        {
            if (!keptIds.Contains(originalId))
                await repository.DeleteUnavailabilityEntryAsync(originalId);
        }
        _originalUnavailabilityIds.Clear();
        foreach (var id in keptIds) _originalUnavailabilityIds.Add(id);
    }
}
