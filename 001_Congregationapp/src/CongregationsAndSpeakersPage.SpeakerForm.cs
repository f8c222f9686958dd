/*
 * Saves, cancels, moves and deletes speakers through the page's speaker form, using the page's
 * shared state: the _addingSpeaker flag, the _editingSpeaker instance, the _selectedCongregationId
 * selection and the _speakerCongOptions picker list. Each handler that changes data fetches a
 * repository from _repositoryProvider, writes through it and then calls LoadAsync to refresh the
 * page. Deleting first detaches the speaker from public talk meetings that reference it, keeping
 * the name as text, and only then removes the speaker record. Failures are caught and shown to the
 * user instead of escaping the async void handlers.
 */
using Congregation.App.Storage;
using Congregation.Core.Entities;
using System;
using System.Linq;

namespace Congregation.App
{
    public partial class CongregationsAndSpeakersPage : ContentPage
    {
        // ---- Speaker form handlers ---------------------------------------

        private async void OnSaveSpeakerClicked(object? sender, EventArgs e)
        {
            // An existing speaker that already has a congregation keeps it. Otherwise the
            // currently selected congregation is used, falling back to Guid.Empty when nothing is
            // selected.
            var congregationId = !_addingSpeaker && _editingSpeaker?.CongregationId != null
                ? _editingSpeaker.CongregationId.Value
                : _selectedCongregationId ?? Guid.Empty;

            // Returns without showing any error when no congregation could be resolved.
            if (congregationId == Guid.Empty) return;

            // Trimming makes a whitespace-only name count as empty, so it is rejected like a
            // missing name.
            var name = SpeakerNameEntry.Text?.Trim() ?? string.Empty;
            if (name.Length == 0)
            {
                SpeakerErrorLabel.Text = "Az előadó neve kötelező.";
                SpeakerErrorLabel.IsVisible = true;
                return;
            }

            SpeakerErrorLabel.IsVisible = false;
            // Disabling the button blocks a second save while the awaits run, and the finally
            // block turns it back on whether the save succeeds or fails.
            SpeakerSaveButton.IsEnabled = false;
            try
            {
                var repo = await _repositoryProvider.GetRepositoryAsync();
                var now = DateTimeOffset.UtcNow;
                var talkNumbers = TalkNumbersToString();
                var phone = NullIfBlank(SpeakerPhoneEntry.Text);
                var mobile = NullIfBlank(SpeakerMobileEntry.Text);
                var email = NullIfBlank(SpeakerEmailEntry.Text);
                // The picker index maps into SpeakerPrivilegeValues. An index outside that array,
                // such as -1 when nothing is picked, falls back to enum value 0.
                var privilege = (CongregationPrivilege)(SpeakerPrivilegePicker.SelectedIndex >= 0
                    && SpeakerPrivilegePicker.SelectedIndex < SpeakerPrivilegeValues.Length
                        ? (int)SpeakerPrivilegeValues[SpeakerPrivilegePicker.SelectedIndex]
                        : 0);

                // The create path also runs when _editingSpeaker is null, even if _addingSpeaker
                // is false.
                if (_addingSpeaker || _editingSpeaker == null)
                {
                    var speaker = new Speaker
                    {
                        Id = Guid.NewGuid(),
                        Name = name,
                        CongregationId = congregationId,
                        Phone = phone,
                        Mobile = mobile,
                        Email = email,
                        Privilege = privilege,
                        IsActive = SpeakerActiveSwitch.IsToggled,
                        TalkNumbers = talkNumbers,
                        UpdatedAt = now,
                        UpdatedBy = Guid.Empty
                    };
                    await repo.SaveSpeakerAsync(speaker);
                    // The newly saved speaker is handed to ShowSpeakerForm, so later saves in this
                    // session take the edit path.
                    ShowSpeakerForm(speaker);
                }
                else
                {
                    // Edits change the held instance in place and leave CongregationId untouched.
                    // Changing the congregation goes through OnMoveSpeakerClicked instead.
                    _editingSpeaker.Name = name;
                    _editingSpeaker.Phone = phone;
                    _editingSpeaker.Mobile = mobile;
                    _editingSpeaker.Email = email;
                    _editingSpeaker.Privilege = privilege;
                    _editingSpeaker.IsActive = SpeakerActiveSwitch.IsToggled;
                    _editingSpeaker.TalkNumbers = talkNumbers;
                    _editingSpeaker.UpdatedAt = now;
                    await repo.SaveSpeakerAsync(_editingSpeaker);
                }

                // The page reloads after both the create and the update path.
                await LoadAsync();
            }
            catch (Exception ex)
            {
                // On failure the form stays open and shows the exception message.
                SpeakerErrorLabel.Text = $"Hiba a mentés közben: {ex.Message}";
                SpeakerErrorLabel.IsVisible = true;
            }
            finally
            {
                SpeakerSaveButton.IsEnabled = true;
            }
        }

        private void OnCancelSpeakerClicked(object? sender, EventArgs e)
            => HideSpeakerForm();

        private async void OnMoveSpeakerClicked(object? sender, EventArgs e)
        {
            // Moving applies only to an existing speaker open for editing, not to a new one.
            if (_editingSpeaker == null || _addingSpeaker) return;

            var targetIndex = SpeakerCongregationPicker.SelectedIndex;
            // Guards against the picker index falling outside _speakerCongOptions, for example -1
            // when nothing is selected.
            if (targetIndex < 0 || targetIndex >= _speakerCongOptions.Count) return;

            var target = _speakerCongOptions[targetIndex];
            // Choosing the speaker's current congregation shows an error and saves nothing.
            if (target.Id == _editingSpeaker.CongregationId)
            {
                SpeakerErrorLabel.Text = "Az előadó már ebben a gyülekezetben van.";
                SpeakerErrorLabel.IsVisible = true;
                return;
            }

            var confirm = await DisplayAlertAsync(
                "Áthelyezés",
                $"{_editingSpeaker.Name} áthelyezése ide: {target.Name}?",
                "Áthelyezés", "Mégse");
            if (!confirm) return;

            SpeakerErrorLabel.IsVisible = false;
            try
            {
                var repo = await _repositoryProvider.GetRepositoryAsync();
                _editingSpeaker.CongregationId = target.Id;
                _editingSpeaker.UpdatedAt = DateTimeOffset.UtcNow;
                await repo.SaveSpeakerAsync(_editingSpeaker);
                // The form is closed before the page reloads.
                HideSpeakerForm();
                await LoadAsync();
            }
            catch (Exception ex)
            {
                SpeakerErrorLabel.Text = $"Hiba az áthelyezéskor: {ex.Message}";
                SpeakerErrorLabel.IsVisible = true;
            }
        }

        private async void OnDeleteSpeakerClicked(object? sender, EventArgs e)
        {
            // Deletion acts on the list's selected speaker, which may differ from _editingSpeaker.
            if (SpeakersList.SelectedItem is not Speaker speaker) return;
            try
            {
                var repo = await _repositoryProvider.GetRepositoryAsync();

                // Find public talk meetings that reference this speaker.
                var allMeetings = await repo.GetAllPublicTalkMeetingsAsync();
                // Finds referencing meetings by loading every public talk meeting and filtering
                // them in memory.
                var referencing = allMeetings.Where(m => m.SpeakerId == speaker.Id).ToList();

                string confirmMsg;
                // The confirmation text changes when meetings refer to the speaker. For example,
                // three references put the count 3 into the message.
                if (referencing.Count == 0)
                {
                    confirmMsg = $"Biztosan törlöd: {speaker.Name}?";
                }
                else
                {
                    confirmMsg = $"{speaker.Name} {referencing.Count} nyilvános előadás beosztásban szerepel. "
                        + "Törléskor a neve szövegként megmarad ezekben a beosztásokban. Törlöd?";
                }

                if (!await DisplayAlertAsync("Törlés", confirmMsg, "Törlés", "Mégse")) return;

                // Clear SpeakerId in each referencing meeting and freeze the speaker's name
                // into its SpeakerNameOverride (only if not already set).
                // This preserves the historical record so the report keeps the name.
                var now = DateTimeOffset.UtcNow;
                foreach (var m in referencing)
                {
                    m.SpeakerId = null;
                    // An override that is already filled in is kept, so only blank overrides
                    // receive the speaker's name.
                    if (string.IsNullOrWhiteSpace(m.SpeakerNameOverride))
                        m.SpeakerNameOverride = speaker.Name;
                    m.UpdatedAt = now;
                    // Every referencing meeting is saved before the speaker is deleted below.
                    await repo.SavePublicTalkMeetingAsync(m);
                }

                await repo.DeleteSpeakerAsync(speaker.Id);
                // Closes the form only when the deleted speaker is the one currently being edited.
                if (_editingSpeaker?.Id == speaker.Id) HideSpeakerForm();
                await LoadAsync();
            }
            catch (Exception ex)
            {
                // Errors appear in an alert dialog here rather than in the form's error label.
                await DisplayAlertAsync("Hiba", ex.Message, "OK");
            }
        }
    }
}
