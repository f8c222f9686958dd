using System.Globalization;
using Congregation.App.Onboarding;
using Congregation.App.Storage;
using Congregation.Core.Entities;
using Congregation.Core.LifeAndMinistry;
using Congregation.Core.MeetingWorkbook;
using Congregation.Core.Scheduling;

namespace Congregation.App;

public partial class LifeAndMinistrySchedulePage : ContentPage
{
    private async Task<PersonSelectionResult?> OpenPickerAsync(string slotTitle, string dutyName, Guid? currentId, string? currentNote)
    {
        if (_pickContext is null || _meeting is null) return null;
        var weekAssignments = BuildWeekAssignments();
        // The person's own current slot is removed so the picker does not flag them as already
        // busy with the slot being edited.
        if (currentId is { } cur && weekAssignments.TryGetValue(cur, out var own))
            own.Remove(slotTitle); // a saját helye nem zavaró
        var page = new PersonSelectionPage(_pickContext, slotTitle, dutyName, _meeting.WeekStart,
            weekAssignments, currentId, currentNote, _weekDateLabel);
        return await page.ShowAsync(Navigation);
    }

    private Dictionary<Guid, List<string>> BuildWeekAssignments()
    {
        var map = new Dictionary<Guid, List<string>>();
        // Slots are collected per person, so someone holding two duties in the same week ends up
        // with two labels in their list.
        void Add(Guid? id, string slot)
        {
            if (id is not { } g) return;
            if (!map.TryGetValue(g, out var list)) map[g] = list = [];
            list.Add(slot);
        }
        if (_meeting is not null)
        {
            Add(_meeting.ChairmanId, "Elnöklő");
            Add(_meeting.OpeningPrayerId, "Kezdő ima");
            Add(_meeting.ClosingPrayerId, "Záró ima");
            foreach (var p in _meeting.Parts)
            {
                Add(p.AssigneeId, PartSlotLabel(p, assistant: false));
                Add(p.AssistantId, PartSlotLabel(p, assistant: true));
            }
        }
        return map;
    }

    private static string DisplayType(LifeAndMinistryPart part) =>
        string.IsNullOrWhiteSpace(part.PartType) ? (string.IsNullOrWhiteSpace(part.Title) ? "Programrész" : part.Title) : part.PartType;

    private static string PartSlotLabel(LifeAndMinistryPart part, bool assistant) =>
        assistant
            ? (LifeAndMinistryDuties.IsCbs(part) ? "Olvasó" : "Segítő")
            : (part.Number is not null ? $"{part.Number}. {DisplayType(part)}" : DisplayType(part));

    private async Task SyncOneConfirmationAsync(string? key, Guid? personId, string? title)
    {
        if (_meeting is null) return;
        var by = OnboardingState.MyPersonId;
        // Confirmation requests go out only when the week is already marked ready to send;
        // otherwise the assignment is recorded as held.
        var active = _currentMidweekPublished; // csak a már kiküldött hétnél értesítünk
        // A cleared slot is passed on as Guid.Empty, so clearing an assignment also reaches the
        // confirmation record.
        var pid = personId ?? Guid.Empty;
        var repo = await _repositoryProvider.GetRepositoryAsync();
        try
        {
            await AssignmentConfirmations.SetAssignmentAsync(repo, key, pid,
                title, _meeting.WeekStart, by, active);
        }
        catch { /* nem kötelező */ }
        _confirm.NoteAssigned(key, pid, active);
    }

    private async void OnPickChairman(object sender, EventArgs e)
    {
        if (_meeting is null) return;
        var r = await OpenPickerAsync("Elnöklő", "Elnöklő", _meeting.ChairmanId, _meeting.ChairmanNote);
        if (r is null) return;
        _meeting.ChairmanId = r.PersonId;
        _meeting.ChairmanNote = r.Note;
        // The key depends on the week and the role, so each role has one confirmation record per
        // week.
        var confirmKey = AssignmentConfirmations.KeyEletunkRole(_meeting.WeekStart, "Chairman");
        await SyncOneConfirmationAsync(confirmKey, r.PersonId, "Elnöklő");
        ChairmanButton.Text = NameOf(r.PersonId, confirmKey);
        MarkDirty();
    }

    private async void OnPickOpeningPrayer(object sender, EventArgs e)
    {
        if (_meeting is null) return;
        var r = await OpenPickerAsync("Kezdő ima", "Imák", _meeting.OpeningPrayerId, _meeting.OpeningPrayerNote);
        if (r is null) return;
        _meeting.OpeningPrayerId = r.PersonId;
        _meeting.OpeningPrayerNote = r.Note;
        var confirmKey = AssignmentConfirmations.KeyEletunkRole(_meeting.WeekStart, "OpeningPrayer");
        await SyncOneConfirmationAsync(confirmKey, r.PersonId, "Kezdő ima");
        OpeningPrayerButton.Text = NameOf(r.PersonId, confirmKey);
        MarkDirty();
    }

    private async void OnPickClosingPrayer(object sender, EventArgs e)
    {
        if (_meeting is null) return;
        var r = await OpenPickerAsync("Záró ima", "Imák", _meeting.ClosingPrayerId, _meeting.ClosingPrayerNote);
        if (r is null) return;
        _meeting.ClosingPrayerId = r.PersonId;
        _meeting.ClosingPrayerNote = r.Note;
        var confirmKey = AssignmentConfirmations.KeyEletunkRole(_meeting.WeekStart, "ClosingPrayer");
        await SyncOneConfirmationAsync(confirmKey, r.PersonId, "Záró ima");
        ClosingPrayerButton.Text = NameOf(r.PersonId, confirmKey);
        MarkDirty();
    }

    private async void OnPickAssignee(object sender, EventArgs e)
    {
        if (sender is not Button { BindingContext: LamPartRow row } || _meeting is null) return;
        var duty = LifeAndMinistryDuties.DutyNameForPart(row.Part);
        var title = PartSlotLabel(row.Part, assistant: false);
        var r = await OpenPickerAsync(title, duty, row.Part.AssigneeId, row.Part.AssigneeNote);
        if (r is null) return;
        row.Part.AssigneeId = r.PersonId;
        row.Part.AssigneeNote = r.Note;
        var confirmKey = PartKey(row.Part, assistant: false);
        // A part without a confirmation key is still assigned, but no confirmation request is sent
        // for it.
        if (confirmKey is not null) await SyncOneConfirmationAsync(confirmKey, r.PersonId, title);
        row.AssigneeName = NameOf(r.PersonId, confirmKey);
        MarkDirty();
    }

    private async void OnPickAssistant(object sender, EventArgs e)
    {
        if (sender is not Button { BindingContext: LamPartRow row } || _meeting is null) return;
        var duty = LifeAndMinistryDuties.DutyNameForPart(row.Part, assistant: true);
        var title = PartSlotLabel(row.Part, assistant: true);
        var r = await OpenPickerAsync(title, duty, row.Part.AssistantId, row.Part.AssistantNote);
        if (r is null) return;
        row.Part.AssistantId = r.PersonId;
        row.Part.AssistantNote = r.Note;
        var confirmKey = PartKey(row.Part, assistant: true);
        if (confirmKey is not null) await SyncOneConfirmationAsync(confirmKey, r.PersonId, title);
        row.AssistantName = NameOf(r.PersonId, confirmKey);
        MarkDirty();
    }

    private void OnTaskChanged(object? sender, EventArgs e)
    {
        // Events raised while the editor is being filled are ignored, so loading a week does not
        // count as an edit.
        if (_suppress || sender is not Picker { BindingContext: LamPartRow row } picker || row.TaskOptions is null) return;
        if (picker.SelectedIndex < 0 || picker.SelectedIndex >= row.TaskOptions.Count) return;
        row.Part.PartType = row.TaskOptions[picker.SelectedIndex];
        // Helyi szükségletek: a helyi körülményeink szerinti téma kerül a címhez.
        var isLocalNeeds = row.Part.PartType.Contains("helyi szükséglet", StringComparison.OrdinalIgnoreCase);
        // The topic index is set only when the row first becomes local needs; an existing topic
        // survives other type changes.
        if (isLocalNeeds && !row.IsLocalNeeds)
        {
            var cur = (row.Part.Title ?? "").Trim();
            // An empty title or the generic label maps to index 0, the no-topic entry; an unknown
            // title also falls back to 0 through Math.Max.
            row.LocalNeedsIndex = cur.Length == 0 || cur.Equals("Helyi szükségletek", StringComparison.OrdinalIgnoreCase)
                ? 0 : Math.Max(0, row.LocalNeedsOptions.FindIndex(t => string.Equals(t, cur, StringComparison.OrdinalIgnoreCase)));
        }
        row.IsLocalNeeds = isLocalNeeds;
        MarkDirty();
    }

    private void OnLocalNeedsTopicChanged(object? sender, EventArgs e)
    {
        if (_suppress || sender is not Picker { BindingContext: LamPartRow row } picker) return;
        var i = picker.SelectedIndex;
        // Index 0 and out-of-range selections both mean no topic, so the title is cleared.
        var topic = i <= 0 || i >= row.LocalNeedsOptions.Count ? "" : row.LocalNeedsOptions[i];
        row.Part.Title = topic;
        // The type is set back to the fixed local-needs value whenever a topic is picked.
        row.Part.PartType = "Helyi szükségletek"; // fix típus
        row.TitleText = topic;
        MarkDirty();
    }

    private void OnTitleChanged(object? sender, TextChangedEventArgs e)
    {
        if (_suppress || sender is not Entry { BindingContext: LamPartRow row }) return;
        row.Part.Title = e.NewTextValue ?? string.Empty;
        MarkDirty();
    }

    private void OnMinutesChanged(object? sender, TextChangedEventArgs e)
    {
        if (_suppress || sender is not Entry { BindingContext: LamPartRow row }) return;
        var txt = (e.NewTextValue ?? "").Trim();
        // Zero, negative or non-numeric input leaves the duration unset rather than storing an
        // invalid number.
        row.Part.Minutes = int.TryParse(txt, NumberStyles.Integer, CultureInfo.InvariantCulture, out var m) && m > 0 ? m : null;
        MarkDirty();
    }

    private void OnHeaderChanged(object? sender, EventArgs e) => MarkDirty();

    private async void OnKikuldhetoToggled(object? sender, CheckedChangedEventArgs e)
    {
        if (_suppress || _meeting is null) return;
        // The flag is set before saving, so a later assignment uses the new state even if the save
        // below fails.
        _currentMidweekPublished = e.Value;
        try
        {
            var monday = WeekPublishState.MondayOf(_meeting.WeekStart);
            var repo = await _repositoryProvider.GetRepositoryAsync();
            var by = OnboardingState.MyPersonId;
            await repo.SaveWeekPublishStateAsync(new WeekPublishState
            {
                Id = WeekPublishState.MakeId(monday, ScheduleModule.Midweek),
                WeekStart = monday,
                Module = ScheduleModule.Midweek,
                Published = e.Value,
                UpdatedAt = DateTimeOffset.UtcNow,
                UpdatedBy = by,
            });
            var duties = await repo.GetAllDutyTypesAsync();
            // Making the week ready releases the held confirmations for the whole module;
            // unchecking holds them again.
            if (e.Value)
                await AssignmentConfirmations.ReleaseForModuleAsync(repo, monday, ScheduleModule.Midweek, duties, by);
            else
                await AssignmentConfirmations.HoldForModuleAsync(repo, monday, ScheduleModule.Midweek, duties, by);
            // The confirmation state is reloaded and the editor refilled so the name labels show
            // the new confirmation status.
            _confirm = await AssignmentConfirmations.LoadAsync(repo);
            if (_selectedWeek is { } w)
            {
                var item = _allWeeks.FirstOrDefault(x => x.WeekStart == w);
                if (item is not null) PopulateEditor(_meeting, item);
            }
            MarkDirty();
        }
        catch (Exception ex)
        {
            ShowError("Nem sikerült a kiküldhető állapot mentése: " + ex.Message);
        }
    }

    private void MarkDirty()
    {
        if (_suppress || _meeting is null) return;
        _dirty = true;
        // Each edit gets a new generation number, so rapid typing restarts the debounce rather
        // than queuing one save per keystroke.
        var gen = ++_saveGeneration;
        _ = AutoSaveAsync(gen);
    }

    private async Task AutoSaveAsync(int generation)
    {
        // A cancelled or faulted delay ends the save attempt silently instead of raising from this
        // fire-and-forget task.
        try { await Task.Delay(600); } catch { return; }
        // A newer MarkDirty call bumps the generation, so only the last edit within the 600 ms
        // window saves; earlier pending saves drop out here.
        if (generation != _saveGeneration) return;
        await DoSaveAsync();
    }

    /// <summary>Biztosítja, hogy minden függő módosítás leírásra kerüljön.</summary>
    public async Task FlushAsync()
    {
        if (!_dirty || _meeting is null) return;
        // Bumping the generation cancels any pending debounced save, since this call writes the
        // same changes immediately.
        _saveGeneration++;
        await DoSaveAsync();
    }

    private async Task DoSaveAsync()
    {
        // Debounced saves and FlushAsync can overlap; the lock serialises them so one meeting is
        // never written twice at once.
        await _saveLock.WaitAsync();
        try
        {
            // Rechecked inside the lock because a save that held the lock first may already have
            // cleared the dirty flag.
            if (!_dirty || _meeting is null) return;
            _meeting.OpeningSong = ParseSong(OpeningSongEntry.Text);
            _meeting.MiddleSong = ParseSong(MiddleSongEntry.Text);
            _meeting.ClosingSong = ParseSong(ClosingSongEntry.Text);
            // The checkbox means ready, which is the reverse of draft.
            _meeting.IsDraft = !DraftCheck.IsChecked;
            _meeting.UpdatedAt = DateTimeOffset.UtcNow;
            var repo = await _repositoryProvider.GetRepositoryAsync();
            await repo.SaveLifeAndMinistryMeetingAsync(_meeting);
            _dirty = false;

            // A heti lista jelölése is frissül.
            var idx = _allWeeks.FindIndex(x => x.WeekStart == _meeting.WeekStart);
            // The week list entry is a record, so it is replaced by a copy with HasMeeting set
            // rather than changed in place.
            if (idx >= 0 && !_allWeeks[idx].HasMeeting)
                _allWeeks[idx] = _allWeeks[idx] with { HasMeeting = true };
            StatusLabel.Text = "Mentve: " + ScheduleFormatting.FormatShortDate(_meeting.WeekStart);
        }
        catch (Exception ex)
        {
            ShowError("Hiba a mentés közben: " + ex.Message);
        }
        finally
        {
            _saveLock.Release();
        }
    }

    /// <summary>
    /// Zero, negative or non-numeric input clears the song number.
    /// </summary>
    private static int? ParseSong(string? text) =>
        int.TryParse((text ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) && v > 0 ? v : null;

    private static string StripReading(string label)
    {
        var idx = label.LastIndexOf('(');
        // The text is cut only when the parenthesis is not the first character, so "(x)" comes
        // back unchanged; "Bible reading (Gen 1)" gives "Bible reading".
        return idx > 0 ? label[..idx].TrimEnd() : label;
    }

    private async void OnImportClicked(object? sender, EventArgs e)
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        var confirm = await DisplayAlert("Importálás munkafüzetből",
            $"Letöltöm az összes jelenleg elérhető (mostani és jövőbeli) Életünk és szolgálatunk munkafüzetet, és feltöltöm a heti programokat? A már beírt hozzárendelések megmaradnak.",
            "Importálás", "Mégse");
        if (!confirm) return;

        // Pending edits are written before importing, so the reload that follows cannot overwrite
        // unsaved changes with stored data.
        await FlushAsync();

        StatusLabel.Text = "Munkafüzetek letöltése…";
        try
        {
            var repo = await _repositoryProvider.GetRepositoryAsync();
            // The import runs on a worker thread to keep the page responsive during downloads;
            // LoadAsync then runs back on the calling context.
            var result = await Task.Run(() => _importer.ImportAllAvailableAsync(repo, today));
            await LoadAsync();
            await DisplayAlert("Importálás munkafüzetből", result.Message, "OK");
        }
        catch (Exception ex)
        {
            ShowError("Hiba az importáláskor: " + ex.Message);
        }
    }

    private void ShowError(string message)
    {
        ErrorLabel.Text = message;
        ErrorLabel.IsVisible = true;
    }

}
