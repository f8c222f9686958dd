/*
 * Saves the person edited on this page. It checks the last name, builds roles, dates, group role
 * and contact fields from the form controls, then creates a new Person or overwrites the loaded
 * one through the repository from _repositoryProvider. Once the person is stored, the duty-type
 * check boxes are compared with the stored assignments so only changes are written or deleted, and
 * the page is popped. Any exception is shown in ErrorLabel and re-enables the save button. Small
 * helpers trim optional text and give Hungarian labels for duty categories.
 */
using Congregation.App.Storage;
using Congregation.Core.Entities;
using Microsoft.Maui.Controls;

namespace Congregation.App
{
    public partial class PersonDetailPage : ContentPage
    {
        // ── Save ──────────────────────────────────────────────────────────────

        private async void OnSaveClicked(object sender, EventArgs e)
        {
            // Trimming makes a name of only spaces count as missing, and a null Text becomes
            // empty, so the length check covers both cases.
            var lastName = LastNameEntry.Text?.Trim() ?? string.Empty;
            if (lastName.Length == 0)
            {
                ErrorLabel.Text      = "A vezetéknév megadása kötelező.";
                ErrorLabel.IsVisible = true;
                ActivateTab(true);
                return;
            }

            ErrorLabel.IsVisible  = false;
            // Disabled before the first await so a second tap cannot start a parallel save. It is
            // re-enabled only in the catch, because a successful save leaves the page.
            SaveButton.IsEnabled  = false;

            try
            {
                var repository = await _repositoryProvider.GetRepositoryAsync();
                var now        = DateTimeOffset.UtcNow;

                var firstName   = FirstNameEntry.Text?.Trim() ?? string.Empty;
                // For last name "Kovács" and first name "Anna" this gives "Kovács Anna". With no
                // first name it gives just "Kovács". The same value fills both DisplayName and
                // FullName.
                var displayName = firstName.Length > 0 ? $"{lastName} {firstName}" : lastName;

                // Build roles
                var roles = new List<CongregationRole>();
                // At most one role comes from the privilege. Any other privilege value adds no
                // role here.
                if (_selectedPrivilege == CongregationPrivilege.Elder)
                    roles.Add(CongregationRole.Elder);
                else if (_selectedPrivilege == CongregationPrivilege.MinisterialServant)
                    roles.Add(CongregationRole.MinisterialServant);

                // Added in addition to the privilege role: a regular or special pioneer also gets
                // the RegularPioneer role (the one PopulateFields reads back).
                if (_selectedPioneer is PioneerStatus.Regular or PioneerStatus.Special)
                    roles.Add(CongregationRole.RegularPioneer);

                // A birth date is stored only while the check box is ticked. If it is unticked,
                // the result is null even though the picker still shows a date.
                DateOnly? birthDate = BirthDateSetCheck.IsChecked && BirthDatePicker.Date is DateTime birthDateValue
                    ? DateOnly.FromDateTime(birthDateValue)
                    : (DateOnly?)null;

                // When TryParseBaptismDate returns false, the baptism date becomes null. Empty or
                // unreadable text therefore clears the stored date instead of stopping the save.
                DateOnly? baptismDate = TryParseBaptismDate(
                    BaptismDateEntry.Text?.Trim() ?? string.Empty, out var bd) ? bd : null;

                // No selection, or an item that is not a ServiceGroup, leaves the person without a
                // group.
                var serviceGroupId = (GroupPicker.SelectedItem as ServiceGroup)?.Id;

                // Ministerial servants / elders can be overseer or assistant; regular pioneers are always None
                GroupRole groupRole =
                    _selectedPrivilege is CongregationPrivilege.Elder or CongregationPrivilege.MinisterialServant
                        ? GroupRoleOverseerRadio.IsChecked
                            ? GroupRole.Overseer
                            : GroupRoleAssistantRadio.IsChecked ? GroupRole.Assistant : GroupRole.None
                        : GroupRole.None;

                // The id is fixed here so the duty-type code below can use one value for both new
                // and existing people.
                var personId = _existingPerson?.Id ?? Guid.NewGuid();

                // A new person records its own id in UpdatedBy and gets the same timestamp for
                // CreatedAt and UpdatedAt.
                if (_existingPerson == null)
                {
                    var newPerson = new Person
                    {
                        Id                 = personId,
                        DisplayName        = displayName,
                        FullName           = displayName,
                        LastName           = lastName,
                        FirstName          = firstName.Length > 0 ? firstName : null,
                        Gender             = MaleRadio.IsChecked ? Gender.Male : Gender.Female,
                        CongregationRoles  = roles,
                        DateOfBirth        = birthDate,
                        Email              = NullIfEmpty(EmailEntry.Text),
                        MobilePhone        = NullIfEmpty(MobileEntry.Text),
                        PhoneNumber        = NullIfEmpty(HomePhoneEntry.Text),
                        Address            = NullIfEmpty(AddressEntry.Text),
                        Notes              = NullIfEmpty(NotesEditor.Text),
                        IsElderly          = ElderlyCheck.IsChecked,
                        IsChild            = ChildCheck.IsChecked,
                        IsDeaf             = DeafCheck.IsChecked,
                        IsBlind            = BlindCheck.IsChecked,
                        IsImprisoned       = ImprisonedCheck.IsChecked,
                        Privilege          = _selectedPrivilege,
                        PioneerStatus      = _selectedPioneer,
                        BaptismDate        = baptismDate,
                        CongregationNotes  = NullIfEmpty(CongregationNotesEditor.Text),
                        ServiceGroupId     = serviceGroupId,
                        GroupRole          = groupRole,
                        CreatedAt          = now,
                        UpdatedAt          = now,
                        UpdatedBy          = personId,
                    };
                    await repository.SavePersonAsync(newPerson);
                }
                else
                {
                    // The loaded instance is changed in place, so CreatedAt and any fields the
                    // form does not show keep their stored values.
                    _existingPerson.DisplayName        = displayName;
                    _existingPerson.FullName           = displayName;
                    _existingPerson.LastName           = lastName;
                    _existingPerson.FirstName          = firstName.Length > 0 ? firstName : null;
                    _existingPerson.Gender             = MaleRadio.IsChecked ? Gender.Male : Gender.Female;
                    _existingPerson.CongregationRoles  = roles;
                    _existingPerson.DateOfBirth        = birthDate;
                    _existingPerson.Email              = NullIfEmpty(EmailEntry.Text);
                    _existingPerson.MobilePhone        = NullIfEmpty(MobileEntry.Text);
                    _existingPerson.PhoneNumber        = NullIfEmpty(HomePhoneEntry.Text);
                    _existingPerson.Address            = NullIfEmpty(AddressEntry.Text);
                    _existingPerson.Notes              = NullIfEmpty(NotesEditor.Text);
                    _existingPerson.IsElderly          = ElderlyCheck.IsChecked;
                    _existingPerson.IsChild            = ChildCheck.IsChecked;
                    _existingPerson.IsDeaf             = DeafCheck.IsChecked;
                    _existingPerson.IsBlind            = BlindCheck.IsChecked;
                    _existingPerson.IsImprisoned       = ImprisonedCheck.IsChecked;
                    _existingPerson.Privilege          = _selectedPrivilege;
                    _existingPerson.PioneerStatus      = _selectedPioneer;
                    _existingPerson.BaptismDate        = baptismDate;
                    _existingPerson.CongregationNotes  = NullIfEmpty(CongregationNotesEditor.Text);
                    _existingPerson.ServiceGroupId     = serviceGroupId;
                    _existingPerson.GroupRole          = groupRole;
                    _existingPerson.UpdatedAt          = now;
                    _existingPerson.UpdatedBy          = _existingPerson.Id;
                    await repository.SavePersonAsync(_existingPerson);
                }

                // ── Duty type assignments ──────────────────────────────────
                var currentAssignments = await repository.GetDutyTypeAssignmentsForPersonAsync(personId);
                // A set gives quick membership checks inside the loop. Duplicate stored rows for
                // one duty type collapse into one entry.
                var currentIds = currentAssignments.Select(a => a.DutyTypeId).ToHashSet();

                // Only duty types that have a check box on the page are touched. Stored
                // assignments for any other duty type are left as they are.
                foreach (var (dutyTypeId, cb) in _dutyTypeChecks)
                {
                    // Only differences are written. A box that is checked and already stored, or
                    // unchecked and not stored, causes no repository call.
                    if (cb.IsChecked && !currentIds.Contains(dutyTypeId))
                        await repository.SavePersonDutyTypeAssignmentAsync(
                            new PersonDutyTypeAssignment { PersonId = personId, DutyTypeId = dutyTypeId });
                    else if (!cb.IsChecked && currentIds.Contains(dutyTypeId))
                        await repository.DeletePersonDutyTypeAssignmentAsync(personId, dutyTypeId);
                }

                // Navigation happens only after the person and every assignment change have been
                // saved. An exception before this point keeps the page open with the message
                // shown.
                await Navigation.PopAsync();
            }
            catch (Exception ex)
            {
                // The exception text is appended to the fixed prefix. Fields the person already
                // had saved stay saved, because nothing is rolled back.
                ErrorLabel.Text      = "Hiba a mentés közben: " + ex.Message;
                ErrorLabel.IsVisible = true;
                SaveButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Leaves the page without writing anything, so all edits on the form are dropped.
        /// </summary>
        private async void OnCancelClicked(object sender, EventArgs e) => await Navigation.PopAsync();

        // ── Helpers ───────────────────────────────────────────────────────────

        private static string? NullIfEmpty(string? s)
        {
            // Whitespace-only or null input becomes null. Other input is returned trimmed, so "  a
            // " becomes "a".
            var v = s?.Trim();
            return string.IsNullOrEmpty(v) ? null : v;
        }

        /// <summary>
        /// Values without a label here fall back to the enum member's name.
        /// </summary>
        private static string CategoryToHungarian(DutyCategory category) => category switch
        {
            DutyCategory.Meeting   => "Összejövetel",
            DutyCategory.Cleaning  => "Takarítás",
            DutyCategory.FieldService => "Mezei szolgálat",
            DutyCategory.Other     => "Egyéb",
            _                      => category.ToString(),
        };
    }
}
