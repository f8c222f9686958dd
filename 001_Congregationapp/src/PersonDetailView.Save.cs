/*
 * Collects the person editor's form into a Person record and stores it through the repository
 * returned by _repositoryProvider, creating the person when _existingPerson is null and updating
 * it otherwise. After the person row is written, the same personId is used to sync duty-type
 * assignments, then emergency contacts, then unavailability. Saves are serialized by _saveLock,
 * and any exception inside the save is shown in ErrorLabel. PersonSaved is raised only when the
 * name or status shown in lists changes. The file also holds static picker data and small row
 * types used by the editor.
 */
using Congregation.Core.Entities;
using Congregation.Core.Services;
using Congregation.Core.Storage;

namespace Congregation.App;

/// <summary>
/// Person detail editor.  Used two ways:
///
///   • Embedded in the right side of <see cref="MainPage"/> (two-column Roster layout) for
///     both add (Id=null) and edit (id provided).  Cancel / Save fire events that the host
///     translates into "clear detail" or "refresh list".
///
///   • Pushed onto the navigation stack from member directory detail for other roles
///     (e.g. Coordinator).  In that scenario Cancel / Save just call Navigation.PopAsync.
/// </summary>
public partial class PersonDetailView : ContentView
{
    /// <summary>
    /// Null means add mode; after the first successful save it holds the stored person, so later
    /// saves take the update branch with the same Id.
    /// </summary>
    private Person? _existingPerson;

    // ── Static dropdown list definitions ────────────────────────────────────────

    // "Személy típusa" / congregation status options - maps SelectedIndex 0..5 to FamilyStatus enum.
    private static readonly List<string> FamilyStatusLabels = new()
    {
        "Egyedülálló",
        "Házas",
        "Család",
        "Egyszülős család",
        "Nem tanú házastárs",
        "Özvegy",
    };

    // Remember the last tab the user used across person switches within a session.
    private static int s_lastActiveTab = 1;

    // ── Duty type checkboxes ─────────────────────────────────────────────────────

    private sealed record DutyRow(CheckBox Check, Label NameLabel, DutyEligibility Rule);

    // Duty-type sections in row order: the meeting parts first, then every other Core section.
    private static readonly DutySection[] SectionOrder = new[]
    {
        DutySection.MidweekTreasures, DutySection.MidweekMinistry, DutySection.MidweekLiving, DutySection.Weekend,
        DutySection.FieldService, DutySection.Tasks, DutySection.Cleaning,
    }.Concat(Enum.GetValues<DutySection>()).Distinct().ToArray();

    /// <summary>
    /// Requires _existingPerson and its ServiceGroupId to be set; the null-forgiving operators
    /// throw if either is null.
    /// </summary>
    private bool IsInGroup(ServiceGroup g)
        => g.Id == _existingPerson!.ServiceGroupId!.Value;

    // Row wrapper for inline emergency-contact editing; exposes PropertyChanged so the
    // displayed name can be refreshed.
    private sealed class EcRow : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// The wrapped contact is edited in place, so changes made through the row reach the
        /// contact object itself.
        /// </summary>
        public EmergencyContact Contact { get; }

        public EcRow(EmergencyContact contact) { Contact = contact; }

        /// <summary>
        /// Falls back to the placeholder text when Name is null, empty or whitespace.
        /// </summary>
        public string Display =>
            !string.IsNullOrWhiteSpace(Contact.Name) ? Contact.Name : "(névtelen)";

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Raising PropertyChanged for Display makes bound views re-read it after the contact's
        /// name was edited, since the contact itself raises nothing.
        /// </summary>
        public void RefreshDisplay() =>
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Display)));
    }

    /// <summary>
    /// Exceptions thrown inside the try of DoSaveAsync are caught there, so this async void handler
    /// does not see them.
    /// </summary>
    private async void OnSaveClicked(object? sender, EventArgs e) => await DoSaveAsync();

    private async Task DoSaveAsync()
    {
        // A view that has been discarded never writes anything.
        if (_discarded) return;

        var lastName = LastNameEntry.Text?.Trim() ?? string.Empty;
        // An empty last name ends the save silently, before the lock is taken and without showing
        // an error.
        if (lastName.Length == 0) return;

        // A second click while a save is running waits here, so the same person is never written
        // by two saves at once.
        await _saveLock.WaitAsync();
        try
        {
            // Hides the previous attempt's error so only a failure of this save stays visible.
            ErrorLabel.IsVisible = false;

            var repo      = await _repositoryProvider.GetRepositoryAsync();
            var now       = DateTimeOffset.UtcNow;
            var firstName = FirstNameEntry.Text?.Trim() ?? string.Empty;
            // Last name comes first, e.g. last "X" and first "Y" give "X Y"; with no first name it
            // is just "X".
            var fullName  = firstName.Length > 0 ? $"{lastName} {firstName}" : lastName;

            // Build CongregationRole flags
            var roles = new List<CongregationRole>();
            // At most one of Elder, MinisterialServant or Publisher is added, and other
            // privileges add none. A regular or special pioneer also gets RegularPioneer.
            if (_selectedPrivilege == CongregationPrivilege.Elder)
                roles.Add(CongregationRole.Elder);
            else if (_selectedPrivilege == CongregationPrivilege.MinisterialServant)
                roles.Add(CongregationRole.MinisterialServant);
            else if (_selectedPrivilege == CongregationPrivilege.Publisher)
                roles.Add(CongregationRole.Publisher);
            // For example, an Elder who is a special pioneer ends up with Elder and
            // RegularPioneer.
            if (_selectedPioneer is PioneerStatus.Regular or PioneerStatus.Special)
                roles.Add(CongregationRole.RegularPioneer);

            var birthDate = _birthDate;
            // Blank or unparseable text yields null, so it clears a stored baptism date rather
            // than keeping it.
            var baptismDate = TryParseBaptismDate(BaptismDateEntry.Text?.Trim() ?? "", out var bd)
                ? (DateOnly?)bd : (DateOnly?)null;

            // Parsed with the same routine as the baptism date, and likewise stored as null when
            // the text does not parse.
            var shepherdingVisitDate = TryParseBaptismDate(ShepherdingVisitEntry.Text?.Trim() ?? "", out var sv)
                ? (DateOnly?)sv : (DateOnly?)null;

            // Status override:
            //   • "Elköltözött" checkbox sets Moved.
            //   • Unchecking it on a Moved person reverts to Active.
            //   • Otherwise the current status is kept (Active for a new person).
            PersonStatus newStatus;
            // Any status other than Moved, such as Active, is kept while the checkbox stays
            // unchecked.
            if (MovedAwayCheck.IsChecked)
                newStatus = PersonStatus.Moved;
            else if (_existingPerson?.Status == PersonStatus.Moved)
                newStatus = PersonStatus.Active;  // un-check
            else
                newStatus = _existingPerson?.Status ?? PersonStatus.Active;

            // Service group
            var selectedGroup = GroupPicker.SelectedItem as ServiceGroup;
            // No picker selection gives a null groupId and removes the person from any group; the
            // family status below turns a SelectedIndex of -1 into 0, the first label.
            var groupId = selectedGroup?.Id;

            // Family status (Személy típusa)
            var familyStatus = (FamilyStatus)Math.Max(0, FamilyStatusPicker.SelectedIndex);

            // Group role only applies to elders and ministerial servants.
            var isPrivilegeRole = _selectedPrivilege is CongregationPrivilege.Elder
                                                     or CongregationPrivilege.MinisterialServant;
            // Overseer wins if both radios are checked. A person without the Elder or
            // MinisterialServant privilege always gets None, whatever the radios show.
            var selectedGroupRole = isPrivilegeRole
                ? (GroupRoleOverseerRadio.IsChecked   ? GroupRole.Overseer
                 : GroupRoleAssistantRadio.IsChecked  ? GroupRole.Assistant
                 : GroupRole.None)
                : GroupRole.None;

            // The same Id keys the person and all child records written below.
            var personId = _existingPerson?.Id ?? Guid.NewGuid();

            if (_existingPerson == null)
            {
                // A new person gets equal CreatedAt and UpdatedAt, and UpdatedBy is the person's
                // own Id.
                var newPerson = new Person
                {
                    Id                      = personId,
                    DisplayName             = fullName,
                    FullName                = fullName,
                    LastName                = lastName,
                    FirstName               = firstName.Length > 0 ? firstName : null,
                    Gender                  = MaleRadio.IsChecked ? Gender.Male : Gender.Female,
                    CongregationRoles       = roles,
                    Status                  = newStatus,
                    DateOfBirth             = birthDate,
                    Email                   = NullIfEmpty(EmailEntry.Text),
                    MobilePhone             = NullIfEmpty(MobileEntry.Text),
                    PhoneNumber             = NullIfEmpty(HomePhoneEntry.Text),
                    Address                 = NullIfEmpty(AddressEntry.Text),
                    Notes                   = NullIfEmpty(NotesEditor.Text),
                    IsSharedPerson          = AppAccessCheck.IsChecked,
                    CanUseMobileApp         = MobileAccessCheck.IsChecked,
                    IsElderly               = ElderlyCheck.IsChecked,
                    IsChild                 = ChildCheck.IsChecked,
                    IsDeaf                  = DeafCheck.IsChecked,
                    IsBlind                 = BlindCheck.IsChecked,
                    IsImprisoned            = ImprisonedCheck.IsChecked,
                    Privilege                   = _selectedPrivilege,
                    PioneerStatus               = _selectedPioneer,
                    BaptismDate                 = baptismDate,
                    FamilyStatus                = familyStatus,
                    ShepherdingVisitDate        = shepherdingVisitDate,
                    CongregationNotes           = NullIfEmpty(CongregationNotesEditor.Text),
                    ServiceGroupId              = groupId,
                    GroupRole                   = selectedGroupRole,
                    PublicTalkOutlineNumbers    = NullIfEmpty(_talkNumbersEntry?.Text),
                    PublicTalkIntervalWeeks     = ParseIntervalWeeks(),
                    TaskMeetingScope            = SelectedTaskScope(),
                    EmergencyNotes              = NullIfEmpty(EmergencyNotesEditor.Text),
                    CanHostDisasterVictims      = DisasterLodgingCheck.IsChecked,
                    CanHostFieldService         = FieldServiceHostCheck.IsChecked,
                    EmergencyContactConsent     = EmergencyConsentCheck.IsChecked,
                    CreatedAt                   = now,
                    UpdatedAt                   = now,
                    UpdatedBy                   = personId,
                };
                // The person row is written before any assignments that refer to personId.
                await repo.SavePersonAsync(newPerson);
                // Keeping the new object makes the next save an update instead of a second insert.
                _existingPerson = newPerson;
            }
            else
            {
                // Read again, so what other pages stored meanwhile (e.g. the map's coordinates) is kept.
                _existingPerson = await repo.FindPersonAsync(_existingPerson.Id) ?? _existingPerson;
                // If FindPersonAsync returns null, the in-memory object is updated instead. Only
                // fields backed by the form are overwritten, so others on the re-read record are
                // kept.
                _existingPerson.DisplayName             = fullName;
                _existingPerson.FullName                = fullName;
                _existingPerson.LastName                = lastName;
                _existingPerson.FirstName               = firstName.Length > 0 ? firstName : null;
                _existingPerson.Gender                  = MaleRadio.IsChecked ? Gender.Male : Gender.Female;
                _existingPerson.CongregationRoles       = roles;
                _existingPerson.Status                  = newStatus;
                _existingPerson.DateOfBirth             = birthDate;
                _existingPerson.Email                   = NullIfEmpty(EmailEntry.Text);
                _existingPerson.MobilePhone             = NullIfEmpty(MobileEntry.Text);
                _existingPerson.PhoneNumber             = NullIfEmpty(HomePhoneEntry.Text);
                _existingPerson.Address                 = NullIfEmpty(AddressEntry.Text);
                _existingPerson.Notes                   = NullIfEmpty(NotesEditor.Text);
                _existingPerson.IsSharedPerson          = AppAccessCheck.IsChecked;
                _existingPerson.CanUseMobileApp         = MobileAccessCheck.IsChecked;
                _existingPerson.IsElderly               = ElderlyCheck.IsChecked;
                _existingPerson.IsChild                 = ChildCheck.IsChecked;
                _existingPerson.IsDeaf                  = DeafCheck.IsChecked;
                _existingPerson.IsBlind                 = BlindCheck.IsChecked;
                _existingPerson.IsImprisoned            = ImprisonedCheck.IsChecked;
                _existingPerson.Privilege                   = _selectedPrivilege;
                _existingPerson.PioneerStatus               = _selectedPioneer;
                _existingPerson.BaptismDate                 = baptismDate;
                _existingPerson.FamilyStatus                = familyStatus;
                _existingPerson.ShepherdingVisitDate        = shepherdingVisitDate;
                _existingPerson.CongregationNotes           = NullIfEmpty(CongregationNotesEditor.Text);
                _existingPerson.ServiceGroupId              = groupId;
                _existingPerson.GroupRole                   = selectedGroupRole;
                _existingPerson.PublicTalkOutlineNumbers    = NullIfEmpty(_talkNumbersEntry?.Text);
                _existingPerson.PublicTalkIntervalWeeks     = ParseIntervalWeeks();
                _existingPerson.TaskMeetingScope            = SelectedTaskScope();
                _existingPerson.EmergencyNotes              = NullIfEmpty(EmergencyNotesEditor.Text);
                _existingPerson.CanHostDisasterVictims      = DisasterLodgingCheck.IsChecked;
                _existingPerson.CanHostFieldService         = FieldServiceHostCheck.IsChecked;
                _existingPerson.EmergencyContactConsent     = EmergencyConsentCheck.IsChecked;
                _existingPerson.UpdatedAt                   = now;
                // CreatedAt is left unchanged on update.
                _existingPerson.UpdatedBy                   = _existingPerson.Id;

                await repo.SavePersonAsync(_existingPerson);
            }

            // Save duty type assignments: delete unchecked, add newly checked
            var existing = await repo.GetDutyTypeAssignmentsForPersonAsync(personId);
            // Ids of the duty types already stored for this person, used to write only the
            // differences.
            var existingSet = existing.Select(a => a.DutyTypeId).ToHashSet();

            // Example: stored {A, B}, checked {B, C} gives one insert for C and one delete for A,
            // with B untouched. Duty types without a checkbox in _dutyTypeChecks are never
            // changed.
            foreach (var (dutyTypeId, check) in _dutyTypeChecks)
            {
                if (check.IsChecked && !existingSet.Contains(dutyTypeId))
                    await repo.SavePersonDutyTypeAssignmentAsync(new PersonDutyTypeAssignment { PersonId = personId, DutyTypeId = dutyTypeId });
                else if (!check.IsChecked && existingSet.Contains(dutyTypeId))
                    await repo.DeletePersonDutyTypeAssignmentAsync(personId, dutyTypeId);
            }

            // Runs after the person row exists and uses the same personId. Unavailability is saved
            // only after emergency contacts succeed.
            await SaveEmergencyContactsAsync(repo, personId);
            await SaveUnavailabilityAsync(repo, personId);

            // For a new person _existingPerson was set above, so the fallback to fullName only
            // applies if it is still null.
            var displayCopy = _existingPerson?.DisplayName ?? fullName;
            // Editing only fields such as a phone number leaves name and status unchanged, so no
            // event is raised.
            if (displayCopy != _lastSavedDisplayName
                || newStatus != _lastSavedStatus)
            {
                // Stored before raising the event so the same values do not trigger it again on
                // the next save.
                _lastSavedDisplayName = displayCopy;
                _lastSavedStatus      = newStatus;
                PersonSaved?.Invoke(this, EventArgs.Empty);
            }
        }
        catch (Exception ex)
        {
            // Writes completed before the exception stay as they are; for example, the person may
            // be stored while its duty assignments are not.
            ErrorLabel.Text      = $"Hiba a mentés közben: {ex.Message}";
            ErrorLabel.IsVisible = true;
        }
        finally
        {
            // Releasing in finally lets later saves run even after a failure or early exception.
            _saveLock.Release();
        }
    }

}
